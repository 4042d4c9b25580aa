using System.Buffers.Binary;
using Howl.Core;

namespace HowlService.Tests;

public class ProtocolTests
{
    [Fact]
    public async Task FramedMessagesRoundTripAndOversizedFramesAreRefused()
    {
        var stream = new MemoryStream();
        var sent = new ServiceRequest { Protocol = 2, Cmd = "start", Config = "{}", StartupExpires = 42 };
        await PipeFraming.WriteAsync(stream, sent, default);
        stream.Position = 0;
        Assert.Equal(sent, await PipeFraming.ReadAsync<ServiceRequest>(stream, default));
        // A second read at the end of the stream returns null, not an exception.
        Assert.Null(await PipeFraming.ReadAsync<ServiceRequest>(stream, default));

        var oversized = new byte[4];
        // The length prefix is a little-endian Int32. At 8 MiB + 1 = 8,388,609 it is refused
        // before any body is read, and the stream here holds only the 4 prefix bytes.
        BinaryPrimitives.WriteInt32LittleEndian(oversized, 8 * 1024 * 1024 + 1);
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            PipeFraming.ReadAsync<ServiceRequest>(new MemoryStream(oversized), default));
    }

    [Fact]
    public void StartupAttemptsRefuseCancelledExpiredAndNonCanonicalIds()
    {
        var attempts = new StartupAttempts();
        var id = Guid.NewGuid().ToString("N");
        // The arguments are id, expiry and now. An expiry of 2000 at now 1000 is allowed, and 999
        // is already past. The upper-case form of the same id is refused. After Cancel the id
        // stays refused at 1500, even though it has not expired.
        Assert.True(attempts.MayStart(id, 2000, 1000));
        Assert.False(attempts.MayStart(id, 999, 1000));
        Assert.False(attempts.MayStart(id.ToUpperInvariant(), 2000, 1000));
        attempts.Cancel(id, 2000, 1000);
        Assert.False(attempts.MayStart(id, 2000, 1500));
    }

    [Fact]
    public void ReliabilityRequestsAreValidatedBeforeTheyReachTheRuntime()
    {
        var now = Environment.TickCount64;
        var submit = new ServiceRequest
        {
            Cmd = "reliability-submit",
            Reliability = new ReliabilityRequest
            {
                Session = "s", Target = "a", RequestId = Guid.NewGuid().ToString("N"), CreatedAtMs = now
            }
        };
        // CreatedAtMs is on the Environment.TickCount64 clock. A request 61,000 ms old is refused,
        // and so is a poll whose token is malformed.
        Assert.True(ReliabilityProtocol.Validate(submit, now));
        Assert.False(ReliabilityProtocol.Validate(
            submit with { Reliability = submit.Reliability! with { CreatedAtMs = now - 61_000 } }, now));
        Assert.False(ReliabilityProtocol.Validate(
            submit with { Cmd = "reliability-poll", Reliability = submit.Reliability! with { Token = "not-a-token" } }, now));
    }

    private static string Config(string controller, string path) =>
        $$$"""{"experimental":{"clash_api":{"external_controller":"{{{controller}}}","secret":""},"cache_file":{"path":"{{{path}}}"} } }""";

    [Fact]
    public void PrivilegedConfigsStayOnLoopbackAndInsideTheServiceFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "howl-service");
        var good = Config("127.0.0.1:9090", "cache.db");
        // An acceptable config comes back unchanged. A cache path that climbs out of the folder is
        // refused, and so is a controller on 0.0.0.0.
        Assert.Equal(good, PrivilegedConfigPolicy.Prepare(good, folder));
        Assert.Throws<InvalidDataException>(() =>
            PrivilegedConfigPolicy.Prepare(Config("127.0.0.1:9090", "../outside.db"), folder));
        Assert.Throws<InvalidDataException>(() =>
            PrivilegedConfigPolicy.Prepare(Config("0.0.0.0:9090", "cache.db"), folder));
    }

    [Fact]
    public void NodeDiffNamesOnlySitesWhoseNodesChanged()
    {
        static string Config(int port) =>
            $$$"""{"outbounds":[{"type":"selector","tag":"Howl","outbounds":["auto","a","b"]},{"type":"urltest","tag":"b","outbounds":["b1"]},{"tag":"a","server_port":1},{"tag":"b1","server_port":{{{port}}}}]}""";
        // Site b is a urltest group over b1. Changing b1's port names the site b, never b1 itself,
        // and never a.
        Assert.Equal(["b"], NodeDiff.Compare(Config(2), Config(3)).Tags);
        Assert.Empty(NodeDiff.Compare(Config(2), Config(2)).Tags);
    }
}
