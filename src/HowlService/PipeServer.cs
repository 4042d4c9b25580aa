/*
 * Runs a hosted background service that creates one named-pipe server instance at a time, waits
 * for a client, hands the connection to a handler that is not awaited, and loops to create the
 * next instance. Each handler sends a hello saying whether the client is authorized, reads one
 * request, routes it by command name and writes one response. Running handlers are recorded in
 * _inFlight with their start tick, and a sweep every 5 s disposes pipes whose handlers run past
 * their deadline. Ordinary commands run one at a time behind a semaphore, while status,
 * reliability and update commands skip it.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using Howl.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace HowlService;

/// <summary>Named pipe server: lets the GUI control the core process via the service. Protocol: one request → one response.</summary>
public sealed class PipeServer : BackgroundService
{
    private readonly ILogger<PipeServer> _log;
    private readonly string _pipeName;
    private readonly IServiceCommands _commands;
    private readonly Func<NamedPipeServerStream, bool> _authorize;
    private readonly Func<NamedPipeServerStream, string> _trustedPeer;
    /// <summary>
    /// How long a request waits for the shared command slot before the client gets a busy response.
    /// </summary>
    private const int CommandQueueTimeoutMs = 3000;
    /// <summary>
    /// Covers both the hello write and the request read, but not the final response write.
    /// </summary>
    private const int ReadRequestTimeoutMs = 10_000;
    /// <summary>
    /// Normal sweep deadline; a forced sweep uses 15 s and update sessions get 660 000 ms (11
    /// minutes) either way.
    /// </summary>
    private const int HandlerDeadlineMs = 30_000;
    private const int MaxInstances = 8;
    /// <summary>
    /// Consecutive create failures, reset on the next success and used only to throttle logging.
    /// </summary>
    private int _createFailures;
    /// <summary>
    /// Incremented atomically to give each accepted connection a unique key in _inFlight.
    /// </summary>
    private int _nextHandlerId;

    /// <summary>
    /// Uses the production pipe name. Its authorize delegate only checks that the client SID can be
    /// read: it returns true, and if ClientSid throws, HandleAsync treats the client as
    /// unauthorized.
    /// </summary>
    public PipeServer(ILogger<PipeServer> log, CoreProcess core, WatchdogHost watchdog)
        : this(
            log,
            "howl-service",
            new CoreCommands(core, watchdog),
            pipe => { WindowsPipeIdentity.ClientSid(pipe); return true; },
            ProductionPeer,
            true)
    {}

    private PipeServer(ILogger<PipeServer> log, string pipeName, IServiceCommands commands, Func<NamedPipeServerStream, bool> authorize, Func<NamedPipeServerStream, string> trustedPeer, bool production)
    {
        // Outside production, only pipe names accepted by ServiceProtocol.IsIsolatedTestPipe may
        // be used.
        if (!production && !ServiceProtocol.IsIsolatedTestPipe(pipeName)) throw new ArgumentException("Test pipe required");
        _authorize = authorize;
        _trustedPeer = trustedPeer;
        _log = log;
        _pipeName = pipeName;
        _commands = commands;
    }

    /// <summary>
    /// Builds the reliability peer key as client SID, a bar and the client process id, for example
    /// "&lt;sid&gt;|4312". HandleAsync rejects it if it is blank, longer than 256 characters or has
    /// control characters.
    /// </summary>
    private static string ProductionPeer(NamedPipeServerStream pipe)
        => WindowsPipeIdentity.ClientSid(pipe) + "|" + WindowsPipeIdentity.ClientProcessId(pipe).ToString(System.Globalization.CultureInfo.InvariantCulture);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _log.LogInformation("канал \\\\.\\pipe\\{Name} слушает", _pipeName);
        // CancellationToken.None makes sure the sweep task starts; the sweep stops on its own when
        // stoppingToken is cancelled.
        var sweep = Task.Run(() => SweepLoopAsync(stoppingToken), CancellationToken.None);

        while (!stoppingToken.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe;
            // A successful create resets the throttle counter, so the next failure streak logs its
            // first error again.
            try { pipe = Create(); _createFailures = 0; }
            catch (Exception ex)
            {
                // Drop handles that outlived the forced deadline (15 s) so a stuck handler cannot
                // exhaust MaxInstances for the whole life of the process; the healthy service must
                // keep accepting connections, not crash and let SCM mask the fault.
                // Log only the 1st failure and then every 60th so a persisting fault does not
                // flood the journal (create loop is 1 s; unthrottled = ~86 400 identical lines/day).
                if (_createFailures == 0 || _createFailures % 60 == 0)
                    _log.LogError(ex, "создание канала (повторов подряд: {Count})", _createFailures + 1);
                _createFailures++;
                // A forced pass makes room before the 1 s retry when creation failed because all
                // instances are taken.
                await SweepStuckAsync(force: true);
                await Task.Delay(1000, stoppingToken);
                continue;
            }
            bool accepted;
            // Shutdown while waiting disposes the unconnected instance and leaves the loop; other
            // errors dispose it and retry.
            try { await pipe.WaitForConnectionAsync(stoppingToken); accepted = true; }
            catch (OperationCanceledException) { await pipe.DisposeAsync(); break; }
            catch (Exception ex) { _log.LogWarning(ex, "ожидание подключения"); accepted = false; }
            if (!accepted) { await pipe.DisposeAsync(); continue; }

            int id = Interlocked.Increment(ref _nextHandlerId);
            // Registered before the handler starts so the sweeper can see and close a stalled
            // connection from its first moment.
            _inFlight[id] = (pipe, Environment.TickCount64);
            // Not awaited, so the loop can accept the next client while this one is served.
            _ = Task.Run(async () => {
                try { await HandleAsync(pipe, stoppingToken); }
                catch (OperationCanceledException) {}
                catch (Exception ex) { _log.LogWarning(ex, "обработка подключения"); }
                finally
                {
                    // Only one side removes the entry: the handler here, or the sweeper through
                    // TryRemove. Disposal exceptions are swallowed because the sweeper may already
                    // have disposed the pipe.
                    _inFlight.TryRemove(id, out _);
                    try { await pipe.DisposeAsync(); } catch {}
                }
            }, CancellationToken.None);
        }
        // On shutdown only the sweep task is awaited, and its exceptions are swallowed.
        try { await sweep; } catch {}
    }

    /// <summary>
    /// Lets one ordinary command run at a time across all connections.
    /// </summary>
    private readonly SemaphoreSlim _commandSlot = new(1, 1);
    /// <summary>
    /// Maps handler id to its pipe and start time in TickCount64 milliseconds.
    /// </summary>
    private readonly ConcurrentDictionary<int, (NamedPipeServerStream pipe, long start)> _inFlight = new();
    /// <summary>
    /// Used as a set of pipes in a prepare-update session; the byte value is ignored.
    /// </summary>
    private readonly ConcurrentDictionary<NamedPipeServerStream, byte> _updateRequests = new();

    private async Task SweepLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Task.Delay throws when ct is cancelled, which ends the loop.
            try { await Task.Delay(5000, ct); } catch { break; }
            await SweepStuckAsync(false);
        }
    }

    private async Task SweepStuckAsync(bool force)
    {
        long now = Environment.TickCount64;
        int deadline = force ? 15_000 : HandlerDeadlineMs;
        // Iterates a snapshot so handlers can remove entries during the sweep.
        foreach (var kv in _inFlight.ToArray())
        {
            var (pipe, start) = kv.Value;
            // Example: a normal handler started 31 s ago has 31 000 ≥ 30 000 and is closed; a
            // forced pass closes it at 15 s; an update session survives either pass until 660 s.
            int bound = _updateRequests.ContainsKey(pipe) ? 660_000 : deadline;
            // TryRemove makes sure a handler that has just finished is not logged or disposed a
            // second time here.
            if (now - start >= bound && _inFlight.TryRemove(kv.Key, out _))
            {
                _log.LogWarning("обработчик #{Id} висит {Sec} c — закрываю соединение принудительно", kv.Key, (now - start) / 1000);
                try { await pipe.DisposeAsync(); } catch {}
            }
        }
    }

    private NamedPipeServerStream Create()
    {
        // The ACL is rebuilt for each instance from the service process's own user SID.
        var sec = BuildAcl(WindowsIdentity.GetCurrent().User!);
        // Each connection gets a fresh instance. Only the very first uses FirstPipeInstance;
        // the others omit it, with up to 8 concurrent instances.
        var options = PipeOptions.Asynchronous
                    | (_firstInstance ? PipeOptions.FirstPipeInstance : 0);
        // Zero buffer sizes leave the in and out buffer sizes to the system.
        var pipe = NamedPipeServerStreamAcl.Create(_pipeName, PipeDirection.InOut, MaxInstances,
            PipeTransmissionMode.Byte, options, 0, 0, sec);
        // Cleared only after a successful create, so a failed first attempt retries with
        // FirstPipeInstance, which fails if another process already owns the pipe name.
        _firstInstance = false;
        return pipe;
    }
    private bool _firstInstance = true;

    public static PipeSecurity BuildAcl(SecurityIdentifier serverSid)
    {
        // The network SID is denied; the server account and administrators get full control.
        var sec = new PipeSecurity();
        // Protects the DACL from inheritance and drops inherited rules, so only the rules added
        // below apply.
        sec.SetAccessRuleProtection(true, false);
        // Clients that connect through a network logon carry the Network SID, and this deny rule
        // refuses them any access.
        sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
        sec.AddAccessRule(new PipeAccessRule(serverSid, PipeAccessRights.FullControl, AccessControlType.Allow));
        // Local users get bidirectional data access only, not full control.
        sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        // Without FullControl, users cannot change the pipe's permissions or create server
        // instances of this pipe name.
        sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
            PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes | PipeAccessRights.Synchronize,
            AccessControlType.Allow));
        return sec;
    }

    private async Task HandleAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        // One 10 s budget, also ended by service shutdown, covers sending the hello and reading
        // the request.
        using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        readTimeout.CancelAfter(ReadRequestTimeoutMs);
        bool authorized = false;
        // An authorization delegate that throws counts as a refusal.
        try { authorized = _authorize(pipe); }
        catch {}
        bool reliabilitySupported = false;
        if (authorized)
            try { reliabilitySupported = _commands.ReliabilitySupported; }
            catch {}
        // The hello is sent even to refused clients so they learn the outcome before the pipe
        // closes.
        await PipeFraming.WriteAsync(pipe, new ServiceHello(2, authorized, true) { ReliabilitySupported = reliabilitySupported }, readTimeout.Token);
        if (!authorized) return;
        // A timeout or shutdown while reading ends the handler without a response; other read
        // errors reach the handler's warning log.
        ServiceRequest? req; try { req = await PipeFraming.ReadAsync<ServiceRequest>(pipe, readTimeout.Token); } catch (OperationCanceledException) { return; }
        // A missing request or a protocol other than 2 closes the connection without any response.
        if (req is null || req.Protocol != 2) return;
        // The client's language applies only to non-reliability commands that send a nonblank
        // Lang.
        if (!ReliabilityProtocol.IsCommand(req.Cmd)
            && !string.IsNullOrWhiteSpace(req.Lang))
            Loc.Use(req.Lang);

        ServiceResponse resp;
        try
        {
            // Startup cancellation reaches the active worker directly, without waiting for the command queue.
            if (req.Cmd == "cancel-startup") _commands.CancelStartup(req);
            // Explicit stop invalidates the current reliability owner immediately, without waiting
            // for the ordinary command queue.
            if (req.Cmd == "stop") _commands.InvalidateReliability();
            // After their direct calls, cancel-startup and stop fall through to the branches below
            // like any other command.
            if (req.Cmd == "status") resp = _commands.Status();
            else if (ReliabilityProtocol.IsCommand(req.Cmd))
            {
                // A request that fails validation against the current tick gets a stopped reply,
                // and the command interface is never called.
                if (!ReliabilityProtocol.Validate(req, Environment.TickCount64))
                    resp = new ServiceResponse(false, "stopped", 0, null, true, null, null, null, null) { ReliabilitySupported = reliabilitySupported, Reliability = new ReliabilityResponse { Status = ReliabilityStatus.Stopped } };
                else
                {
                    string peer = _trustedPeer(pipe);
                    // Defense in depth: bound the peer text before it is used.
                    if (string.IsNullOrWhiteSpace(peer) || peer.Length > 256 || peer.Any(char.IsControl))
                        throw new ServiceAccessException();
                    // The peer key passed here comes from the pipe, not from the request body.
                    resp = _commands.Reliability(req, peer);
                }
            }
            // Update work is intentionally outside the global serialized command slot.
            else if (req.Cmd == "prepare-update")
            {
                // Registered so the sweeper applies the longer update deadline.
                _updateRequests.TryAdd(pipe, 0);
                try
                {
                    // The update session writes its own responses, so returning skips the final
                    // write below, and the finally clause still unregisters the pipe.
                    await UpdatePipeSession.RunAsync(pipe, req, _commands, ct);
                    return;
                }
                finally { _updateRequests.TryRemove(pipe, out _); }
            }
            else
            {
                // A busy slot gets a service-busy reply after 3 s instead of the request waiting
                // without limit.
                bool entered = await _commandSlot.WaitAsync(CommandQueueTimeoutMs, ct);
                if (!entered)
                {
                    // Can be a deadlocked/hung service: the shell must not read this as "no connection".
                    await PipeFraming.WriteAsync(pipe, new ServiceResponse(false, "stopped", 0, Loc.T("err_service_busy"), true, null, null, null, null), ct);
                    return;
                }
                // Releasing in finally stops a throwing command from blocking all later commands.
                try { resp = await _commands.ExecuteAsync(req, ct); }
                finally { _commandSlot.Release(); }
            }
        }
        catch (Exception) when (ReliabilityProtocol.IsCommand(req.Cmd))
        {
            // Reliability failures are neither logged nor described; the client only gets a
            // stopped status.
            resp = new ServiceResponse(false, "stopped", 0, null, true, null, null, null, null) { ReliabilitySupported = reliabilitySupported, Reliability = new ReliabilityResponse { Status = ReliabilityStatus.Stopped } };
        }
        catch (SignatureVerificationException ex) when (req.Cmd == "prepare-update")
        {
            // Signature failures during an update keep their failure code in the reply.
            _log.LogError(ex, "команда {Cmd}", req.Cmd);
            resp = new ServiceResponse(false,
                "stopped", 0, ex.Message, true, null,
                ex.FailureCode, null, null);
        }
        catch (Exception ex)
        {
            // Any other failure is logged and its message is returned to the client.
            _log.LogError(ex, "команда {Cmd}", req.Cmd);
            resp = new ServiceResponse(false,
                "stopped", 0, ex.Message, true, null, null, null, null);
        }

        // This write uses only the service token, without the 10 s read budget.
        await PipeFraming.WriteAsync(pipe, resp, ct);
    }
}
