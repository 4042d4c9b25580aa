using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;

namespace Howl.Core;

/// <summary>The core's Clash API on loopback.</summary>
public sealed class ClashApiClient
{
    private const string ProbeUrl = "https://www.gstatic.com/generate_204";
    private readonly HttpClient _http;

    public ClashApiClient(int port, string secret)
    {
        _http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = Timeout.InfiniteTimeSpan };
        if (secret.Length > 0)
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", secret);
    }

    private static string Proxy(string name) => "proxies/" + Uri.EscapeDataString(name);

    public async Task<(long Down, long Up)> GetTrafficTotalsAsync(CancellationToken ct)
    {
        var totals = await _http.GetFromJsonAsync<JsonObject>("connections", ct);
        return (totals?["downloadTotal"]?.GetValue<long>() ?? 0, totals?["uploadTotal"]?.GetValue<long>() ?? 0);
    }

    /// <summary>The delay in ms through <paramref name="name"/>, 0 when it does not answer.</summary>
    public async Task<int> MeasureAsync(string name, int timeoutMs, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeoutMs + 2000);
        try
        {
            using var response = await _http.GetAsync(
                $"{Proxy(name)}/delay?timeout={timeoutMs}&url={Uri.EscapeDataString(ProbeUrl)}", deadline.Token);
            if (!response.IsSuccessStatusCode) return 0;
            var body = await response.Content.ReadFromJsonAsync<JsonObject>(deadline.Token);
            return body?["delay"]?.GetValue<int>() ?? 0;
        }
        catch (Exception e) when (!ct.IsCancellationRequested && e is HttpRequestException or OperationCanceledException)
        {
            return 0;
        }
    }

    /// <summary>The member selected in <paramref name="group"/>.</summary>
    public async Task<string?> CurrentAsync(string group, CancellationToken ct) =>
        (await _http.GetFromJsonAsync<JsonObject>(Proxy(group), ct))?["now"]?.GetValue<string>();

    /// <summary>
    /// Selects <paramref name="name"/> in <paramref name="group"/> and reads it back. With
    /// <paramref name="expected"/> only while the group still has it selected; with
    /// <paramref name="verifyTimeoutMs"/> the selection must also answer a delay probe (of the node
    /// itself when <paramref name="raw"/>, else through the group).
    /// </summary>
    public async Task<bool> SelectCheckedAsync(string group, string name, CancellationToken ct,
        string? expected, int? verifyTimeoutMs, bool raw)
    {
        if (expected is not null && await CurrentAsync(group, ct) != expected) return false;
        using var response = await _http.PutAsync(Proxy(group),
            new StringContent(new JsonObject { ["name"] = name }.ToJsonString(), Encoding.UTF8, "application/json"), ct);
        if (response.StatusCode != HttpStatusCode.NoContent && !response.IsSuccessStatusCode) return false;
        if (await CurrentAsync(group, ct) != name) return false;
        return verifyTimeoutMs is not { } timeout || await MeasureAsync(raw ? name : group, timeout, ct) > 0;
    }
}

/// <summary>Moves <c>Howl</c> through the sites, each tried once until forgiven.</summary>
public sealed class NodeCarousel(ClashApiClient clash, Func<IReadOnlyList<string>> sites)
{
    private const int VerifyTimeoutMs = 5000;
    private readonly HashSet<string> _tried = [];

    /// <summary>Marks the current site as tried and selects the next untried one after it.</summary>
    public async Task<bool> SwitchAwayAsync(CancellationToken ct)
    {
        var current = await clash.CurrentAsync("Howl", ct);
        var list = sites();
        string? next;
        lock (_tried)
        {
            if (current is not null) _tried.Add(current);
            var at = current is null ? -1 : list.ToList().IndexOf(current);
            next = Enumerable.Range(1, list.Count).Select(i => list[(at + i + list.Count) % list.Count])
                .FirstOrDefault(site => !_tried.Contains(site));
        }
        return next is not null && await clash.SelectCheckedAsync("Howl", next, ct, current, VerifyTimeoutMs, false);
    }

    public void Reset()
    {
        lock (_tried) _tried.Clear();
    }

    public void Forgive(IEnumerable<string> tags)
    {
        lock (_tried) _tried.ExceptWith(tags);
    }
}
