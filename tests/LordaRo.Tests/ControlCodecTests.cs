/*
 * Checks ControlCodec in three directions: encoding requests, decoding requests, and decoding
 * responses and events from the service. Each decoding refusal names a RejectionLayer. Size covers
 * empty or oversized input, Syntax malformed or duplicate-key JSON, Shape missing, extra or
 * unknown keys, and Semantic well-formed values that break a rule. A ResponseCode is also checked
 * where one applies. Encoding is held to the same contract and throws ArgumentException for each
 * refused case below.
 */
using System.Text;
using ControlProtocol2;
using LordaRo.Control;

namespace LordaRo.Tests;

public class ControlCodecTests
{
    /// <summary>
    /// A valid request id, 32 lowercase hex characters; its uppercase form is refused below.
    /// </summary>
    private const string Id = "0123456789abcdef0123456789abcdef";

    /// <summary>
    /// Lets JSON be written with single quotes, each turned into a double quote before encoding, so
    /// no test text here can hold a real apostrophe.
    /// </summary>
    private static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text.Replace('\'', '"'));

    [Fact]
    public void EncodeRequestRoundTripsWhatTheContractAccepts()
    {
        var connect = new ConnectParams(Id, 7, "game-1", "eu", "node.1");
        // Encoding and then decoding must give back an equal request, parameters included.
        var decoded = ControlCodec.DecodeRequest(ControlCodec.EncodeRequest(new ControlRequest(Id, ControlMethod.Connect, connect)));
        Assert.True(decoded.Ok);
        Assert.Equal(new ControlRequest(Id, ControlMethod.Connect, connect), decoded.Request);

        var login = ControlCodec.DecodeRequest(ControlCodec.EncodeRequest(
            new ControlRequest(Id, ControlMethod.Login, new PasswordLoginParams("ann", new SecretString("pässword 1")))));
        // The password survives the round trip with a non-ASCII letter and a space, yet the
        // parameters' ToString does not show it.
        var password = Assert.IsType<PasswordLoginParams>(login.Request!.Params);
        Assert.Equal("pässword 1", password.Password.Reveal());
        Assert.DoesNotContain("pässword", password.ToString());
    }

    /// <summary>
    /// Request ids must be lowercase hex: neither free text nor the uppercase form of the valid id
    /// is accepted.
    /// </summary>
    [Theory]
    [InlineData("not hex")]
    [InlineData("0123456789ABCDEF0123456789ABCDEF")]
    public void EncodeRequestRefusesABadRequestId(string requestId) =>
        Assert.Throws<ArgumentException>(() => ControlCodec.EncodeRequest(new ControlRequest(requestId, ControlMethod.GetStatus, EmptyParams.Instance)));

    [Fact]
    public void EncodeRequestRefusesWhatTheContractRefuses()
    {
        // Parameters of another method, a region id outside the identifier shape, a field that the
        // event does not carry, and a locale that is not one.
        Assert.Throws<ArgumentException>(() => ControlCodec.EncodeRequest(new ControlRequest(Id, ControlMethod.GetStatus, new ListNodesParams("eu"))));
        Assert.Throws<ArgumentException>(() => ControlCodec.EncodeRequest(new ControlRequest(Id, ControlMethod.ListNodes, new ListNodesParams("eu west"))));
        Assert.Throws<ArgumentException>(() => ControlCodec.EncodeRequest(new ControlRequest(Id, ControlMethod.ReportEvent,
            new ReportEventParams(ClientEvents.UiError, new Dictionary<string, object?> { ["where"] = "kitchen" }))));
        Assert.Throws<ArgumentException>(() => ControlCodec.EncodeRequest(new ControlRequest(Id, ControlMethod.PayTicket, new PayTicketParams("EN_us"))));
        Assert.Throws<ArgumentException>(() => ControlCodec.EncodeRequest(new ControlRequest(Id, ControlMethod.StartEmailVerification,
            new StartEmailVerificationParams("register", "no-at-sign", "ann", new SecretString("password1"), new SecretString(new string('c', 24)), ""))));
    }

    [Fact]
    public void DecodeRequestNamesTheCodeAndTheLayer()
    {
        // Empty input fails at Size, and an unterminated object fails at Syntax.
        Assert.Equal(RejectionLayer.Size, ControlCodec.DecodeRequest(Array.Empty<byte>()).Layer);
        Assert.Equal(RejectionLayer.Syntax, ControlCodec.DecodeRequest(Utf8("{'version':2,")).Layer);

        // Version 3 parses but is refused as unsupported.
        var version = ControlCodec.DecodeRequest(Utf8($"{{'version':3,'request_id':'{Id}','method':'GetStatus','params':{{}}}}"));
        Assert.Equal(ResponseCode.UnsupportedVersion, version.Code);

        var method = ControlCodec.DecodeRequest(Utf8($"{{'version':2,'request_id':'{Id}','method':'Reboot','params':{{}}}}"));
        // An unknown method still echoes the request id, so the refusal can be matched to its
        // request.
        Assert.Equal((ResponseCode.UnsupportedMethod, Id), (method.Code, method.EchoId));

        // An unsafe username breaks a value rule only (Semantic); a missing key breaks the shape.
        var rule = ControlCodec.DecodeRequest(Utf8($"{{'version':2,'request_id':'{Id}','method':'Login','params':{{'mode':'password','username':'a\\u0007b','password':'x'}}}}"));
        Assert.Equal((false, ResponseCode.InvalidRequest, RejectionLayer.Semantic), (rule.Ok, rule.Code, rule.Layer));
        var shape = ControlCodec.DecodeRequest(Utf8($"{{'version':2,'request_id':'{Id}','method':'Login','params':{{'mode':'password','username':'ann'}}}}"));
        Assert.Equal(RejectionLayer.Shape, shape.Layer);
    }

    /// <summary>
    /// A minimal valid snapshot reused by the response and event tests; it is internal, so other
    /// test classes can embed it too.
    /// </summary>
    internal const string Snapshot = "{'instance_id':'" + Id + "','generation':1,'sequence':2,'state':'idle'," +
        "'since':'2026-01-02T03:04:05.000Z','owner':'self','logged_in':true,'attempt':0,'target':null," +
        "'last_error':null,'conditions':null,'internet':'unknown','telemetry':null}";

    [Fact]
    public void DecodeResponseReadsAStatusAndReportsTheLayerOfABadReply()
    {
        // A response is decoded against the method it answers; a GetStatus result holds the
        // snapshot.
        var ok = ControlCodec.DecodeResponse(ControlMethod.GetStatus, Utf8($"{{'version':2,'request_id':'{Id}','ok':true,'result':{{'status':{Snapshot}}}}}"));
        var status = Assert.IsType<StatusSnapshot>(ok.Result);
        Assert.Equal((ControlState.Idle, LineageOwner.Self, 2UL), (status.State, status.Owner, status.Sequence));

        // An error reply may carry a null request id, and its error string maps to a ResponseCode.
        var error = ControlCodec.DecodeResponse(ControlMethod.Login, Utf8("{'version':2,'request_id':null,'ok':false,'error':'invalid_credentials'}"));
        Assert.Equal((null, ResponseCode.InvalidCredentials), (error.RequestId, error.Error));

        // 65,537 bytes is over the response size limit, and a repeated version key fails at Syntax
        // rather than Shape.
        Assert.Equal(RejectionLayer.Size, Assert.Throws<InvalidResponseException>(() => ControlCodec.DecodeResponse(ControlMethod.GetStatus, new byte[65_537])).Layer);
        Assert.Equal(RejectionLayer.Syntax, Assert.Throws<InvalidResponseException>(() => ControlCodec.DecodeResponse(ControlMethod.GetStatus, Utf8("{'version':2,'version':2}"))).Layer);
        // A region list with an extra key is a shape error; with a repeated id it breaks a value rule.
        Assert.Equal(RejectionLayer.Shape, Assert.Throws<InvalidResponseException>(() => ControlCodec.DecodeResponse(ControlMethod.ListRegions,
            Utf8($"{{'version':2,'request_id':'{Id}','ok':true,'result':{{'regions':[],'truncated':false,'more':1}}}}"))).Layer);
        Assert.Equal(RejectionLayer.Semantic, Assert.Throws<InvalidResponseException>(() => ControlCodec.DecodeResponse(ControlMethod.ListRegions,
            Utf8($"{{'version':2,'request_id':'{Id}','ok':true,'result':{{'regions':[{{'id':'eu','name':'EU'}},{{'id':'eu','name':'EU'}}],'truncated':false}}}}"))).Layer);
    }

    [Fact]
    public void DecodeEventReadsBothEventsAndReportsTheLayerOfABadOne()
    {
        // The resync flag of a status event is carried through to StatusEvent.
        var status = Assert.IsType<StatusEvent>(ControlCodec.DecodeEvent(Utf8($"{{'version':2,'event':'status','resync':true,'status':{Snapshot}}}")));
        Assert.True(status.Resync);
        // A heartbeat decodes to its generation and sequence only.
        Assert.Equal(new HeartbeatEvent(3, 4), ControlCodec.DecodeEvent(Utf8("{'version':2,'event':'heartbeat','generation':3,'sequence':4}")));

        // An unknown event name is a Shape error.
        Assert.Equal(RejectionLayer.Shape, Assert.Throws<InvalidResponseException>(() => ControlCodec.DecodeEvent(Utf8("{'version':2,'event':'ping'}"))).Layer);
        // A well-shaped timestamp that is no date breaks a value rule.
        var month13 = Snapshot.Replace("2026-01-02", "2026-13-02");
        Assert.Equal(RejectionLayer.Semantic, Assert.Throws<InvalidResponseException>(() => ControlCodec.DecodeEvent(Utf8($"{{'version':2,'event':'status','resync':false,'status':{month13}}}"))).Layer);
    }
}
