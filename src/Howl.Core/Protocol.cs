/*
 * Defines the messages exchanged between the app and the service over the pipe, all framed and
 * serialized by `PipeFraming`. `ServiceHello` opens each connection, `ServiceRequest` and
 * `ServiceResponse` carry the commands, and `ReliabilityRequest` and `ReliabilityResponse` carry
 * the payload of the reliability commands. `IServiceCommands` is what the pipe server calls to
 * carry out those commands. `ReliabilityProtocol.Validate` sets the shape a reliability request
 * must have before it reaches the service.
 */
namespace Howl.Core;

/// <summary>One request of the app to the service over the pipe.</summary>
public sealed record ServiceRequest
{
    public int Protocol { get; init; }
    public string? Cmd { get; init; }
    public string? Config { get; init; }
    public bool? Flag { get; init; }
    public string? Lang { get; init; }
    public string? UpdateVersion { get; init; }
    public bool StreamUpdate { get; init; }
    public string? StartupId { get; init; }
    /// <summary>Unix time in milliseconds after which the startup attempt is void.</summary>
    public long? StartupExpires { get; init; }
    /// <summary>
    /// Only read for the reliability commands, and `ReliabilityProtocol.Validate` rejects those
    /// commands when it is null.
    /// </summary>
    public ReliabilityRequest? Reliability { get; init; }
}

/// <summary>The payload of the reliability-* commands.</summary>
public sealed record ReliabilityRequest
{
    /// <summary>
    /// Defaults to empty, and `Validate` rejects an empty session, so a request has to name one
    /// explicitly.
    /// </summary>
    public string Session { get; init; } = "";
    /// <summary>
    /// The `Preference` operation also requires a non-empty `ProfileId` to pass validation.
    /// </summary>
    public ReliabilityOperation Operation { get; init; }
    public string? ProfileId { get; init; }
    public string? Target { get; init; }
    public long PreferenceRevision { get; init; }
    public long ExpectedManualRevision { get; init; }
    /// <summary>
    /// Poll and cancel requests must carry this as a Guid in "N" form.
    /// </summary>
    public string? Token { get; init; }
    /// <summary>
    /// Submit requests must carry this as a Guid in "N" form.
    /// </summary>
    public string? RequestId { get; init; }
    /// <summary>The sender's <see cref="Environment.TickCount64"/>: one clock on one machine.</summary>
    public long CreatedAtMs { get; init; }
    public string? Group { get; init; }
    public string? Expected { get; init; }
}

/// <summary>
/// Positional parameters with defaults let callers set only the fields a command needs; the
/// init-only properties below are serialized alongside them in camelCase.
/// </summary>
public sealed record ServiceResponse(
    bool Ok,
    string State,
    int Pid,
    string? Error = null,
    bool Watchdog = false,
    PreparedUpdate? Update = null,
    SignatureFailure? Signature = null,
    string? Detail = null,
    UpdateFailureCode? UpdateFailure = null,
    UpdatePreparationProgress? Progress = null)
{
    public bool ReliabilitySupported { get; init; }
    public ReliabilityResponse? Reliability { get; init; }
    public bool StartupSupported { get; init; }
    public string? StartupId { get; init; }
    public int? CoreExitCode { get; init; }
}

/// <summary>The first frame of every connection.</summary>
public sealed record ServiceHello(int Protocol, bool Authorized, bool UpdateSupported)
{
    public bool ReliabilitySupported { get; init; }
}

public sealed record ReliabilityResponse
{
    public ReliabilityStatus Status { get; init; }
    public HealthSnapshot? Health { get; init; }
    public string? Session { get; init; }
    public RecoveryView? Recovery { get; init; }
    public string? SelectionFingerprint { get; init; }
    public bool PreferenceKnown { get; init; }
    public bool Persisted { get; init; }
    public bool TemporaryFallback { get; init; }
    public long ManualRevision { get; init; }
    public long ConfigGeneration { get; init; }
    public long NetworkGeneration { get; init; }
    public string? ProfileId { get; init; }
    public string? Token { get; init; }
    public int Delay { get; init; }
    public bool Selected { get; init; }
}

/// <summary>
/// Serialized by name through the string enum converter, so renaming a member changes what goes
/// over the pipe.
/// </summary>
public enum ReliabilityStatus { Stopped, ServiceRequired, Ready, Pending, NotCompleted, Cancelled, StaleSession }

/// <summary>
/// Also serialized by name, so members are matched by their names on both ends rather than by
/// number.
/// </summary>
public enum ReliabilityOperation { Diagnostic, FetchProbe, NoResidueVerify, Select, RawVerify, Preference }

/// <summary>What the pipe server asks of the service's commands.</summary>
public interface IServiceCommands
{
    bool ReliabilitySupported { get; }
    ServiceResponse Status();
    Task<ServiceResponse> ExecuteAsync(ServiceRequest request, CancellationToken ct);
    Task<ServiceResponse> PrepareUpdateAsync(ServiceRequest request, CancellationToken ct);
    Task<ServiceResponse> PrepareUpdateWithProgressAsync(
        ServiceRequest request, IProgress<UpdatePreparationProgress> progress, CancellationToken ct);
    void CancelStartup(ServiceRequest request);
    void InvalidateReliability();
    ServiceResponse Reliability(ServiceRequest request, string? trustedPeer);
}

public static class ServiceProtocol
{
    /// <summary>A pipe of the tests: <c>howl-test-</c> and a Guid in "N" form.</summary>
    public static bool IsIsolatedTestPipe(string name) =>
        name.StartsWith("howl-test-", StringComparison.Ordinal)
        && Guid.TryParseExact(name["howl-test-".Length..], "N", out _);
}

/// <summary>The pipe's client could not be identified.</summary>
public sealed class ServiceAccessException : Exception;

public static class ReliabilityProtocol
{
    /// <summary>
    /// A submit is accepted for at most 60 seconds after the sender stamped it.
    /// </summary>
    private const long MaxRequestAgeMs = 60_000;

    /// <summary>
    /// These three command names are the only ones that count as reliability commands.
    /// </summary>
    public static bool IsCommand(string? cmd) =>
        cmd is "reliability-submit" or "reliability-poll" or "reliability-cancel";

    /// <summary>
    /// Checks only the shape of a request. Every reliability command needs a payload and a
    /// non-empty session, poll and cancel also need a valid token, and submit needs a valid request
    /// id, a non-empty target and a fresh timestamp. For example, with `nowTicks` at 100000, a
    /// `CreatedAtMs` of 30000 is 70000 ms old and fails, and a `CreatedAtMs` of 120000 lies in the
    /// future and also fails.
    /// </summary>
    public static bool Validate(ServiceRequest request, long nowTicks)
    {
        if (!IsCommand(request.Cmd) || request.Reliability is not { } r || string.IsNullOrEmpty(r.Session))
            return false;
        if (request.Cmd != "reliability-submit")
            return IsId(r.Token);
        return IsId(r.RequestId)
            && r.CreatedAtMs <= nowTicks && nowTicks - r.CreatedAtMs <= MaxRequestAgeMs
            && !string.IsNullOrEmpty(r.Target)
            && (r.Operation != ReliabilityOperation.Preference || !string.IsNullOrEmpty(r.ProfileId));
    }

    /// <summary>
    /// "N" form means exactly 32 hex digits with no hyphens, so a hyphenated Guid is rejected.
    /// </summary>
    private static bool IsId(string? value) => value is not null && Guid.TryParseExact(value, "N", out _);
}
