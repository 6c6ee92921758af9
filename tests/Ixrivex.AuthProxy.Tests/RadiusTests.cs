/*
 * Unit tests of the RADIUS parts, driven directly with fixed octets and packets built by Packets,
 * with no sockets. They cover re-hiding User-Password when a request moves between secrets, and
 * checks of Response and Message-Authenticators. They also cover reply building with Proxy-State
 * copies, signing of accounting requests, parse errors, vendor sub-attribute reading, and the
 * per-gateway limits of RequestShares. Each test stands alone; the shared state is the secret and
 * the fixed byte vectors.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Ixrivex.AuthProxy.Authentication;
using Ixrivex.AuthProxy.Diagnostics;
using Ixrivex.AuthProxy.Radius;
using Ixrivex.AuthProxy.Servers;

namespace Ixrivex.AuthProxy.Tests;

public class RadiusTests
{
    /// <summary>
    /// The secret the RFC vectors below are valid under. The other tests sign and verify with it
    /// too, and use "other" as the wrong secret.
    /// </summary>
    private static readonly byte[] Xyzzy = "xyzzy5461"u8.ToArray();

    // RFC 2865, 7.1: nemo logs in with the password arctangent, and is accepted.
    private static readonly byte[] RfcRequestAuthenticator = Convert.FromHexString("0f403f9473978057bd83d5cb98f4227a");
    private static readonly byte[] RfcRequest = Convert.FromHexString(
        "010000380f403f9473978057bd83d5cb98f4227a01066e656d6f02120dbe708d93d413ce3196e43f782a0aee0406c0a80110050600000003");
    private static readonly byte[] RfcAccept = Convert.FromHexString(
        "0200002686fe220e7624ba2a1005f6bf9b55e0b20606000000010f06000000000e06c0a80103");

    [Fact]
    public void TheRfc2865ExampleHidesThePasswordAndSignsTheReply()
    {
        // The request is forwarded under "other" with identifier 7 and a zero authenticator. The
        // hidden password must then differ from the original. Forwarding it back under the
        // example's secret and authenticator must give the example's octets exactly, so the
        // password was revealed and hidden again, not copied.
        var request = Packets.Parse(RfcRequest);
        // passed on under another secret, and back under the example's: the example's octets again
        Assert.True(RadiusForwarding.TryBuildRequest(request, Xyzzy, 7, new byte[16], "other"u8, out var forwarded));
        var there = Packets.Parse(forwarded);
        Assert.NotEqual(request.Attributes[1].Value.ToArray(), there.Attributes.Single(a => a.Type == 2).Value.ToArray());
        Assert.True(RadiusForwarding.TryBuildRequest(there, "other"u8, 0, RfcRequestAuthenticator, Xyzzy, out var back));
        Assert.Equal(request.Attributes[1].Value.ToArray(), Packets.Parse(back).Attributes.Single(a => a.Type == 2).Value.ToArray());

        var accept = Packets.Parse(RfcAccept);
        // The example reply has no Message-Authenticator. VerifyReply therefore passes when one is
        // not required and reports it missing when it is, and a wrong request authenticator is
        // caught first.
        Assert.True(RadiusCrypto.VerifyResponseAuthenticator(accept, RfcRequestAuthenticator, Xyzzy));
        Assert.Equal(ReplyCheck.Ok, RadiusCrypto.VerifyReply(accept, RfcRequestAuthenticator, Xyzzy, false));
        Assert.Equal(ReplyCheck.MissingMessageAuthenticator, RadiusCrypto.VerifyReply(accept, RfcRequestAuthenticator, Xyzzy, true));
        Assert.Equal(ReplyCheck.ResponseAuthenticatorWrong, RadiusCrypto.VerifyReply(accept, new byte[16], Xyzzy, false));
    }

    [Fact]
    public void MessageAuthenticatorsAreCheckedAndRepliesCarryProxyState()
    {
        // A Status-Server with identifier 9, signed under the secret. Changing the identifier
        // octet afterwards must break its HMAC.
        var status = Packets.Parse(RadiusCrypto.BuildStatusServer(9, new byte[16], Xyzzy));
        Assert.True(RadiusCrypto.VerifyRequestMessageAuthenticator(status, Xyzzy));
        Assert.False(RadiusCrypto.VerifyRequestMessageAuthenticator(status, "other"u8));
        var tampered = status.Bytes.ToArray();
        tampered[1] = 10;
        Assert.False(RadiusCrypto.VerifyRequestMessageAuthenticator(Packets.Parse(tampered), Xyzzy));

        var request = Packets.AccessRequest("xyzzy5461", Packets.Text(RadiusAttributeType.ProxyState, "one"),
            Packets.Text(RadiusAttributeType.ProxyState, "two"));
        // BuildReply puts Message-Authenticator first, then the given attributes, then every
        // Proxy-State of the request in its order.
        var reply = Packets.Parse(RadiusCrypto.BuildReply(RadiusCode.AccessReject, request, [Packets.Text(18, "no")], Xyzzy));
        Assert.Equal(RadiusAttributeType.MessageAuthenticator, reply.Attributes[0].Type);
        Assert.Equal(["no", "one", "two"], reply.Attributes.Skip(1).Select(a => Encoding.UTF8.GetString(a.Value.Span)));
        // The Reply-Message "no" takes 4 octets, 2 for type and length and 2 for the value. So
        // MinimumReplyLength counts everything in the reply except the extra attributes.
        Assert.Equal(RadiusCrypto.MinimumReplyLength(request), reply.Bytes.Length - 4);
        Assert.Equal(ReplyCheck.Ok, RadiusCrypto.VerifyReply(reply, request.Authenticator.Span, Xyzzy, true));

        // a Message-Authenticator that is not the HMAC, under a right Response Authenticator
        var forged = reply.Bytes.ToArray();
        // Octet 22 is the first value octet of the Message-Authenticator, after the 20-octet
        // header and its own type and length. Re-signing the Response Authenticator then leaves
        // only the HMAC wrong.
        forged[22] ^= 1;
        RadiusCrypto.SignAuthenticator(forged, request.Authenticator.Span, Xyzzy);
        Assert.Equal(ReplyCheck.MessageAuthenticatorWrong, RadiusCrypto.VerifyReply(Packets.Parse(forged), request.Authenticator.Span, Xyzzy, false));

        // An accounting request rebuilt with identifier 3 carries no Message-Authenticator. Its
        // Request Authenticator alone must verify under the secret and fail under another.
        var accounting = Packets.Parse(RadiusForwarding.BuildAccountingRequest(request, 3, Xyzzy));
        Assert.True(RadiusCrypto.VerifyAccountingRequest(accounting, Xyzzy));
        Assert.DoesNotContain(accounting.Attributes, a => a.Type == RadiusAttributeType.MessageAuthenticator);
        Assert.False(RadiusCrypto.VerifyAccountingRequest(accounting, "other"u8));
    }

    /// <summary>
    /// Each row breaks a different check of the header or attribute lengths, and TryParse must name
    /// that check in its error.
    /// </summary>
    [Theory]
    [InlineData("01000014", RadiusParseError.TooShort)]
    [InlineData("0100001300000000000000000000000000000000", RadiusParseError.LengthOutOfRange)]
    [InlineData("0100100100000000000000000000000000000000", RadiusParseError.LengthOutOfRange)]
    [InlineData("010000180000000000000000000000000000000001", RadiusParseError.LengthPastDatagram)]
    [InlineData("01000016000000000000000000000000000000000101", RadiusParseError.AttributeMalformed)]
    [InlineData("01000016000000000000000000000000000000000103", RadiusParseError.AttributeMalformed)]
    public void MalformedPacketsAreRefused(string hex, RadiusParseError expected)
    {
        Assert.False(RadiusPacket.TryParse(Convert.FromHexString(hex), out _, out var error));
        Assert.Equal(expected, error);
    }

    [Fact]
    public void OctetsPastTheLengthAreIgnoredAndVendorAttributesMustFillTheirValue()
    {
        // The datagram has one octet more than its length field counts, and Bytes keeps only the
        // 24 that are counted.
        var packet = Packets.Parse(Convert.FromHexString("0100001800000000000000000000000000000000010475FFFF"));
        Assert.Equal(24, packet.Bytes.Length);
        Assert.Equal("u"u8.ToArray(), packet.Attributes.Single().Value.ToArray()[..1]);

        var subAttributes = new List<RadiusAttribute>();
        // Sub-attributes are read after the 4-octet vendor id and must fill the value exactly.
        // Both refused values end with octets that do not form a whole sub-attribute.
        Assert.True(VendorSpecific.TryReadSubAttributes(Convert.FromHexString("00000009010561626302036a"), subAttributes));
        Assert.Equal(9u, VendorSpecific.VendorId(Convert.FromHexString("00000009")));
        Assert.Equal([1, 2], subAttributes.Select(a => (int)a.Type));
        Assert.False(VendorSpecific.TryReadSubAttributes(Convert.FromHexString("000000090106616263"), subAttributes));
        Assert.False(VendorSpecific.TryReadSubAttributes(Convert.FromHexString("0000000901056162630201"), subAttributes));
    }

    [Fact]
    public void RequestSharesKeepPlacesForEachGatewayAndBoundTheShared()
    {
        // 16 places among 4 gateways: 2 own each, 8 shared, at most 6 for one
        var shares = new RequestShares(16, 4);
        // With 16 places and 4 gateways, each gateway reserves 2, so 8 are shared. One gateway can
        // hold its 2 plus up to 4 shared, 6 in all.
        Assert.Equal((8, 6), (shares.Shared, shares.PerClient));
        var (a, b, c, d) = (Packets.Client(), Packets.Client(), Packets.Client(), Packets.Client());
        // Gateways a and b use all their own places and all 8 shared places, 4 each. A seventh
        // request from a hits its own limit, ClientFull.
        for (var i = 0; i < 6; i++)
            Assert.Equal((ShareEntry.Entered, ShareEntry.Entered), (shares.TryEnter(a), shares.TryEnter(b)));
        Assert.Equal(ShareEntry.ClientFull, shares.TryEnter(a));
        // Gateway c still gets its 2 reserved places but no shared one. After a leaves, the freed
        // shared place goes to c.
        Assert.Equal((ShareEntry.Entered, ShareEntry.Entered), (shares.TryEnter(c), shares.TryEnter(c)));
        Assert.Equal(ShareEntry.SharedFull, shares.TryEnter(c));
        shares.Exit(a);
        Assert.Equal(ShareEntry.Entered, shares.TryEnter(c));
        // Gateway d takes its own 2. With every reserved and shared place taken, the next request
        // is AllFull.
        Assert.Equal((ShareEntry.Entered, ShareEntry.Entered), (shares.TryEnter(d), shares.TryEnter(d)));
        Assert.Equal(ShareEntry.AllFull, shares.TryEnter(d));

        // one place among four gateways: the first takes it
        var one = new RequestShares(1, 4);
        // With 1 place among 4 gateways, nothing can be reserved, so the first request takes it
        // and the second finds all full.
        Assert.Equal((ShareEntry.Entered, ShareEntry.AllFull), (one.TryEnter(a), one.TryEnter(b)));
    }
}
