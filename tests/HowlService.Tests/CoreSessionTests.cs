using System.Diagnostics;
using System.Reflection;
using Howl.Core;
using Microsoft.Extensions.Logging.Abstractions;

namespace HowlService.Tests;

public class CoreSessionTests
{
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    [Fact]
    public async Task PipeSessionGreetsAnswersAndIgnoresOtherProtocols()
    {
        await using var harness = new Harness();
        async Task<(ServiceHello?, ServiceResponse?)> Exchange(ServiceRequest request)
        {
            var (server, client) = await Harness.PipePair();
            await using var _ = client;
            // PipeServer's constructor is not public, so it is built by reflection. The predicate
            // accepts every connection, and each connection reports the same fixed peer string.
            var pipeServer = (PipeServer)Activator.CreateInstance(typeof(PipeServer),
                BindingFlags.NonPublic | BindingFlags.Instance, null,
                [NullLogger<PipeServer>.Instance, "howl-test-" + Guid.NewGuid().ToString("N"), harness.Commands,
                    (Func<System.IO.Pipes.NamedPipeServerStream, bool>)(_ => true),
                    (Func<System.IO.Pipes.NamedPipeServerStream, string>)(_ => "S-1-5-21-1|1"), false], null)!;
            // HandleAsync starts before the client reads anything, because the server speaks first
            // with the hello. The client then reads the hello and answers with one request.
            var handled = (Task)typeof(PipeServer).GetMethod("HandleAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(pipeServer, [server, CancellationToken.None])!;
            var hello = await PipeFraming.ReadAsync<ServiceHello>(client, default);
            await PipeFraming.WriteAsync(client, request, default);
            // The server side is awaited and then disposed so that the client's last read ends. If
            // no response frame was written, that read returns null instead of blocking.
            await handled;
            await server.DisposeAsync();
            return (hello, await PipeFraming.ReadAsync<ServiceResponse>(client, default));
        }

        var (hello, status) = await Exchange(new() { Protocol = 2, Cmd = "status" });
        Assert.Equal(new ServiceHello(2, true, true) { ReliabilitySupported = true }, hello);
        Assert.Equal("stopped", status!.State);
        Assert.True(status.Ok);
        // A protocol 1 request still gets the hello, but no response frame is written for it.
        Assert.Null((await Exchange(new() { Protocol = 1, Cmd = "status" })).Item2);
        var unknown = (await Exchange(new() { Protocol = 2, Cmd = "reboot" })).Item2!;
        Assert.False(unknown.Ok);
        Assert.Equal("неизвестная команда: reboot", unknown.Error);
    }

    [Fact]
    public async Task StartRunsTheCoreAndRefusesEmptyConfigsAndVoidAttempts()
    {
        await using var harness = new Harness();
        var started = await harness.Start();
        Assert.Equal(("running", true), (started.State, started.Pid > 0));
        var status = harness.Commands.Status();
        Assert.Equal("running", status.State);
        Assert.Equal(ReliabilityStatus.Ready, status.Reliability!.Status);
        Assert.NotEmpty(status.Reliability.Session!);

        // A config made only of whitespace is refused like an empty one.
        Assert.False((await harness.Run(new() { Cmd = "start", Config = " " })).Ok);
        var cancelled = new ServiceRequest { StartupId = Guid.NewGuid().ToString("N"), StartupExpires = Now + 60_000 };
        // Two attempts are tried: one whose id was cancelled, and a fresh id whose expiry is one
        // millisecond in the past. Both get the same friendly timeout error.
        harness.Commands.CancelStartup(cancelled);
        foreach (var attempt in new[] { cancelled, cancelled with { StartupId = Guid.NewGuid().ToString("N"), StartupExpires = Now - 1 } })
        {
            var refused = await harness.Run(attempt with { Cmd = "start", Config = harness.Config() });
            Assert.Equal((false, Loc.T("err_friendly_timeout")), (refused.Ok, refused.Error));
        }
        // Neither refused attempt touches the core that is already running, so its pid stays the
        // same.
        Assert.Equal(started.Pid, harness.Core.Pid);
    }

    [Fact]
    public async Task StartWithTheSameClashApiContinuesTheSessionAndForgivesChangedSites()
    {
        await using var harness = new Harness();
        var first = await harness.Start();
        // Only site b's port changes, and the Clash API address and secret stay the same. The core
        // is therefore restarted within the same session, and one location is reported as updated.
        var next = await harness.Start(harness.Config(b: Harness.FreePort()));
        Assert.True(next.Ok);
        Assert.NotEqual(first.Pid, next.Pid);
        Assert.Contains($"перезапущено в той же сессии (pid {next.Pid}), обновлены локации: 1",
            await File.ReadAllTextAsync(Path.Combine(HowlPaths.ServiceDataDir, "events.log")));
    }

    [Fact]
    public async Task StopEndsTheCore()
    {
        await using var harness = new Harness();
        var pid = (await harness.Start()).Pid;
        Assert.Equal("stopped", (await harness.Run(new() { Cmd = "stop" })).State);
        Assert.Equal(("stopped", 0), (harness.Commands.Status().State, harness.Commands.Status().Pid));
        Assert.DoesNotContain(Process.GetProcesses(), p => p.Id == pid);
    }

    [Fact]
    public async Task CancelStartupStopsOnlyTheMatchingAttempt()
    {
        await using var harness = new Harness();
        var id = Guid.NewGuid().ToString("N");
        await harness.Run(new() { Cmd = "start", Config = harness.Config(), StartupId = id, StartupExpires = Now + 60_000 });
        Assert.Equal(id, harness.Commands.Status().StartupId);
        // A cancel-startup with an id that does not match leaves the running core alone.
        var other = await harness.Run(new() { Cmd = "cancel-startup", StartupId = Guid.NewGuid().ToString("N"), StartupExpires = Now + 60_000 });
        Assert.Equal("running", other.State);
        var matching = await harness.Run(new() { Cmd = "cancel-startup", StartupId = id, StartupExpires = Now + 60_000 });
        Assert.Equal(("stopped", null), (matching.State, matching.StartupId));
    }

    [Fact]
    public async Task ClearLogsEmptiesTheCoreLog()
    {
        await using var harness = new Harness();
        await harness.Start();
        await harness.Clash.CurrentAsync("Howl", default);
        var log = Path.Combine(HowlPaths.ServiceDataDir, "core.log");
        // This waits until the core has written to its log, so the clear has bytes to remove.
        await Harness.Eventually(() => Task.FromResult(new FileInfo(log).Length > 0));
        Assert.True((await harness.Run(new() { Cmd = "clearlogs" })).Ok);
        Assert.Equal(0, new FileInfo(log).Length);
    }

    [Fact]
    public async Task WatchdogFlagStopsAndRestartsTheWatchdog()
    {
        await using var harness = new Harness();
        await harness.Start();
        Assert.True(harness.Watchdog.WatchdogRunning);
        Assert.False((await harness.Run(new() { Cmd = "watchdog", Flag = false })).Watchdog);
        Assert.False(harness.Watchdog.WatchdogRunning);
        Assert.True((await harness.Run(new() { Cmd = "watchdog", Flag = true })).Watchdog);
        Assert.True(harness.Watchdog.WatchdogRunning);
        Assert.Equal("watchdog: не передан флаг", (await harness.Run(new() { Cmd = "watchdog" })).Error);
    }

    [Fact]
    public async Task KillSwitchHoldsTrafficWhileTheCoreIsDownAndLiftsOnRestart()
    {
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
        // The stubs folder goes first on PATH so that the stub netsh is found first. The stub
        // records the firewall policy and rules in the file named by NETSH_STATE.
        Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        var state = Path.Combine(Path.GetTempPath(), "netsh-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("NETSH_STATE", state);
        // A state file that does not exist counts as empty.
        string State() => File.Exists(state) ? File.ReadAllText(state) : "";
        const string blocked = "policy=blockinbound,blockoutbound";

        await using var harness = new Harness();
        var pid = (await harness.Start()).Pid;
        Assert.True((await harness.Run(new() { Cmd = "killswitch", Flag = true })).Ok);
        // While the core is down, the kill switch blocks all traffic and allows only the core
        // executable out.
        Process.GetProcessById(pid).Kill();
        await Harness.Eventually(() => Task.FromResult(State().Contains(blocked)));
        Assert.Contains($"rule name=Howl kill switch dir=out action=allow program={CoreProcess.CoreExePath}", State());
        // After the watchdog has started a new core, outbound traffic is allowed again and the
        // allow rule is gone.
        await Harness.Eventually(() => Task.FromResult(harness.Core.Pid is not 0 && harness.Core.Pid != pid
            && State().Contains("policy=blockinbound,allowoutbound") && !State().Contains("rule name=")));

        Process.GetProcessById(harness.Core.Pid).Kill();
        await Harness.Eventually(() => Task.FromResult(State().Contains(blocked)));
        // Turning the switch off while the core is down restores the default policy.
        await harness.Run(new() { Cmd = "killswitch", Flag = false });
        Assert.Equal("policy=blockinbound,allowoutbound", State().Trim());
    }

    [Fact]
    public async Task WatchdogMovesHowlToASiteThatAnswers()
    {
        await using var harness = new Harness();
        // Site a points at the port where nothing listens and site b at the live one. The watchdog
        // has to move the Howl selector to b.
        await harness.Start(harness.Config(a: harness.DeadPort, b: harness.LivePort));
        await Harness.Eventually(async () => await harness.Clash.CurrentAsync("Howl", default) == "b");
    }
}
