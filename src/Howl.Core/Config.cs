/*
 * Reads the Clash API endpoint out of a sing-box config, checks a config before the service runs
 * it, lists the sites of the selector `Howl` and finds which sites changed between two configs.
 * `ReadClashApi` is the shared parser: `PrivilegedConfigPolicy.Prepare` calls it before checking
 * that the controller host is loopback and that every named file resolves inside the service
 * folder. `NodeSites.Outbound` and `Members` are the lookups that both `NodeSites.FromConfig` and
 * `NodeDiff` build on.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Howl.Core;

public static class ConfigBuilder
{
    /// <summary>The Clash API of a sing-box config: <c>experimental.clash_api</c>.</summary>
    public static (int Port, string Secret)? ReadClashApi(JsonObject config)
    {
        var api = config["experimental"]?["clash_api"];
        var controller = api?["external_controller"]?.GetValue<string>();
        var colon = controller?.LastIndexOf(':') ?? -1;
        // Ports outside 1..65535, or text that is not a number after the colon, also give null, so
        // a null result means no usable API.
        if (colon < 0 || !int.TryParse(controller![(colon + 1)..], out var port) || port is < 1 or > 65535)
            return null;
        return (port, api!["secret"]?.GetValue<string>() ?? "");
    }
}

/// <summary>
/// The core runs as SYSTEM with a config from the user: its Clash API stays on loopback and
/// every file it names stays inside the service's folder.
/// </summary>
public static class PrivilegedConfigPolicy
{
    public static string Prepare(string config, string? directory)
    {
        // A non-null `ReadClashApi` result proves that the controller string exists and contains a
        // colon, which is what lets the next two lines use `!` and `LastIndexOf` without further
        // checks.
        if (JsonNode.Parse(config) is not JsonObject root || ConfigBuilder.ReadClashApi(root) is null)
            throw new InvalidDataException("Конфиг без Clash API не запускается");
        var controller = root["experimental"]!["clash_api"]!["external_controller"]!.GetValue<string>();
        var host = controller[..controller.LastIndexOf(':')].Trim('[', ']');
        if (host != "localhost" && !(IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip)))
            throw new InvalidDataException("Clash API должен слушать только loopback");
        // The folder is normalized once with `GetFullPath` so that every path check compares
        // against the same absolute root; a null folder throws before any path is checked.
        CheckPaths(root, Path.GetFullPath(directory ?? throw new InvalidDataException("Нет папки службы")));
        // The text is returned unchanged: `Prepare` only validates and never rewrites the config.
        return config;
    }

    /// <summary>
    /// Walks the whole JSON tree recursively, and in objects checks string values under the keys
    /// "path", "output" and "external_ui" and under every key that ends in "_path".
    /// </summary>
    private static void CheckPaths(JsonNode node, string root)
    {
        if (node is JsonArray array)
            foreach (var item in array) { if (item is not null) CheckPaths(item, root); }
        if (node is not JsonObject obj) return;
        foreach (var (key, value) in obj)
        {
            if (value is null) continue;
            if (value.GetValueKind() == JsonValueKind.String
                && (key is "path" or "output" or "external_ui" || key.EndsWith("_path", StringComparison.Ordinal)))
            {
                // Relative values resolve against the service folder, so with root C:\svc the
                // value "../x" becomes C:\x and fails the prefix test below.
                var full = Path.GetFullPath(value.GetValue<string>(), root);
                // The root is compared with a separator appended, so C:\svc2\a does not pass as
                // inside C:\svc; the comparison ignores case.
                if (!full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"Путь {key} выходит за папку службы");
            }
            // Every value is descended into, including the ones just checked, so nested outbounds
            // and arrays are covered at any depth.
            CheckPaths(value, root);
        }
    }
}

/// <summary>The sites of a config: the members of the selector <c>Howl</c> other than <c>auto</c>.</summary>
public static class NodeSites
{
    public static IReadOnlyList<string> FromConfig(string? json)
    {
        try
        {
            // A null config or malformed JSON gives an empty list, as does a config with no `Howl`
            // outbound, because `Members` then yields nothing.
            return json is null ? [] : Members(JsonNode.Parse(json), "Howl").Where(m => m != "auto").ToList();
        }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// Takes the first outbound whose "tag" is a string equal to `tag`; entries with a non-string
    /// or missing tag are skipped.
    /// </summary>
    internal static JsonObject? Outbound(JsonNode? config, string tag) =>
        (config?["outbounds"] as JsonArray)?.OfType<JsonObject>()
            .FirstOrDefault(o => o["tag"]?.GetValueKind() == JsonValueKind.String && o["tag"]!.GetValue<string>() == tag);

    /// <summary>
    /// Null entries in the member list come back as empty strings, not as nulls.
    /// </summary>
    internal static IEnumerable<string> Members(JsonNode? config, string tag) =>
        (Outbound(config, tag)?["outbounds"] as JsonArray)?.Select(m => m?.GetValue<string>() ?? "") ?? [];
}

public sealed record NodeChanges(IReadOnlyList<string> Tags);

public static class NodeDiff
{
    /// <summary>The sites of <paramref name="next"/> whose definition, or that of a member, changed or is new.</summary>
    public static NodeChanges Compare(string previous, string next)
    {
        var before = JsonNode.Parse(previous);
        var after = JsonNode.Parse(next);
        // Only sites present in `next` are listed, so a removed site never appears; a site that is
        // new in `next` differs because its entries in `before` serialize as empty strings.
        return new(NodeSites.FromConfig(next).Where(site => Definition(before, site) != Definition(after, site)).ToList());
    }

    /// <summary>
    /// A site's definition is its own outbound's JSON followed by each member's JSON, joined by
    /// newlines: site A with members x and y gives JSON(A), JSON(x), JSON(y), and a missing
    /// outbound contributes "". Because the JSON text is compared, reordering properties also
    /// counts as a change.
    /// </summary>
    private static string Definition(JsonNode? config, string site) =>
        string.Join("\n", new[] { site }.Concat(NodeSites.Members(config, site))
            .Select(tag => NodeSites.Outbound(config, tag)?.ToJsonString() ?? ""));
}
