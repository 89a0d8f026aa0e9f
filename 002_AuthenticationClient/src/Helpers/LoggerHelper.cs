using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Serilog.Core;
using Serilog.Events;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace AuthenticationClient.Helpers;

/// <summary>
/// The app's logger and the debug switch of the Serilog log. Configuration/logconfiguration.json
/// passes every event through DebugModeFilter, which lets Debug and Verbose events through only in
/// debug mode, and names the log file that the menu shows and clears.
/// </summary>
public static class LoggerHelper
{
    private const string LogConfigurationFilePath = "Configuration/logconfiguration.json";
    private const string SinksSectionName = "Serilog:WriteTo";
    private const string FileSinkName = "File";
    private const string FileSinkPathKey = "Args:path";

    private static readonly LoggingLevelSwitch levelSwitch = new(LogEventLevel.Information);

    public static ILogger? Logger { get; set; }

    /// <summary>
    /// Referenced from the Filter section of logconfiguration.json.
    /// </summary>
    public static ILogEventFilter DebugModeFilter { get; } = new LevelSwitchFilter();

    public static void ToggleDebugMode(bool enabled)
    {
        levelSwitch.MinimumLevel = enabled ? LogEventLevel.Debug : LogEventLevel.Information;
        Logger?.LogInformation("Debug logging {state}", enabled ? "enabled" : "disabled");
    }

    public static bool IsDebugModeEnabled()
    {
        return levelSwitch.MinimumLevel <= LogEventLevel.Debug;
    }

    /// <summary>
    /// Opens the folder of the log file. Where no launcher is available the folder is only logged.
    /// </summary>
    public static void DisplayLogFileFolder()
    {
        string logFileFolder = Path.GetDirectoryName(GetLogFilePath())!;
        Logger?.LogInformation("Log files are kept in {logFileFolder}", logFileFolder);

        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                await Launcher.Default.OpenAsync(new Uri(logFileFolder));
            }
            catch (Exception ex)
            {
                Logger?.LogWarning(ex, "Could not open the log file folder {logFileFolder}", logFileFolder);
            }
        });
    }

    /// <summary>
    /// Empties the log file in place, so the file sink (opened shared) goes on writing to it.
    /// </summary>
    public static void ClearLogFile()
    {
        string logFilePath = GetLogFilePath();

        try
        {
            using FileStream logFile = new(logFilePath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            logFile.SetLength(0);
        }
        catch (Exception ex)
        {
            Logger?.LogWarning(ex, "Could not clear the log file {logFilePath}", logFilePath);
            return;
        }

        Logger?.LogInformation("Log file cleared");
    }

    /// <summary>
    /// The path the File sink of logconfiguration.json writes to, resolved as the sink resolves it.
    /// </summary>
    private static string GetLogFilePath()
    {
        IConfiguration logConfiguration = new ConfigurationBuilder().AddJsonFile(Path.GetFullPath(LogConfigurationFilePath)).Build();
        string path = logConfiguration.GetSection(SinksSectionName).GetChildren().First(sink => sink["Name"] == FileSinkName)[FileSinkPathKey]!;

        return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path));
    }

    private sealed class LevelSwitchFilter : ILogEventFilter
    {
        public bool IsEnabled(LogEvent logEvent) => logEvent.Level >= levelSwitch.MinimumLevel;
    }
}
