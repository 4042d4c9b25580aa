/*
 * Keeps the reliability state of one core session for the service: health of the `Howl` group, the
 * last healthy choice, the user's saved preference and the probe or select operations the app
 * submits. Every submit runs in the background under a token, and `Poll` and `Cancel` find it by
 * token, session and peer. A new session from `Start`, `Stop` or `NetworkChanged` cancels and
 * forgets all operations, so old tokens read as `Stale`. `RecoveryDiagnostics` counts lifecycle
 * events and probes for the app.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Howl.Core;

public enum ProbeOperationStatus { Queued, Running, Completed, NotCompleted, Cancelled, Stale }

public enum ProbePurpose { Diagnostic, FetchVerification, NoResidueVerification }

public enum LifecyclePhase { Died, Failed, ContinuityApplied }

public enum LifecycleCause { UnexpectedExit, RestartFailed, CrashRestart }

public sealed record ProbeValue(int Delay, bool Selected);

/// <summary>Where an operation of the reliability commands stands.</summary>
public sealed record ProbeOperationResult(ProbeOperationStatus Status, string? Token, ProbeValue? Value);

public sealed record RecoveryView(
    int Deaths, int RestartFailures, int Continuities, int RecoveryAttempts, int Probes,
    LifecyclePhase? LastPhase, LifecycleCause? LastCause, int? LastExitCode, ProbePurpose? LastProbePurpose);

/// <summary>What the core's lifecycle and the probes went through, for the app's diagnostics.</summary>
public sealed class RecoveryDiagnostics
{
    /// <summary>
    /// An immutable record that is replaced whole under the lock, so `View` always returns a
    /// consistent set of counters.
    /// </summary>
    private RecoveryView _view = new(0, 0, 0, 0, 0, null, null, null, null);

    /// <summary>
    /// Raises exactly one counter, the one matching `phase`, and overwrites the last phase, cause
    /// and exit code.
    /// </summary>
    public void RecordLifecycle(LifecyclePhase phase, LifecycleCause cause, int? exitCode)
    {
        lock (this)
            _view = _view with
            {
                Deaths = _view.Deaths + (phase == LifecyclePhase.Died ? 1 : 0),
                RestartFailures = _view.RestartFailures + (phase == LifecyclePhase.Failed ? 1 : 0),
                Continuities = _view.Continuities + (phase == LifecyclePhase.ContinuityApplied ? 1 : 0),
                LastPhase = phase, LastCause = cause, LastExitCode = exitCode
            };
    }

    internal void RecordRecoveryAttempt()
    {
        lock (this) _view = _view with { RecoveryAttempts = _view.RecoveryAttempts + 1 };
    }

    internal void RecordProbe(ProbePurpose purpose)
    {
        lock (this) _view = _view with { Probes = _view.Probes + 1, LastProbePurpose = purpose };
    }

    public RecoveryView View()
    {
        lock (this) return _view;
    }
}

/// <summary>The reliability runtime of one core session: health, the carried choice, the user's
/// preference and the operations the app submits.</summary>
public sealed class RuntimeSelection(ClashApiClient clash)
{
    private const string Group = "Howl";
    private const int ProbeTimeoutMs = 5000;
    /// <summary>
    /// Guards all of the mutable state below; the Clash calls run outside it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Operations keyed by their token; this map is emptied only by `NewSession`.
    /// </summary>
    private readonly Dictionary<string, Operation> _operations = new();
    /// <summary>
    /// The tick count when the session began; a submit stamped earlier than this is stale.
    /// </summary>
    private long _sessionStartedAt;
    /// <summary>
    /// The group member that was selected at the last healthy check.
    /// </summary>
    private string? _lastOk;
    private string? _preference;
    /// <summary>
    /// Consecutive failed health checks, reset to 0 by the next healthy one.
    /// </summary>
    private int _failures;

    public string Session { get; private set; } = "";
    public HealthSnapshot Health { get; private set; } =
        new(HealthState.Unknown, HealthCause.None, HealthScope.Unknown, 0, 0, false);
    public string? SelectionFingerprint { get; private set; }
    public bool PreferenceKnown { get; private set; }
    public bool Persisted { get; private set; }
    public bool TemporaryFallback { get; private set; }
    public long ManualRevision { get; private set; }
    public long ConfigGeneration { get; private set; }
    public long NetworkGeneration { get; private set; }
    public string ProfileId { get; private set; } = "";
    public RecoveryDiagnostics Diagnostics { get; } = new();

    private static string PreferencePath => Path.Combine(HowlPaths.ServiceDataDir, "preference.json");

    /// <summary>
    /// Opens a new session and raises `ConfigGeneration`, then derives the fingerprint and reloads
    /// the saved preference.
    /// </summary>
    public void Start(string config, bool carryLastOkUpTo = false)
    {
        lock (_gate)
        {
            NewSession();
            ConfigGeneration++;
            JsonNode? parsed = null;
            try { parsed = JsonNode.Parse(config); } catch (JsonException) { }
            // The fingerprint is the first 16 hex characters of the SHA-256 of the `Howl` members
            // joined by newlines; unparsable JSON counts as having no members.
            SelectionFingerprint = Convert.ToHexStringLower(SHA256.HashData(
                Encoding.UTF8.GetBytes(string.Join("\n", NodeSites.Members(parsed, Group)))))[..16];
            // The last healthy choice survives only when the caller asks for it to be carried
            // over.
            if (!carryLastOkUpTo) _lastOk = null;
            try
            {
                // A missing or unreadable file, broken JSON or a non-string target is swallowed,
                // and the preference fields keep whatever they held before.
                var saved = JsonNode.Parse(File.ReadAllText(PreferencePath));
                if (saved?["target"]?.GetValue<string>() is { } target)
                {
                    (ProfileId, _preference) = (saved["profileId"]?.GetValue<string>() ?? "", target);
                    PreferenceKnown = Persisted = true;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException
                                          or InvalidOperationException) { }
        }
    }

    /// <summary>The session ends: every request is stale.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            NewSession();
            // The session id is cleared after `NewSession`, so no client session can match until
            // the next `Start`.
            Session = "";
        }
    }

    public void NetworkChanged()
    {
        lock (_gate)
        {
            // A network change drops the last healthy choice, since it was measured on the
            // previous network.
            NetworkGeneration++;
            NewSession();
            _lastOk = null;
        }
    }

    public void RecoveryAttempted()
    {
        Diagnostics.RecordRecoveryAttempt();
        // Marks a temporary fallback exactly when a preference is known, since recovery may select
        // something other than that preference.
        lock (_gate) TemporaryFallback = PreferenceKnown;
    }

    public async Task<HealthSnapshot> CheckHealthAsync(CancellationToken ct)
    {
        // Probes through the group, and reads the current member only after a positive delay so
        // that the recorded choice is one that answered.
        var delay = await clash.MeasureAsync(Group, ProbeTimeoutMs, ct);
        var current = delay > 0 ? await clash.CurrentAsync(Group, ct) : null;
        lock (_gate)
        {
            // For example, three failed checks in a row leave `_failures` at 3, and the next
            // healthy check resets it to 0 and records the current member as the last healthy one.
            if (delay > 0) { _lastOk = current; _failures = 0; }
            else _failures++;
            return Health = delay > 0
                ? new(HealthState.Healthy, HealthCause.None, HealthScope.Node, delay, 0, TemporaryFallback)
                : new(HealthState.Unreachable, HealthCause.NodeUnreachable, HealthScope.Node, 0, _failures, TemporaryFallback);
        }
    }

    /// <summary>Selects the last healthy choice, else the preference; returns what came back.</summary>
    public async Task<string?> TryRestoreAsync(CancellationToken ct)
    {
        string? lastOk, preference;
        // Both values are copied under the lock so that the selection calls below run without
        // holding it.
        lock (_gate) (lastOk, preference) = (_lastOk, _preference);
        // Tries the last healthy choice first and then the preference; nulls are skipped and a
        // value equal to both is tried only once.
        foreach (var choice in new[] { lastOk, preference }.OfType<string>().Distinct())
        {
            // Each candidate must be selected, read back and then answer a delay probe through the
            // group before it counts as restored.
            if (!await clash.SelectCheckedAsync(Group, choice, ct, null, ProbeTimeoutMs, false)) continue;
            // The fallback flag clears only when the preference itself came back; when lastOk is
            // A, the preference is B and A fails but B succeeds, the flag clears.
            if (choice == preference && choice != lastOk)
                lock (_gate) TemporaryFallback = false;
            return choice;
        }
        return null;
    }

    /// <summary>
    /// Applies only if the caller saw the current `ManualRevision`, which a successful manual
    /// select raises, so a manual choice made in between makes this return false.
    /// </summary>
    public bool SeedPreference(string profileId, string target, long preferenceRevision, long expectedManualRevision)
    {
        lock (_gate)
        {
            if (expectedManualRevision != ManualRevision) return false;
            ProfileId = profileId;
            _preference = target;
            PreferenceKnown = true;
            try
            {
                Directory.CreateDirectory(HowlPaths.ServiceDataDir);
                File.WriteAllText(PreferencePath, new JsonObject
                {
                    ["profileId"] = profileId, ["target"] = target, ["revision"] = preferenceRevision
                }.ToJsonString());
                // The in-memory preference takes effect even if the write fails; `Persisted`
                // records whether the file was saved, and the method still returns true.
                Persisted = true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Persisted = false; }
            return true;
        }
    }

    public ProbeOperationResult SubmitSelect(string? peer, string session, Guid requestId, long createdAtMs,
        string group, string target, bool rawVerify, string? expected) =>
        Submit(peer, session, requestId, createdAtMs, async ct =>
        {
            // Completion means the selection was read back and answered the probe, of the node
            // itself when `rawVerify` is set and otherwise through the group.
            var selected = await clash.SelectCheckedAsync(group, target, ct, expected, ProbeTimeoutMs, rawVerify);
            // The delay is measured again even when the selection failed, so the app always gets a
            // delay figure.
            var delay = await clash.MeasureAsync(rawVerify ? target : group, ProbeTimeoutMs, ct);
            if (selected)
                lock (_gate) ManualRevision++;
            return new ProbeValue(delay, selected);
        }, value => value.Selected);

    public ProbeOperationResult SubmitProbe(string? peer, string session, Guid requestId, long createdAtMs,
        string target, ProbePurpose purpose)
    {
        // Counted before `Submit`, so a probe that turns out stale or duplicate is still recorded.
        Diagnostics.RecordProbe(purpose);
        return Submit(peer, session, requestId, createdAtMs,
            async ct => new ProbeValue(await clash.MeasureAsync(target, ProbeTimeoutMs, ct), false),
            value => value.Delay > 0);
    }

    public ProbeOperationResult Poll(string? peer, string session, string token)
    {
        // An unknown token, another session or another peer all read as `Stale`.
        lock (_gate) return Find(peer, session, token)?.Result ?? Stale;
    }

    public ProbeOperationResult Cancel(string? peer, string session, string token)
    {
        lock (_gate)
        {
            if (Find(peer, session, token) is not { } operation) return Stale;
            // Signals the running work to stop; an operation that has already finished keeps its
            // final status.
            operation.Cancellation.Cancel();
            // Marking it `Cancelled` at once means a later `Update` from the still-running task
            // cannot replace that status.
            if (operation.Result.Status is ProbeOperationStatus.Queued or ProbeOperationStatus.Running)
                operation.Result = operation.Result with { Status = ProbeOperationStatus.Cancelled };
            return operation.Result;
        }
    }

    private static readonly ProbeOperationResult Stale = new(ProbeOperationStatus.Stale, null, null);

    private sealed class Operation(string? peer, Guid requestId, ProbeOperationResult result)
    {
        public string? Peer { get; } = peer;
        public Guid RequestId { get; } = requestId;
        public ProbeOperationResult Result { get; set; } = result;
        public CancellationTokenSource Cancellation { get; } = new();
    }

    /// <summary>
    /// The session, the token and the peer must all match, and a null peer matches only a null
    /// peer.
    /// </summary>
    private Operation? Find(string? peer, string session, string token) =>
        session == Session && _operations.TryGetValue(token, out var operation)
        && operation.Peer == peer ? operation : null;

    private ProbeOperationResult Submit(string? peer, string session, Guid requestId, long createdAtMs,
        Func<CancellationToken, Task<ProbeValue>> work, Func<ProbeValue, bool> completed)
    {
        Operation operation;
        lock (_gate)
        {
            // Requests for another session, or stamped before the session began, such as ones sent
            // just before a network change, are refused.
            if (session != Session || createdAtMs < _sessionStartedAt) return Stale;
            // A repeated submit with the same peer and request id returns the first operation's
            // result instead of starting the work again.
            if (_operations.Values.FirstOrDefault(o => o.Peer == peer && o.RequestId == requestId) is { } known)
                return known.Result;
            var token = Guid.NewGuid().ToString("N");
            operation = new Operation(peer, requestId, new(ProbeOperationStatus.Queued, token, null));
            _operations[token] = operation;
        }
        // Runs the work on the thread pool after the lock is released, and any exception,
        // including cancellation, ends as `NotCompleted`.
        _ = Task.Run(async () =>
        {
            Update(operation, ProbeOperationStatus.Running, null);
            try
            {
                var value = await work(operation.Cancellation.Token);
                Update(operation, completed(value) ? ProbeOperationStatus.Completed : ProbeOperationStatus.NotCompleted, value);
            }
            catch (Exception)
            {
                Update(operation, ProbeOperationStatus.NotCompleted, null);
            }
        });
        // The result is read without the lock, so it can already be `Running` rather than `Queued`
        // by the time it is returned.
        return operation.Result;
    }

    private void Update(Operation operation, ProbeOperationStatus status, ProbeValue? value)
    {
        // Only `Queued` or `Running` operations change, so `Cancelled` and finished results are
        // never overwritten.
        lock (_gate)
            if (operation.Result.Status is ProbeOperationStatus.Queued or ProbeOperationStatus.Running)
                operation.Result = operation.Result with { Status = status, Value = value };
    }

    /// <summary>A new session: every pending operation ends as stale.</summary>
    private void NewSession()
    {
        // Cancels every pending operation and forgets all of them, so their tokens now poll as
        // `Stale`.
        foreach (var operation in _operations.Values) operation.Cancellation.Cancel();
        _operations.Clear();
        Session = Guid.NewGuid().ToString("N");
        // Stamped with the same clock that `CreatedAtMs` uses, which is what makes the comparison
        // in `Submit` valid.
        _sessionStartedAt = Environment.TickCount64;
    }
}
