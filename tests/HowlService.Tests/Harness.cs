using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using Howl.Core;
using Microsoft.Extensions.Logging.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HowlService.Tests;

/// <summary>The service's commands built as Program.cs builds them, with the stand-in core and
/// two nodes on loopback: one that answers and one where nothing listens.</summary>
internal sealed class Harness : IAsyncDisposable
{
    /// <summary>
    /// This must equal the clash_api secret in Config so that the Clash client is accepted.
    /// </summary>
    public const string Secret = "test-secret";
    public readonly CoreProcess Core = new(NullLogger<CoreProcess>.Instance);
    public readonly KillSwitch KillSwitch = new();
    public readonly WatchdogHost Watchdog;
    public readonly CoreCommands Commands;
    public readonly int ApiPort = FreePort();
    public readonly int DeadPort = FreePort();
    /// <summary>
    /// This listener stays open for the harness's lifetime, so LivePort accepts connections.
    /// DeadPort is released as soon as it is picked, so nothing listens there.
    /// </summary>
    private readonly TcpListener _live = new(IPAddress.Loopback, 0);

    public Harness()
    {
        _live.Start();
        // preference.json lives in the shared service data folder. It is deleted so a preference
        // saved by an earlier test does not carry over.
        var preference = Path.Combine(HowlPaths.ServiceDataDir, "preference.json");
        if (File.Exists(preference)) File.Delete(preference);
        Watchdog = new WatchdogHost(NullLogger<WatchdogHost>.Instance, Core, KillSwitch);
        Commands = new CoreCommands(Core, Watchdog);
    }

    public int LivePort => ((IPEndPoint)_live.LocalEndpoint).Port;

    public ClashApiClient Clash => new(ApiPort, Secret);

    /// <summary>Sites <c>a</c> and <c>b</c>, each a node on the given port; <c>a</c> is selected.</summary>
    public string Config(int? a = null, int? b = null) => $$$"""
        {"experimental":{"clash_api":{"external_controller":"127.0.0.1:{{{ApiPort}}}","secret":"{{{Secret}}}"}},
         "outbounds":[{"type":"selector","tag":"Howl","outbounds":["auto","a","b"],"default":"a"},
          {"type":"urltest","tag":"auto","outbounds":["a","b"]},
          {"type":"vless","tag":"a","server":"127.0.0.1","server_port":{{{a ?? LivePort}}}},
          {"type":"vless","tag":"b","server":"127.0.0.1","server_port":{{{b ?? DeadPort}}}}]}
        """;

    /// <summary>
    /// Every request run through the harness is sent as protocol 2, whatever the caller set.
    /// </summary>
    public Task<ServiceResponse> Run(ServiceRequest request) =>
        Commands.ExecuteAsync(request with { Protocol = 2 }, CancellationToken.None);

    public Task<ServiceResponse> Start(string? config = null) => Run(new() { Cmd = "start", Config = config ?? Config() });

    /// <summary>A pipe pair under a test name, as a connection reaches the pipe server.</summary>
    public static async Task<(NamedPipeServerStream Server, NamedPipeClientStream Client)> PipePair()
    {
        var name = "howl-test-" + Guid.NewGuid().ToString("N");
        var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous);
        var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Both sides are awaited together, since each one waits for the other.
        await Task.WhenAll(server.WaitForConnectionAsync(), client.ConnectAsync());
        return (server, client);
    }

    /// <summary>
    /// Polls every 100 ms. The condition is checked at least once. The test fails on the first
    /// false result after the deadline.
    /// </summary>
    public static async Task Eventually(Func<Task<bool>> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "the condition did not come true in time");
            await Task.Delay(100);
        }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the OS pick a port. The listener is stopped so the caller can bind that
        // port.
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async ValueTask DisposeAsync()
    {
        // The core is stopped through the commands, as a client would stop it, before the watchdog
        // and the core are disposed.
        await Run(new() { Cmd = "stop" });
        await Watchdog.DisposeAsync();
        Core.Dispose();
        _live.Stop();
    }
}
