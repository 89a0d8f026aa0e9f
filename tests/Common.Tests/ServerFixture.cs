/*
 * Starts the authentication server from a built DLL as a child process, and shares it with every
 * test in the "server" collection. The constructor installs the test host, picks a free loopback
 * port, and launches the DLL on that port. It then polls the server until it answers and points
 * ApiHandler at it. Tests use SideChannel or PostAsync to reach the server's /stub endpoints, and
 * call ResetAsync to empty the server between tests. Dispose stops the whole process tree.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using Common.Api;
using Xunit;

namespace Common.Tests;

/// <summary>
/// xUnit creates one ServerFixture for all test classes marked with this collection name, and
/// disposes it after the last of them.
/// </summary>
[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture>
{
}

/// <summary>
/// Starts the built authentication server stand-in on a free loopback port for the whole run and
/// points the client's national server URL at it.
/// </summary>
public sealed class ServerFixture : IDisposable
{
    private readonly Process server;

    public string BaseUrl { get; }

    public HttpClient SideChannel { get; }

    public ServerFixture()
    {
        TestHost.Install();

        // Binding to port 0 makes the OS assign a free port, and the listener is stopped so the
        // server can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        // Single throws unless the test assembly carries exactly one metadata entry with this key.
        var dll = typeof(ServerFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "AuthenticationServerDll").Value!;
        // Uses the host path from DOTNET_HOST_PATH when it is set, and otherwise runs "dotnet"
        // from PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.GetFullPath(dll));
        start.ArgumentList.Add("--urls");
        start.ArgumentList.Add(BaseUrl);
        server = Process.Start(start)!;
        // Reading both redirected streams asynchronously keeps their pipes drained, so the child
        // does not block on a full buffer.
        server.BeginOutputReadLine();
        server.BeginErrorReadLine();

        SideChannel = new HttpClient { BaseAddress = new Uri(BaseUrl) };
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            // Failures are retried every 200 ms only while the 30 s deadline has not passed and
            // the process is still running; after that the exception escapes and the fixture fails
            // to construct.
            try
            {
                SideChannel.GetAsync("/stub/registrations").Result.EnsureSuccessStatusCode();
                break;
            }
            catch (Exception) when (DateTime.UtcNow < deadline && !server.HasExited)
            {
                Thread.Sleep(200);
            }
        }
        // Set only once the server has answered, so clients are never pointed at a port with
        // nothing listening yet.
        ApiHandler.NationalAuthenticationServerUrl = BaseUrl;
    }

    /// <summary>
    /// Throws on any non-success status, and returns null when the response body is JSON null.
    /// </summary>
    public async Task<T?> PostAsync<T>(string path, object body)
    {
        var response = await SideChannel.PostAsJsonAsync(path, body);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>();
    }

    /// <summary>Empties the server and the preferences store so each test starts clean.</summary>
    public async Task ResetAsync()
    {
        await PostAsync<object>("/stub/reset", new { });
        TestHost.Preferences.Clear(null);
        // Restored here because a test may have pointed the URL somewhere else.
        ApiHandler.NationalAuthenticationServerUrl = BaseUrl;
    }

    public void Dispose()
    {
        SideChannel.Dispose();
        server.Kill(entireProcessTree: true);
        server.Dispose();
    }
}
