using System.Net;
using System.Net.Sockets;
using Howl.Core;

namespace HowlService.Tests;

public class ReliabilityTests
{
    /// <summary>
    /// The peer string of the caller. Operations are tied to the peer that submitted them.
    /// </summary>
    private const string Peer = "S-1-5-21-1|100";

    private static ServiceResponse Send(Harness harness, string cmd, ReliabilityRequest request, string peer = Peer) =>
        harness.Commands.Reliability(new ServiceRequest { Protocol = 2, Cmd = cmd, Reliability = request }, peer);

    private static ReliabilityRequest Submit(Harness harness, ReliabilityOperation operation, string target) => new()
    {
        Session = harness.Commands.Status().Reliability!.Session!, Operation = operation, Target = target,
        RequestId = Guid.NewGuid().ToString("N"), CreatedAtMs = Environment.TickCount64
    };

    /// <summary>Submits, then polls until the operation is no longer pending.</summary>
    private static async Task<ReliabilityResponse> Complete(Harness harness, ReliabilityRequest request)
    {
        var submitted = Send(harness, "reliability-submit", request).Reliability!;
        Assert.Equal(ReliabilityStatus.Pending, submitted.Status);
        // Every poll carries the token that the submit returned.
        var poll = request with { Token = submitted.Token };
        ReliabilityResponse polled = submitted;
        await Harness.Eventually(() =>
            Task.FromResult((polled = Send(harness, "reliability-poll", poll).Reliability!).Status != ReliabilityStatus.Pending));
        return polled;
    }

    [Fact]
    public async Task DiagnosticProbesTimeNodesThatAnswerAndFailOthers()
    {
        await using var harness = new Harness();
        await harness.Start();
        var answered = await Complete(harness, Submit(harness, ReliabilityOperation.Diagnostic, "a"));
        Assert.Equal(ReliabilityStatus.Ready, answered.Status);
        // Node a is on the live port, so its delay is positive. Node b is on the dead port and
        // ends as NotCompleted.
        Assert.True(answered.Delay > 0);
        Assert.Equal(ReliabilityStatus.NotCompleted,
            (await Complete(harness, Submit(harness, ReliabilityOperation.Diagnostic, "b"))).Status);
    }

    [Fact]
    public async Task SelectMovesHowlOnlyFromTheExpectedChoice()
    {
        await using var harness = new Harness();
        // Both sites use the live port, so selecting b can succeed. Howl starts on a, its default.
        await harness.Start(harness.Config(b: harness.LivePort));
        // The expected choice is auto while Howl is on a, so nothing moves. A successful select
        // raises ManualRevision by exactly one.
        var stale = await Complete(harness, Submit(harness, ReliabilityOperation.Select, "b") with { Expected = "auto" });
        Assert.False(stale.Selected);
        var selected = await Complete(harness, Submit(harness, ReliabilityOperation.Select, "b") with { Expected = "a" });
        Assert.True(selected.Selected);
        Assert.Equal(stale.ManualRevision + 1, selected.ManualRevision);
        Assert.Equal("b", await harness.Clash.CurrentAsync("Howl", default));
    }

    [Fact]
    public async Task PreferenceIsSeededOnlyAgainstTheCurrentManualRevision()
    {
        await using var harness = new Harness();
        await harness.Start();
        var preference = Submit(harness, ReliabilityOperation.Preference, "b") with { ProfileId = "profile-1" };
        // A preference tied to manual revision 5 does not match the current revision and is
        // refused. The same request without that revision is accepted, persisted and linked to the
        // profile.
        Assert.False(Send(harness, "reliability-submit", preference with { ExpectedManualRevision = 5 }).Ok);
        Assert.True(Send(harness, "reliability-submit", preference).Ok);
        var status = harness.Commands.Status().Reliability!;
        Assert.Equal((true, true, "profile-1"), (status.PreferenceKnown, status.Persisted, status.ProfileId));
    }

    [Fact]
    public async Task OperationsAreCancelledOnlyByTheirOwnPeer()
    {
        // Node b's listener has a full queue, so a connect to it hangs until the probe gives up.
        using var full = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        full.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        full.Listen(0);
        using var queued = new TcpClient();
        queued.Connect((IPEndPoint)full.LocalEndPoint!);
        await using var harness = new Harness();
        await harness.Start(harness.Config(b: ((IPEndPoint)full.LocalEndPoint!).Port));
        var request = Submit(harness, ReliabilityOperation.Diagnostic, "b");
        var token = Send(harness, "reliability-submit", request).Reliability!.Token;
        // A poll from another peer gets StaleSession, not the operation's result. The owning peer
        // can still cancel while the probe hangs.
        Assert.Equal(ReliabilityStatus.StaleSession,
            Send(harness, "reliability-poll", request with { Token = token }, "S-1-5-21-2|200").Reliability!.Status);
        Assert.Equal(ReliabilityStatus.Cancelled,
            Send(harness, "reliability-cancel", request with { Token = token }).Reliability!.Status);
    }

    [Fact]
    public async Task RequestsOfAnotherSessionOrMalformedAreRefused()
    {
        await using var harness = new Harness();
        await harness.Start();
        var request = Submit(harness, ReliabilityOperation.Diagnostic, "a");
        Assert.Equal(ReliabilityStatus.StaleSession, Send(harness, "reliability-submit",
            request with { Session = Guid.NewGuid().ToString("N") }).Reliability!.Status);
        // A request id that is not in the canonical form is refused as ServiceRequired.
        Assert.Equal(ReliabilityStatus.ServiceRequired, Send(harness, "reliability-submit",
            request with { RequestId = "1" }).Reliability!.Status);
    }
}
