using System.Text.Json.Nodes;
using Howl.Core;
using Microsoft.Extensions.Logging;

namespace HowlService;

/// <summary>
/// Owns the connectivity watchdog for the running Sing-box session and keeps it in
/// step with its lifecycle: it watches through the proxy from startup, stops with
/// the session and with the manual-mode pause, and - when enabled - holds traffic
/// off if the core dies so nothing leaks in the clear.
/// It hangs from <see cref="CoreProcess.CoreDied"/>.
/// </summary>
public sealed class WatchdogHost : IAsyncDisposable
{
    private readonly ILogger<WatchdogHost> _log;
    private readonly CoreProcess _core;
    private readonly KillSwitch _killSwitch;
    private readonly ConnectivityWatchdog _watchdog;

    // CoreDied is raised on pool threads; only one recovery is meant to run at a time.
    private volatile bool _handlingDeath;

    /// <summary>How long to give the restarted core to settle before checking whether
    /// it is running again.</summary>
    private static readonly TimeSpan CrashSettle = TimeSpan.FromSeconds(2);

    /// <summary>The pauses before each further restart attempt when the core has died
    /// again by the time it is checked.</summary>
    private static readonly TimeSpan[] CrashRetryDelays =
        [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5)];

    /// <summary>Whether the UI sanctioned keeping connectivity while the app is away.</summary>
    public bool Enabled { get; private set; } = true;

    private ClashApiClient? _clash;
    private NodeCarousel? _carousel;
    private string? _clashKey;

    /// <summary>The core runtime - selection continuity, carousel and diagnostics.
    /// Rebuilt per session in <see cref="CurrentClash"/> and exposed through
    /// <see cref="Runtime"/> so the command path can use it.</summary>
    private readonly object _runtimeGate = new();
    private RuntimeSelection? _runtime;
    public RuntimeSelection? Runtime => Volatile.Read(ref _runtime);

    public bool WatchdogRunning => _watchdog.IsRunning;

    public WatchdogHost(ILogger<WatchdogHost> log, CoreProcess core, KillSwitch killSwitch)
    {
        _log = log;
        _core = core;
        _killSwitch = killSwitch;
        // The service carries only lines with no address or identifier in them,
        // so they go to the service's data directory.
        AppEventLog.DefaultDirectory = HowlPaths.ServiceDataDir;
        _watchdog = new ConnectivityWatchdog(
            SwitchServerAsync, Log, TrafficTotalsAsync,
            switchNode: SwitchNodeAsync,
            networkChanged: () => { _carousel?.Reset(); _runtime?.NetworkChanged(); },
            restoreChoice: RestoreChoiceAsync,
            NodeRespondsAsync,
            ct => Runtime is { } runtime
                ? runtime.CheckHealthAsync(ct)
                : Task.FromResult(new HealthSnapshot(
                    HealthState.Stopped, HealthCause.CoreNotRunning, HealthScope.None, 0, 0, false)));
        _core.CoreDied += OnCoreDied;
    }

    private ClashApiClient? CurrentClash()
    {
        lock (_runtimeGate)
        {
            var api = _core.ClashApi;
            if (api is null)
            {
                _runtime?.Stop();
                _runtime = null;
                _clash = null;
                _carousel = null;
                _clashKey = null;
                return null;
            }
            var key = $"{api.Value.Port}:{api.Value.Secret}";
            if (_clash is null || _clashKey != key)
            {
                _runtime?.Stop();
                _clash = new ClashApiClient(api.Value.Port, api.Value.Secret);
                _runtime = new RuntimeSelection(_clash);
                _runtime.Start(_core.ReadSavedConfig() ?? "{}");
                // Site-aware order: the primary's live config is already
                // available here, before any switch is asked for.
                _carousel = new NodeCarousel(_clash, () => NodeSites.FromConfig(_core.ReadSavedConfig()));
                _clashKey = key;
            }
            return _clash;
        }
    }

    private async Task<(long Down, long Up)?> TrafficTotalsAsync(CancellationToken ct)
    {
        var clash = CurrentClash();
        return clash is null ? null : await clash.GetTrafficTotalsAsync(ct);
    }

    /// <summary>
    /// Switches away from the current access node through the carousel, falling back
    /// to the plain server switch when no carousel is available.
    /// </summary>
    private async Task<bool> SwitchNodeAsync(CancellationToken ct)
    {
        _runtime?.RecoveryAttempted();
        if (!_core.IsRunning)
        {
            // The core is down: restart it if it crashed, and report no switch either way.
            await RestartStoppedCoreAsync(ct);
            return false;
        }
        CurrentClash();
        // No carousel means no named site to serve: do not invent a switch target.
        var carousel = _carousel;
        if (carousel is null) { await SwitchServerAsync(ct); return false; }
        return await carousel.SwitchAwayAsync(ct);
    }

    /// <summary>Restarts a core that crashed and stayed down; returns whether it is
    /// running again.</summary>
    private async Task<bool> RestartStoppedCoreAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!_core.RestartAfterCrash()) return false;
        await Task.Delay(CrashSettle, ct);
        if (!_core.IsRunning) return false;
        // The core is back, so the hold is lifted.
        _killSwitch.Disengage();
        LogCore($"перезапущено после падения при повторной проверке (pid {_core.Pid})");
        return true;
    }

    private async Task<bool> NodeRespondsAsync(CancellationToken ct)
    {
        var clash = CurrentClash();
        return clash is not null
            && await clash.MeasureAsync(
                "Howl", NodeProbeTimeoutMs, ct) > 0;
    }

    /// <summary>
    /// How long the watchdog gives a node it is testing before counting it as not answering.
    /// </summary>
    private const int NodeProbeTimeoutMs = 8000;

    private async Task<string?> RestoreChoiceAsync(CancellationToken ct)
    {
        return Runtime is { } r ? await r.TryRestoreAsync(ct) : null;
    }

    /// <summary>
    /// Applies the user's "keep protecting after the app closes" setting, both now and
    /// for the next core start.
    ///
    /// Switching it off while the core is running has to release the hold here and not
    /// just on the next death: the death is the only other thing that disengages it.
    /// </summary>
    public void SetKillSwitchEnabled(bool enabled)
    {
        _killSwitch.Enabled = enabled;
        if (!enabled) _killSwitch.Disengage();
    }

    // --- Core lifecycle ----------------------------------------------------

    private void OnCoreDied()
    {
        // A core that has died has no choice left to carry.
        _runtime?.NetworkChanged();
        _runtime?.Diagnostics.RecordLifecycle(
            LifecyclePhase.Died, LifecycleCause.UnexpectedExit, _core.LastExitCode);
        // Runs on a threadpool thread, and a single core can crash more than once in
        // quick succession while a recovery is already underway - only one may be
        // conducting the recovery at any moment.
        if (_handlingDeath) return;
        _handlingDeath = true;
        _ = Task.Run(async () =>
        {
            try { await RecoverFromCrashAsync(); }
            finally { _handlingDeath = false; }
        });
    }

    /// <summary>
    /// What happens after the core dies on its own - nothing asked it to go down, so it
    /// is taken as an outage: hold connectivity, bring it back up (with spaced retries),
    /// and leave the hold in place if it never comes back.
    /// </summary>
    private async Task RecoverFromCrashAsync()
    {
        // Held from the death itself, not once the restart has been decided: whether the
        // core comes back is unknown, and until it is, traffic must not leave in the clear.
        _killSwitch.Engage(CoreProcess.CoreExePath);

        // A cause the user can read is what lets a next crash be found from the log.
        var lastExit = _core.LastExit;
        LogCore(lastExit is null ? "упало — перезапускаю" : $"упало ({lastExit}) — перезапускаю");

        var watchdogWasRunning = _watchdog.IsRunning;
        if (watchdogWasRunning) await _watchdog.StopAsync();

        for (var attempt = 1; ; attempt++)
        {
            try
            {
                if (!_core.RestartAfterCrash())
                {
                    // Nothing crashed: an explicit stop or a run already restarted, which
                    // are the core loop's to own. Let the hold go.
                    _killSwitch.Disengage();
                    _log.LogInformation("ядро: подъём после падения не нужен — его остановили или запустили заново");
                    return;
                }
            }
            catch (Exception failure)
            {
                // The core is still down, which is the state the hold exists for.
                LogCore($"перезапустить после падения НЕ удалось: {failure.GetBaseException().Message}");
                _runtime?.Diagnostics.RecordLifecycle(
                    LifecyclePhase.Failed, LifecycleCause.RestartFailed, null);
                _log.LogError(failure, "перезапуск после падения ядра");
                ResumeAfterRecovery(watchdogWasRunning);
                return;
            }

            await Task.Delay(CrashSettle);
            if (_core.IsRunning)
            {
                _killSwitch.Disengage();
                _runtime?.Diagnostics.RecordLifecycle(
                    LifecyclePhase.ContinuityApplied, LifecycleCause.CrashRestart, null);
                LogCore($"перезапущено после падения (pid {_core.Pid})" + (attempt > 1 ? $", попытка {attempt}" : ""));
                ResumeAfterRecovery(watchdogWasRunning);
                return;
            }

            if (attempt > CrashRetryDelays.Length)
            {
                // The hold stays: with no working route there is nothing of the user's
                // it is safe to let out.
                LogCore($"перезапустить после падения НЕ удалось: ядро завершается сразу после запуска (попыток: {attempt})");
                _runtime?.Diagnostics.RecordLifecycle(
                    LifecyclePhase.Failed, LifecycleCause.RestartFailed, null);
                ResumeAfterRecovery(watchdogWasRunning);
                return;
            }

            await Task.Delay(CrashRetryDelays[attempt - 1]);
        }
    }

    /// <summary>
    /// Restores what the crash took away: the runtime is started again with the carried
    /// choice, and the watchdog is restarted if it was running before the crash, since
    /// nothing else starts it again for this session.
    /// </summary>
    private void ResumeAfterRecovery(bool watchdogWasRunning)
    {
        _runtime?.Start(_core.ReadSavedConfig() ?? "{}", carryLastOkUpTo: true);
        if (watchdogWasRunning && Enabled && !_watchdog.IsRunning)
            _watchdog.Start(restored: true);
    }

    /// <summary>
    /// Whether the config being asked for is the same session the running core was
    /// started with.
    ///
    /// Derived from the core's own port and secret rather than kept as a flag, because
    /// a flag is one more thing for <see cref="OnCoreStarted"/> and
    /// <see cref="OnCoreStoppedAsync"/> to remember to set and clear.
    /// </summary>
    public bool IsContinuation(string configJson)
    {
        if (!_core.IsRunning || _core.ClashApi is not { } r) return false;
        try
        {
            var parsed = JsonNode.Parse(configJson) as JsonObject;
            var api = parsed is null ? null : ConfigBuilder.ReadClashApi(parsed);
            return api is { } a && a.Port == r.Port && a.Secret == r.Secret;
        }
        catch { return false; }
    }

    public void OnCoreStarted()
    {
        CurrentClash();  // rebuild against the new core's Clash API
        // A fresh start carries no earlier choice into the core.
        _runtime?.Start(_core.ReadSavedConfig() ?? "{}", carryLastOkUpTo: false);
        _carousel?.Reset();
        if (Enabled) _watchdog.Start(restored: false);
        LogCore($"запущено (pid {_core.Pid})");
    }

    /// <summary>
    /// The core is being restarted within the same session because the sites or rules
    /// changed. <paramref name="changedTags"/> names the sites whose nodes were replaced.
    /// </summary>
    public void OnCoreContinued(IReadOnlyCollection<string> changedTags)
    {
        CurrentClash();
        _runtime?.Start(_core.ReadSavedConfig() ?? "{}", carryLastOkUpTo: true);
        // A site whose node set changed starts over rather than being carried on; the
        // rest keep their history.
        if (changedTags.Count > 0) _carousel?.Forgive(changedTags);
        if (Enabled) _watchdog.Start(restored: true);
        LogCore($"перезапущено в той же сессии (pid {_core.Pid})"
            + (changedTags.Count > 0 ? $", обновлены локации: {changedTags.Count}" : ""));
    }

    /// <summary>Pauses outcome detection; no recovery may begin.</summary>
    /// <returns>When the watchdog and any recovery it started have finished.</returns>
    public async Task PauseAsync()
    {
        await _watchdog.StopAsync();
    }

    /// <summary>Resumes watching, if connectivity may be kept at all.</summary>
    public void Resume()
    {
        if (Enabled && _core.IsRunning && !_watchdog.IsRunning) _watchdog.Start(restored: true);
        // With no core running there is nothing to watch yet.
    }

    /// <summary>
    /// Begins holding connectivity while no session is running.
    /// </summary>
    /// <returns>
    /// Whether a kill switch was engaged - i.e. whether anything must release it.
    /// A setting of off engages nothing.
    /// </returns>
    public bool HoldKillSwitch()
    {
        if (!_killSwitch.Enabled) return false;
        _killSwitch.Engage(CoreProcess.CoreExePath);
        return true;
    }

    /// <summary>Releases whatever <see cref="HoldKillSwitch"/> engaged.</summary>
    public void ReleaseKillSwitch() => _killSwitch.Disengage();

    public async Task OnCoreStoppedAsync()
    {
        _runtime?.Stop();
        // A stopped session takes its protection with it: there is no proxy left for
        // the switch to route through, so leaving it armed would just sever the network.
        _killSwitch.Disengage();
        await _watchdog.StopAsync();
        LogCore("остановлено");
    }

    /// <summary>Sets the flag without starting or stopping the watchdog.</summary>
    public void SetEnabledFlag(bool enabled)
    {
        Enabled = enabled;
    }

    /// <summary>
    /// Applies the app's persistent preference: on starts watching while the core runs,
    /// off stops the watchdog and waits for it to finish.
    /// </summary>
    public async Task SetEnabledAsync(bool enabled)
    {
        Enabled = enabled;
        if (!enabled)
        {
            await _watchdog.StopAsync();
            return;
        }
        if (_core.IsRunning && !_watchdog.IsRunning) _watchdog.Start(restored: false);
    }

    // --- Operations delegated to the running core -------------------------

    private async Task SwitchServerAsync(CancellationToken ct)
    {
        var clash = CurrentClash();
        if (clash is null) return;
        // Hands the selection back to the automatic group.
        await clash.SelectCheckedAsync(
            "Howl", "auto", ct, null, null, false);
    }

    // --- Diagnostics: into the host's ILogger / file log -------------------

    private void Log(string message) => _log.LogInformation("сторож: {Message}", message);

    private void LogCore(string message)
    {
        _log.LogInformation("ядро: {Message}", message);
        AppEventLog.Log("ядро", message);
    }

    // --- IAsyncDisposable ---------------------------------------------------

    public async ValueTask DisposeAsync() => await _watchdog.StopAsync();
}
