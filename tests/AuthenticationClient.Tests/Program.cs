using AuthenticationClient.ViewModels;
using MacCatalyst;

namespace AuthenticationClient.Tests;

/// <summary>
/// The test assembly's entry point: "dotnet AuthenticationClient.Tests.dll" starts the app in a process of its own,
/// as macOS does, and prints what it shows once the startup run has ended. Tests use it for the app's next run and
/// where the app must start in surroundings the shared app can't have (AppFixture.RunAppAgain).
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        var app = MacHost.Start(args, typeof(AppDelegate));
        AppFixture.WaitForStartupRun();
        var page = AppFixture.CurrentPage;
        var messages = (page.BindingContext as ShowMessagesViewModel)?.UserMessages?.Select(m => m.Title) ?? [];
        var main = AppFixture.Main;
        Console.WriteLine($"Probe: page={page.GetType().Name} state={main.CurrentMessageState} status={main.CurrentStatusText} " +
            $"name={main.ActiveTokenInfo?.PersonDisplayName} messages={string.Join('|', messages)}");
        MacHost.Quit(app);
    }
}
