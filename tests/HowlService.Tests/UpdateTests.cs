/*
 * Tests the prepare-update pipe command against a local HTTP release server that serves one
 * installer path and answers 404 to every other path. Serve starts that listener and points
 * HOWL_UPDATE_URL at it. Prepare runs one UpdatePipeSession over a fresh pipe pair, closes the
 * server end, then collects every response frame the client can read.
 */
using System.Net;
using Howl.Core;

namespace HowlService.Tests;

public class UpdateTests
{
    /// <summary>
    /// 64 * 1024 = 65536 bytes, sent as two halves of 32768, so a Downloading frame with Bytes
    /// 32768 and Total 65536 can appear between them.
    /// </summary>
    private const int Size = 64 * 1024;

    /// <summary>The release server: the installer of 2.1.0 comes in two halves, after a pause.</summary>
    private static HttpListener Serve()
    {
        var port = Harness.FreePort();
        var listener = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        listener.Start();
        Environment.SetEnvironmentVariable("HOWL_UPDATE_URL", $"http://127.0.0.1:{port}");
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                using var response = context.Response;
                if (context.Request.Url!.AbsolutePath != "/2.1.0/HowlSetup-2.1.0.exe")
                {
                    response.StatusCode = 404;
                    // The continue still leaves the loop body, so the using disposes the response
                    // and the 404 is sent.
                    continue;
                }
                await Task.Delay(500);
                // The length is set before any write so the client can report Total while the body
                // is incomplete.
                response.ContentLength64 = Size;
                await response.OutputStream.WriteAsync(new byte[Size / 2]);
                await response.OutputStream.FlushAsync();
                // This pause keeps the first half alone on the wire long enough for a partial
                // progress frame.
                await Task.Delay(500);
                await response.OutputStream.WriteAsync(new byte[Size / 2]);
            }
        });
        return listener;
    }

    /// <summary>prepare-update as PipeServer hands it on: every frame the app reads.</summary>
    private static async Task<List<ServiceResponse>> Prepare(ServiceRequest request)
    {
        await using var harness = new Harness();
        var (server, client) = await Harness.PipePair();
        await using var _ = client;
        await UpdatePipeSession.RunAsync(server, request with { Protocol = 2, Cmd = "prepare-update" },
            harness.Commands, CancellationToken.None);
        // Closing the server end gives the client end-of-stream, so ReadAsync yields null and the
        // collecting loop stops.
        await server.DisposeAsync();
        var frames = new List<ServiceResponse>();
        while (await PipeFraming.ReadAsync<ServiceResponse>(client, default) is { } frame) frames.Add(frame);
        return frames;
    }

    [Fact]
    public async Task PrepareUpdateStreamsProgressOnlyWhenAsked()
    {
        using var release = Serve();
        var frames = await Prepare(new() { UpdateVersion = "2.1.0", StreamUpdate = true });
        // Every frame but the last is progress, and the last is the result.
        var progress = frames.SkipLast(1).Select(f => f.Progress!).ToList();
        Assert.Equal(UpdateStage.Checking, progress[0].Stage);
        Assert.Contains(progress, p => p is { Stage: UpdateStage.Downloading, Bytes: Size / 2, Total: Size });
        // Authenticode cannot run here: the installer is refused and nothing stays staged.
        Assert.Equal((false, SignatureFailure.InspectionFailed, null), (frames[^1].Ok, frames[^1].Signature, frames[^1].Progress));
        Assert.False(File.Exists(Path.Combine(HowlPaths.ServiceDataDir, "updates", "HowlSetup-2.1.0.exe")));

        // Without StreamUpdate, no progress frames are sent, only the single result.
        var quiet = await Prepare(new() { UpdateVersion = "2.1.0" });
        Assert.Equal(SignatureFailure.InspectionFailed, Assert.Single(quiet).Signature);
    }

    [Fact]
    public async Task PrepareUpdateRefusesWhatIsNotAPlainRelease()
    {
        using var release = Serve();
        Assert.Equal(Loc.T("err_update_manifest"), Assert.Single(await Prepare(new() { UpdateVersion = "2.1.0", Config = "{}" })).Error);
        Assert.Equal(Loc.T("err_update_manifest"), Assert.Single(await Prepare(new())).Error);
        // A version containing a path segment is refused before any download.
        Assert.Equal(UpdateFailureCode.InvalidUpdate, Assert.Single(await Prepare(new() { UpdateVersion = "2.1/../x" })).UpdateFailure);
        // Version 2.2.0 gets a 404 from Serve, which is reported as DownloadFailed.
        Assert.Equal(UpdateFailureCode.DownloadFailed, Assert.Single(await Prepare(new() { UpdateVersion = "2.2.0" })).UpdateFailure);
    }
}
