using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace AuthenticationClient.Helpers;

/// <summary>
/// The app's logger and the debug switch of the Serilog log. Configuration/logconfiguration.json
/// passes every event through DebugModeFilter, which lets Debug and Verbose events through only in
/// debug mode, writes them to the log file through FileSink, and names that file under LogFile:Path
/// for the sink and for the menu, which shows and clears it.
/// </summary>
public static class LoggerHelper
{
    private const string LogConfigurationFilePath = "Configuration/logconfiguration.json";
    private const string LogFilePathKey = "LogFile:Path";

    private static readonly LoggingLevelSwitch levelSwitch = new(LogEventLevel.Information);
    private static readonly LogFileSink logFileSink = new();

    public static ILogger? Logger { get; set; }

    /// <summary>
    /// Referenced from the Filter section of logconfiguration.json.
    /// </summary>
    public static ILogEventFilter DebugModeFilter { get; } = new LevelSwitchFilter();

    /// <summary>
    /// Referenced from the WriteTo section of logconfiguration.json.
    /// </summary>
    public static ILogEventSink FileSink => logFileSink;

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
    /// Empties the log file. The file sink closes it first and opens it again for the next event,
    /// so the lines logged after this are written from the start of the file.
    /// </summary>
    public static void ClearLogFile()
    {
        string logFilePath = GetLogFilePath();

        try
        {
            logFileSink.Clear(logFilePath);
        }
        catch (Exception ex)
        {
            Logger?.LogWarning(ex, "Could not clear the log file {logFilePath}", logFilePath);
            return;
        }

        Logger?.LogInformation("Log file cleared");
    }

    /// <summary>
    /// The full path of the log file that logconfiguration.json names.
    /// </summary>
    private static string GetLogFilePath()
    {
        IConfiguration logConfiguration = new ConfigurationBuilder().AddJsonFile(Path.GetFullPath(LogConfigurationFilePath)).Build();
        string path = logConfiguration[LogFilePathKey]!;

        return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path));
    }

    private sealed class LevelSwitchFilter : ILogEventFilter
    {
        public bool IsEnabled(LogEvent logEvent) => logEvent.Level >= levelSwitch.MinimumLevel;
    }

    /// <summary>
    /// Writes each event through a shared Serilog file logger, which it creates when it first needs
    /// one. The events reach it already filtered, so that logger lets every level through.
    /// </summary>
    private sealed class LogFileSink : ILogEventSink
    {
        private readonly object fileLock = new();
        private Serilog.Core.Logger? fileLogger;

        public void Emit(LogEvent logEvent)
        {
            lock (fileLock)
            {
                fileLogger ??= new LoggerConfiguration()
                    .MinimumLevel.Verbose()
                    .WriteTo.File(GetLogFilePath(), shared: true)
                    .CreateLogger();
                fileLogger.Write(logEvent);
            }
        }

        /// <summary>
        /// Closes the file, if open, and empties it; the next event opens it again.
        /// </summary>
        public void Clear(string logFilePath)
        {
            lock (fileLock)
            {
                fileLogger?.Dispose();
                fileLogger = null;

                using FileStream logFile = new(logFilePath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                logFile.SetLength(0);
            }
        }
    }
}
