/*
 * Locks down traffic through netsh. Engage adds an outbound allow rule for one program and then
 * sets every profile to block outbound traffic. Disengage restores allowoutbound and deletes the
 * rule. The lock and _engaged make repeated calls do nothing. Enabled gates only Engage, so
 * turning it off does not stop Disengage.
 */
using System.Diagnostics;

namespace HowlService;

/// <summary>
/// Holds traffic off while the core is down: Windows Firewall blocks all outbound traffic but
/// the core's own, through <c>netsh advfirewall</c>.
/// </summary>
public sealed class KillSwitch
{
    private const string RuleName = "Howl kill switch";
    private readonly object _gate = new();
    private bool _engaged;

    /// <summary>The user's setting; off by default.</summary>
    public bool Enabled { get; set; }

    public void Engage(string program)
    {
        lock (_gate)
        {
            if (!Enabled || _engaged) return;
            // The allow rule goes in before outbound traffic is blocked, so the program is not cut
            // off in between.
            Netsh("advfirewall", "firewall", "add", "rule", "name=" + RuleName, "dir=out", "action=allow",
                "program=" + program);
            Netsh("advfirewall", "set", "allprofiles", "firewallpolicy", "blockinbound,blockoutbound");
            _engaged = true;
        }
    }

    public void Disengage()
    {
        lock (_gate)
        {
            if (!_engaged) return;
            Netsh("advfirewall", "set", "allprofiles", "firewallpolicy", "blockinbound,allowoutbound");
            Netsh("advfirewall", "firewall", "delete", "rule", "name=" + RuleName);
            _engaged = false;
        }
    }

    private static void Netsh(params string[] args)
    {
        var start = new ProcessStartInfo("netsh")
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true
        };
        // ArgumentList passes each element as one argument, so the rule name with its spaces stays
        // whole.
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var netsh = Process.Start(start)!;
        // Output is read to its end before WaitForExit, so a full output pipe cannot stall netsh.
        var output = netsh.StandardOutput.ReadToEnd();
        netsh.WaitForExit();
        if (netsh.ExitCode != 0)
            throw new InvalidOperationException($"netsh {string.Join(' ', args)}: {output.Trim()}");
    }
}
