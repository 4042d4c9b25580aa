/*
 * Downloads a versioned installer into the service data folder, reporting the stages Checking,
 * Downloading, Verifying and Prepared in that order, and turns failures into codes with localized
 * messages. PrepareAsync rejects a version that is not plain and dotted, requires a
 * Content-Length, checks the bytes it wrote against that length and runs the signature inspection
 * before it reports Prepared. On any exception it deletes the staged file and rethrows.
 * UpdateFailures maps exceptions to codes, and UpdateProgressValidation lets a receiver check each
 * report against the version it expects.
 */
using System.Text.RegularExpressions;

namespace Howl.Core;

public enum UpdateStage { Checking, Downloading, Verifying, Prepared }

public sealed record UpdatePreparationProgress(string Version, UpdateStage Stage, long Bytes, long Total);

public sealed record PreparedUpdate(string Version, long Size);

/// <summary>Reports at once, on the caller's thread, so that a throw reaches the preparation.</summary>
public sealed class UpdateProgressReporter(Action<UpdatePreparationProgress> report) : IProgress<UpdatePreparationProgress>
{
    public void Report(UpdatePreparationProgress value) => report(value);
}

public static partial class UpdateProgressValidation
{
    /// <summary>
    /// A report must name the expected version and a defined stage, and its byte count must be zero
    /// or more and no larger than Total, unless Total is 0 as in the Checking report. So Bytes 500
    /// with Total 400 fails, and Bytes 500 with Total 0 passes.
    /// </summary>
    public static bool IsValid(UpdatePreparationProgress progress, string? version) =>
        progress.Version == version && Enum.IsDefined(progress.Stage) && progress.Bytes >= 0
        && (progress.Total == 0 || progress.Bytes <= progress.Total);

    /// <summary>The version when it is a plain dotted one, else <c>invalid</c>.</summary>
    public static string SafeVersion(string? version) =>
        version is not null && PlainVersion().IsMatch(version) ? version : "invalid";

    /// <summary>
    /// Accepts one to four dot-separated groups of one to nine digits: "1.2.3" matches, while
    /// "1.2.3.4.5" and "1.2-beta" do not.
    /// </summary>
    [GeneratedRegex(@"^[0-9]{1,9}(\.[0-9]{1,9}){0,3}$")]
    private static partial Regex PlainVersion();
}

public enum UpdateFailureCode { InvalidUpdate, DownloadFailed, StorageFailed, Cancelled, Failed }

public sealed class UpdatePreparationException(UpdateFailureCode code) : Exception(UpdateFailures.Message(code))
{
    public UpdateFailureCode Code { get; } = code;
}

public static class UpdateFailures
{
    /// <summary>
    /// The order of the arms matters: HttpIOException derives from IOException, so testing it
    /// before IOException keeps a broken download from being reported as a storage failure.
    /// SignatureVerificationException matches no arm and maps to Failed.
    /// </summary>
    public static UpdateFailureCode Code(Exception e) => e switch
    {
        UpdatePreparationException prepared => prepared.Code,
        OperationCanceledException => UpdateFailureCode.Cancelled,
        HttpRequestException or HttpIOException => UpdateFailureCode.DownloadFailed,
        IOException or UnauthorizedAccessException => UpdateFailureCode.StorageFailed,
        _ => UpdateFailureCode.Failed
    };

    public static string Message(UpdateFailureCode code) => Loc.T(code switch
    {
        UpdateFailureCode.InvalidUpdate => "err_update_invalid",
        UpdateFailureCode.DownloadFailed => "err_update_download",
        UpdateFailureCode.StorageFailed => "err_update_storage",
        UpdateFailureCode.Cancelled => "err_update_cancelled",
        _ => "err_update_failed"
    });
}

public enum SignatureFailure { NotSigned, Untrusted, InspectionFailed }

public sealed class SignatureVerificationException(SignatureFailure failure) : Exception(failure switch
{
    SignatureFailure.NotSigned => "Установщик обновления не подписан.",
    SignatureFailure.Untrusted => "Подпись установщика обновления не доверена.",
    _ => "Не удалось проверить подпись установщика обновления."
})
{
    public SignatureFailure FailureCode { get; } = failure;
}

/// <summary>
/// Downloads the installer of a version into the service's protected folder and verifies its
/// Authenticode signature there; a failed preparation leaves no staged file.
/// </summary>
public static class ProtectedUpdatePreparation
{
    private const string ReleaseAddress = "https://howl.app/releases";

    public static async Task<PreparedUpdate> PrepareAsync(
        string version, IProgress<UpdatePreparationProgress>? progress, CancellationToken ct)
    {
        // SafeVersion returns its input only when that input matches, so any difference means
        // rejection. This also keeps the version fit to place in the URL path and the file name.
        if (UpdateProgressValidation.SafeVersion(version) != version)
            throw new UpdatePreparationException(UpdateFailureCode.InvalidUpdate);
        progress?.Report(new(version, UpdateStage.Checking, 0, 0));
        // A non-empty HOWL_UPDATE_URL replaces the built-in release base, and a trailing slash on
        // it is trimmed below.
        var release = Environment.GetEnvironmentVariable("HOWL_UPDATE_URL") is { Length: > 0 } custom ? custom : ReleaseAddress;
        var name = $"HowlSetup-{version}.exe";
        var folder = Path.Combine(HowlPaths.ServiceDataDir, "updates");
        var staged = Path.Combine(folder, name);
        try
        {
            using var http = new HttpClient();
            // ResponseHeadersRead returns once the headers arrive, so the body streams to disk
            // rather than being buffered in memory.
            using var response = await http.GetAsync($"{release.TrimEnd('/')}/{version}/{name}",
                HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            // Without a Content-Length there is nothing to check the download's completeness
            // against, so the update is rejected as invalid.
            var total = response.Content.Headers.ContentLength
                ?? throw new UpdatePreparationException(UpdateFailureCode.InvalidUpdate);
            Directory.CreateDirectory(folder);
            long bytes = 0;
            await using (var body = await response.Content.ReadAsStreamAsync(ct))
            await using (var file = File.Create(staged))
            {
                var buffer = new byte[81920];
                for (int read; (read = await body.ReadAsync(buffer, ct)) > 0;)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), ct);
                    bytes += read;
                    progress?.Report(new(version, UpdateStage.Downloading, bytes, total));
                }
            }
            // Checked after both streams are disposed. A body shorter or longer than announced,
            // such as 1000 bytes against 1200, is rejected.
            if (bytes != total) throw new UpdatePreparationException(UpdateFailureCode.InvalidUpdate);
            progress?.Report(new(version, UpdateStage.Verifying, bytes, total));
            // A non-null result names the signature failure, and a null result lets preparation go
            // on.
            if (NativeAuthenticode.Inspect(staged) is { } failure)
                throw new SignatureVerificationException(failure);
            progress?.Report(new(version, UpdateStage.Prepared, bytes, total));
            return new PreparedUpdate(version, total);
        }
        catch
        {
            // The catch covers cancellation and throws from the progress reporter too. By this
            // point the using blocks have closed the file stream, so the partial file can be
            // deleted.
            if (File.Exists(staged)) File.Delete(staged);
            throw;
        }
    }
}
