/*
 * Runs one update preparation for a pipe client and streams its progress back. A linked token ties
 * the preparation, the progress loop, each write and a disconnect watcher together, so any one of
 * them can stop the rest. The loop polls the latest reported progress, forwards it when streaming
 * is requested, and logs it at each stage change or quarter of the download. After the final
 * reply, cleanup waits briefly for the preparation to wind down.
 */
using System.IO.Pipes;
using Howl.Core;

namespace HowlService;

internal static class UpdatePipeSession
{
    internal static async Task RunAsync(
        NamedPipeServerStream pipe, ServiceRequest request, IServiceCommands commands,
        CancellationToken host)
    {
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(host);
        // Whole session is capped at 11 minutes on top of host shutdown.
        operation.CancelAfter(TimeSpan.FromMinutes(11));
        // Starts at once so a client that leaves mid-preparation cancels the work.
        var disconnected = ObserveDisconnectAsync(pipe, operation);
        UpdatePreparationProgress? latest = null;
        var reporter = new UpdateProgressReporter(value =>
        {
            // A value that fails validation is never stored; the callback throws instead.
            if (!UpdateProgressValidation.IsValid(value, request.UpdateVersion))
                throw new UpdatePreparationException(UpdateFailureCode.InvalidUpdate);
            // Only the newest value is kept; the loop may skip intermediate ones.
            Volatile.Write(ref latest, value);
        });
        var preparation = PrepareAsync();
        UpdatePreparationProgress? sent = null;
        var bucket = -1;
        try
        {
            while (!preparation.IsCompleted)
            {
                // Wakes on completion or every 200 ms; a cancelled delay does not throw here, so
                // the next line does.
                await Task.WhenAny(preparation, Task.Delay(200, operation.Token));
                operation.Token.ThrowIfCancellationRequested();
                var value = Volatile.Read(ref latest);
                // Nothing new since the last pass, so there is nothing to send or log.
                if (value is null || value == sent) continue;
                if (request.StreamUpdate)
                    await WriteResponseAsync(new(true, "stopped", 0, null, true,
                        Progress: value));
                // Quarter of the download, 0 to 4: 30 of 100 bytes gives 120/100 = 1. A zero total
                // gives 0 and avoids dividing by zero.
                var current = value.Total == 0 ? 0
                    : (int)(value.Bytes * 4 / value.Total);
                if (sent?.Stage != value.Stage || current != bucket)
                    AppEventLog.Log("обновление",
                        $"version={value.Version}; phase={value.Stage}; bytes={value.Bytes}/{value.Total}");
                sent = value;
                bucket = current;
            }
            // The loop can end on completion after cancellation, so it is checked again.
            operation.Token.ThrowIfCancellationRequested();
            var reply = await preparation;
            await WriteResponseAsync(reply);
            if (reply.Update is not null && reply.Ok)
                AppEventLog.Log("обновление",
                    $"version={UpdateProgressValidation.SafeVersion(reply.Update.Version)}; bytes={reply.Update.Size}/{reply.Update.Size}; result=Prepared");
        }
        catch (OperationCanceledException)
        {
            // Cancellation and pipe failures end the session without a reply.
            operation.Cancel();
        }
        catch (IOException)
        {
            operation.Cancel();
        }
        finally
        {
            // Ends the disconnect watcher's pending read so the await below returns.
            operation.Cancel();
            await disconnected;
            // Waits at most 5 seconds; on timeout it returns with the preparation still running.
            try { await preparation.WaitAsync(TimeSpan.FromSeconds(5)); }
            catch (TimeoutException) { AppEventLog.Log("обновление", "result=cleanup_pending"); }
        }

        async Task<ServiceResponse> PrepareAsync()
        {
            try
            {
                AppEventLog.Log("обновление", $"version={UpdateProgressValidation.SafeVersion(request.UpdateVersion)}; phase=Checking");
                return request.StreamUpdate
                    ? await commands.PrepareUpdateWithProgressAsync(request, reporter, operation.Token)
                    : await commands.PrepareUpdateAsync(request, operation.Token);
            }
            catch (SignatureVerificationException failure)
            {
                AppEventLog.Log("обновление", $"version={UpdateProgressValidation.SafeVersion(request.UpdateVersion)}; signature={failure.FailureCode}");
                // A signature failure comes back as a failed reply carrying its code rather than
                // an exception.
                return new(false, "stopped", 0, failure.Message, true,
                    Update: null, Signature: failure.FailureCode);
            }
            catch (Exception failure)
            {
                // Any other failure is mapped to a code and logged with the last progress seen.
                var code = UpdateFailures.Code(failure);
                var progress = Volatile.Read(ref latest);
                AppEventLog.Log("обновление",
                    $"version={UpdateProgressValidation.SafeVersion(request.UpdateVersion)}; phase={progress?.Stage}; bytes={progress?.Bytes ?? 0}/{progress?.Total ?? 0}; result={code}");
                return new(false, "stopped", 0,
                    UpdateFailures.Message(code), true, null, null, null, code);
            }
        }

        async Task WriteResponseAsync(ServiceResponse response)
        {
            // Each write is limited to 5 seconds and also stops with the operation.
            using var write = CancellationTokenSource.CreateLinkedTokenSource(operation.Token);
            write.CancelAfter(TimeSpan.FromSeconds(5));
            await PipeFraming.WriteAsync(pipe, response, write.Token);
        }
    }

    /// <summary>Cancels the operation once the client disconnects or sends
    /// anything further on the pipe.</summary>
    private static async Task ObserveDisconnectAsync(
        NamedPipeServerStream pipe, CancellationTokenSource operation)
    {
        try
        {
            var one = new byte[1];
            if (await pipe.ReadAsync(one, operation.Token) >= 0)
                operation.Cancel();
        }
        catch (OperationCanceledException) { operation.Cancel(); }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            operation.Cancel();
        }
    }
}
