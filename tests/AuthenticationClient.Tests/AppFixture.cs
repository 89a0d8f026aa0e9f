using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using AuthenticationClient.Helpers.Controls;
using AuthenticationClient.ViewModels;
using AuthenticationClient.Views;
using AuthenticationClient.Views.RegisterCard;
using CommunityToolkit.Mvvm.Input;
using MacCatalyst;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Tokens.Services;
using Xunit;

namespace AuthenticationClient.Tests;

[CollectionDefinition("App")]
public class AppCollection : ICollectionFixture<AppFixture>
{
}

/// <summary>
/// One app for the whole run, started as macOS starts it (MacHost), with the default soft card and the
/// server stand-in on the app's loopback ports 5081-5084 (production, the default environment, is 5084).
/// </summary>
public sealed class AppFixture : IDisposable
{
    public const string Pin = "123456";
    public const string ServerUrls = "http://127.0.0.1:5081;http://127.0.0.1:5082;http://127.0.0.1:5083;http://127.0.0.1:5084";

    public static readonly string RepoRoot = FindRepoRoot();
    public static readonly string SoftCardState = Path.Combine(RepoRoot, "stubs", "softcard", "state");
    public static readonly string ServerDll = Path.GetFullPath(typeof(AppFixture).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "AuthenticationServerDll").Value!);

    private static readonly string DotNet = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";

    private readonly Thread appThread;
    private Process? server;

    public HttpClient Server { get; } = new() { BaseAddress = new Uri("http://127.0.0.1:5084") };

    /// <summary>The server stand-in's console, a line a request with its outcome.</summary>
    public List<string> ServerLines { get; } = [];

    public AppFixture()
    {
        // The PKCS#11 library reads SOFTHSM2_CONF with getenv; scripts started from here get the managed copy.
        var conf = Path.Combine(SoftCardState, "softhsm2.conf");
        setenv("SOFTHSM2_CONF", conf, 1);
        Environment.SetEnvironmentVariable("SOFTHSM2_CONF", conf);
        Run("bash", Path.Combine(RepoRoot, "stubs", "softcard", "make-card.sh"));
        StartServer(ServerDll);

        PreferencesFile = Path.Combine(Path.GetTempPath(), $"jalvetor-preferences-{Guid.NewGuid():N}.json");
        File.WriteAllText(PreferencesFile, """{"":{"debugMode":"True"}}""");
        Environment.SetEnvironmentVariable("JALVETOR_PREFERENCES_FILE", PreferencesFile);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => StopServer();

        appThread = MacHost.Start([], typeof(AppDelegate));
        WaitForStartupRun();
    }

    public static string PreferencesFile { get; private set; } = "";

    public static MainViewModel Main => Get<MainViewModel>();

    public static Page CurrentPage => MacHost.Invoke(() => Shell.Current.CurrentPage);

    public static T Get<T>() where T : notnull => MacHost.MauiApp!.Services.GetRequiredService<T>();

    /// <summary>Waits until the first startup run (MainPage's first appearance) has ended.</summary>
    public static void WaitForStartupRun()
    {
        WaitUntilAsync(() => Main.CurrentStatusText != null, "the startup run").GetAwaiter().GetResult();
        WaitIdleAsync().GetAwaiter().GetResult();
    }

    public static async Task WaitUntilAsync(Func<bool> condition, string what, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException($"Waited {seconds} s for {what}");
            await Task.Delay(20);
        }
    }

    public static async Task<T> WaitForPageAsync<T>() where T : Page
    {
        await WaitUntilAsync(() => CurrentPage is T, $"{typeof(T).Name} (showing {CurrentPage?.GetType().Name})");
        return (T)CurrentPage;
    }

    /// <summary>The view model of the page on screen.</summary>
    public static T ViewModel<T>() => (T)CurrentPage.BindingContext;

    /// <summary>Waits until the main view model has been idle for a second, so a reload a card change started has ended.</summary>
    public static async Task WaitIdleAsync()
    {
        var idleSince = DateTime.UtcNow;
        await WaitUntilAsync(() =>
        {
            if (Main.IsBusy)
                idleSince = DateTime.UtcNow;
            return DateTime.UtcNow - idleSince > TimeSpan.FromSeconds(1);
        }, "the main view model to be idle");
    }

    /// <summary>Back to the main screen and the startup chain again, as the Reload command does.</summary>
    public static Task ReloadAsync() => MacHost.InvokeAsync(async () =>
    {
        await Shell.Current.Navigation.PopToRootAsync(false);
        await Main.ReloadClientCommand.ExecuteAsync(null);
    });

    /// <summary>Runs a command as its button does (only when it can execute) and waits for it on the main thread.</summary>
    public static Task PressAsync(IRelayCommand? command, object? parameter = null) => MacHost.InvokeAsync(async () =>
    {
        Assert.NotNull(command);
        Assert.True(command.CanExecute(parameter), "the button is disabled");
        if (command is IAsyncRelayCommand asyncCommand)
            await asyncCommand.ExecuteAsync(parameter);
        else
            command.Execute(parameter);
    });

    /// <summary>
    /// Types the PIN into the named PIN field of the page on screen as the keyboard does, after the user has read the
    /// page (its view model initialises on a pool thread after navigation). The host stand-in lays nothing out, so the
    /// page's scrolling text is laid out first at its requested height, as the window does (short texts fit).
    /// </summary>
    public static async Task<PinCodeEntryView> TypePinAsync(string pin, string field = "pinCodeEntryView")
    {
        await Task.Delay(300);
        return MacHost.Invoke(() =>
        {
            foreach (var text in CurrentPage.GetVisualTreeDescendants().OfType<FadeScrollView>())
                ((IView)text).Arrange(new Rect(0, 0, 400, text.HeightRequest));
            var pinView = CurrentPage.FindByName<PinCodeEntryView>(field);
            Assert.True(pinView.IsEnabled, "the PIN field is disabled");
            pinView.FindByName<Entry>("passwordEntry").Text = pin;
            return pinView;
        });
    }

    /// <summary>The element with this AutomationId on the page on screen.</summary>
    public static T Find<T>(string automationId) where T : VisualElement =>
        MacHost.Invoke(() => CurrentPage.GetVisualTreeDescendants().OfType<T>().Single(e => e.AutomationId == automationId));

    /// <summary>A fresh default card (make-card.sh arguments), registered through RegisterCardPage with the right PIN; ends on the main screen.</summary>
    public async Task<string> RegisteredCardAsync(params string[] args)
    {
        await ResetServerAsync();
        var serial = await MakeCardAsync(args);
        await ReloadAsync();
        await WaitForPageAsync<RegisterCardPage>();
        await TypePinAsync(Pin);
        await PressAsync(ViewModel<RegisterCardViewModel>().PrimaryButtonCommand);
        await WaitForPageAsync<MainPage>();
        return serial;
    }

    /// <summary>
    /// Makes a card with make-card.sh (its arguments) in a scratch copy of the soft-card folder and puts it into the
    /// reader whole, as a card is inserted; without --label it replaces the cards in the reader. Waits until the app
    /// has seen it and the reload that started has ended; returns the card's serial.
    /// </summary>
    public static async Task<string> MakeCardAsync(params string[] args)
    {
        var scratch = Path.Combine(SoftCardState, "scratch");
        if (Directory.Exists(scratch))
            Directory.Delete(scratch, true);
        Directory.CreateDirectory(scratch);
        File.Copy(Path.Combine(RepoRoot, "stubs", "softcard", "make-card.sh"), Path.Combine(scratch, "make-card.sh"));
        var serial = Regex.Match(Run("bash", [Path.Combine(scratch, "make-card.sh"), .. args]), @"\(serial (\w+)\)").Groups[1].Value;
        if (!args.Contains("--label"))
        {
            MoveCards(Tokens, Path.Combine(scratch, "old"));
        }

        MoveCards(Path.Combine(scratch, "state", "tokens"), Tokens);
        await WaitForCardsAsync(serials => serials.Contains(serial));
        return serial;
    }

    /// <summary>Takes every card out of the reader (or puts them back in) and waits until the app has followed.</summary>
    public static Task RemoveCardsAsync(bool remove = true)
    {
        var removed = Path.Combine(SoftCardState, "removed");
        MoveCards(remove ? Tokens : removed, remove ? removed : Tokens);
        return WaitForCardsAsync(serials => serials.Count > 0 != remove);
    }

    private static string Tokens => Path.Combine(SoftCardState, "tokens");

    private static void MoveCards(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var card in Directory.GetDirectories(from))
            Directory.Move(card, Path.Combine(to, Path.GetFileName(card)));
    }

    private static async Task WaitForCardsAsync(Func<List<string>, bool> seen)
    {
        var cards = Get<ICardManagementService>();
        await WaitUntilAsync(() => seen(cards.GetAvailableTokens(false).Select(t => t.GetSerialNumber()).ToList()), "the app to see the cards");
        await WaitIdleAsync();
    }

    public async Task<JsonElement> PostAsync(string path, object body)
    {
        var response = await Server.PostAsJsonAsync(path, body);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    public Task<JsonElement> GetAsync(string path) => Server.GetFromJsonAsync<JsonElement>(path);

    /// <summary>Empties the server stand-in: registrations, orders, revocations, messages, overrides.</summary>
    public Task ResetServerAsync() => PostAsync("/stub/reset", new { });

    public void StartServer(string dll)
    {
        var start = new ProcessStartInfo(DotNet)
        {
            ArgumentList = { dll, "--urls", ServerUrls },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        server = Process.Start(start)!;
        server.OutputDataReceived += (_, e) =>
        {
            lock (ServerLines)
                ServerLines.Add(e.Data ?? "");
        };
        server.BeginOutputReadLine();
        server.BeginErrorReadLine();
        WaitUntilAsync(() =>
        {
            Assert.False(server.HasExited, "the server stand-in exited (ports 5081-5084 taken?)");
            try
            {
                return Server.GetAsync("/api/version-check/v2/valid").Result.IsSuccessStatusCode;
            }
            catch (AggregateException)
            {
                return false;
            }
        }, "the server stand-in").GetAwaiter().GetResult();
    }

    public void StopServer()
    {
        server?.Kill(entireProcessTree: true);
        server?.WaitForExit();
        server?.Dispose();
        server = null;
    }

    /// <summary>
    /// Starts the app once more in a process of its own (Program.Main) with a copy of this app's preferences, the same
    /// cards (or the given SOFTHSM2_CONF) and server; returns what it showed after its startup run.
    /// </summary>
    public static string RunAppAgain(string? softHsmConf = null, string? link = null)
    {
        var preferences = Path.GetTempFileName();
        File.Copy(PreferencesFile, preferences, true);
        var start = new ProcessStartInfo(DotNet) { ArgumentList = { typeof(AppFixture).Assembly.Location }, WorkingDirectory = AppContext.BaseDirectory };
        if (link != null)
            start.ArgumentList.Add(link);
        start.Environment["JALVETOR_PREFERENCES_FILE"] = preferences;
        start.Environment["SOFTHSM2_CONF"] = softHsmConf ?? Path.Combine(SoftCardState, "softhsm2.conf");
        var output = Run(start);
        File.Delete(preferences);
        return output.Split('\n').Single(line => line.StartsWith("Probe: "));
    }

    private static string Run(string file, params string[] args)
    {
        var start = new ProcessStartInfo(file);
        args.ToList().ForEach(start.ArgumentList.Add);
        return Run(start);
    }

    private static string Run(ProcessStartInfo start)
    {
        start.RedirectStandardOutput = start.RedirectStandardError = true;
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{start.FileName} {string.Join(' ', start.ArgumentList)}: {error}");
        return output.Result;
    }

    public void Dispose()
    {
        MacHost.Quit(appThread);
        StopServer();
        File.Delete(PreferencesFile);
    }

    private static string FindRepoRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "Security.slnx")))
            directory = directory.Parent!;
        return directory.FullName;
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);
}
