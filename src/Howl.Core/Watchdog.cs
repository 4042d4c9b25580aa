/*
 * Runs a background loop that decides every 3 seconds whether to move away from the current
 * selection. Start and StopAsync share a lock, a cancellation source and the loop task. A tick
 * passes if the download total changed since the previous tick, if health reports Healthy, or if
 * the node responds. Otherwise the loop tries switchNode and falls back to switchServer. A failing
 * callback is logged and read as null or false.
 */
using System.Net.NetworkInformation;

namespace Howl.Core;

public enum HealthState { Unknown, Healthy, Unreachable, Stopped, ServiceRequired }

public enum HealthCause { None, NodeUnreachable, CoreNotRunning, RuntimeUnavailable }

public enum HealthScope { Unknown, None, Node }

public sealed record HealthSnapshot(
    HealthState State, HealthCause Cause, HealthScope Scope, int DelayMs, int Failures, bool Recovering);

/// <summary>
/// Watches connectivity through the core: when no traffic moved since the last tick and the
/// selection neither is healthy nor answers a second look, it switches the node, else the server.
/// </summary>
public sealed class ConnectivityWatchdog(
    Func<CancellationToken, Task> switchServer,
    Action<string> log,
    Func<CancellationToken, Task<(long Down, long Up)?>> trafficTotals,
    Func<CancellationToken, Task<bool>>? switchNode = null,
    Action? networkChanged = null,
    Func<CancellationToken, Task<string?>>? restoreChoice = null,
    Func<CancellationToken, Task<bool>>? nodeResponds = null,
    Func<CancellationToken, Task<HealthSnapshot>>? health = null)
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(3);
    private readonly object _gate = new();
    private CancellationTokenSource? _stop;
    private Task _loop = Task.CompletedTask;

    /// <summary>
    /// The initial completed task means the watchdog counts as not running before the first Start.
    /// </summary>
    public bool IsRunning => !_loop.IsCompleted;

    public void Start(bool restored)
    {
        lock (_gate)
        {
            if (IsRunning) return;
            _stop = new CancellationTokenSource();
            // The handler is added under the same lock in which StopAsync removes it, so Start and
            // StopAsync stay paired.
            NetworkChange.NetworkAddressChanged += OnNetworkChanged;
            var ct = _stop.Token;
            _loop = Task.Run(() => LoopAsync(restored, ct));
        }
    }

    /// <summary>Cancels the loop and waits for it to end.</summary>
    public async Task StopAsync()
    {
        Task loop;
        lock (_gate)
        {
            _stop?.Cancel();
            NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
            loop = _loop;
        }
        // Awaited after the lock is released. Cancellation ends the loop normally, so this await
        // does not throw for it.
        await loop;
    }

    private void OnNetworkChanged(object? sender, EventArgs e) => networkChanged?.Invoke();

    private async Task LoopAsync(bool restored, CancellationToken ct)
    {
        // Null until the first successful read, so the first tick can never count as traffic
        // moving.
        long? lastDown = null;
        try
        {
            if (restored && restoreChoice is not null)
                log("восстановлен выбор: " + (await Quietly(() => restoreChoice(ct)) ?? "нет"));
            while (true)
            {
                await Task.Delay(Interval, ct);
                var down = (await Quietly(() => trafficTotals(ct)))?.Down;
                // Needs two readings in a row: 1000 then 1500 counts as moved, and 1000 then 1000
                // does not. A failed read sets lastDown back to null, so the tick after it cannot
                // count as moved either.
                var moved = down is not null && lastDown is not null && down != lastDown;
                lastDown = down;
                if (moved) continue;
                // A failed health call yields null, which counts as not healthy.
                if (health is not null && (await Quietly(() => health(ct)))?.State == HealthState.Healthy) continue;
                if (nodeResponds is not null && await Quietly(() => nodeResponds(ct))) continue;
                log("нет связи через узел — переключаю");
                // Quietly returns false when switchNode throws, so a throwing switchNode also
                // falls back to switching the server.
                if (switchNode is null || !await Quietly(() => switchNode(ct)))
                    await Quietly(async () => { await switchServer(ct); return true; });
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }

        // Swallows exceptions only while no cancellation is requested. Once the token is
        // cancelled, the exception reaches the outer catch and ends the loop.
        async Task<T?> Quietly<T>(Func<Task<T>> step)
        {
            try { return await step(); }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                log("ошибка проверки: " + e.GetBaseException().Message);
                return default;
            }
        }
    }
}
