using System.Net;
using System.Security.Cryptography;
using System.Text;
using Ixrivex.AuthProxy.Clients;
using Ixrivex.AuthProxy.Listener;
using Ixrivex.AuthProxy.Radius;

namespace Ixrivex.AuthProxy.Tests;

/// <summary>Packets as a gateway sends them, for the tests that drive the proxy's parts directly.</summary>
internal static class Packets
{
    public static RadiusClient Client(string secret = Peers.GatewaySecret) =>
        new("gateway", IPNetwork.Parse("127.0.0.1/32"), new SharedSecret(secret));

    public static RadiusAttribute Text(byte type, string value) => new(type, Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// An Access-Request signed with Message-Authenticator; a User-Password given in plain text is
    /// hidden under the secret.
    /// </summary>
    public static RadiusPacket AccessRequest(string secret, params RadiusAttribute[] attributes)
    {
        var authenticator = RandomNumberGenerator.GetBytes(16);
        var all = new List<RadiusAttribute> { new(RadiusAttributeType.MessageAuthenticator, new byte[16]) };
        foreach (var attribute in attributes)
        {
            if (attribute.Type != RadiusAttributeType.UserPassword)
            {
                all.Add(attribute);
                continue;
            }
            var padded = new byte[(attribute.Value.Length + 15) / 16 * 16];
            attribute.Value.Span.CopyTo(padded);
            all.Add(new(attribute.Type, RadiusCrypto.Conceal(padded, Encoding.UTF8.GetBytes(secret), authenticator, hide: true)));
        }
        var datagram = RadiusCrypto.Encode(RadiusCode.AccessRequest, (byte)RandomNumberGenerator.GetInt32(256), authenticator, all);
        RadiusCrypto.SignMessageAuthenticator(datagram, Encoding.UTF8.GetBytes(secret));
        return Parse(datagram);
    }

    public static RadiusPacket Parse(byte[] datagram)
    {
        Assert.True(RadiusPacket.TryParse(datagram, out var packet, out var error), error.ToString());
        return packet;
    }

    /// <summary>A request as the listener hands it on; its replies are collected in <paramref name="replies"/>.</summary>
    public static RadiusRequest Request(RadiusPacket packet, RadiusClient client, List<RadiusPacket>? replies = null, int port = 40000) =>
        new(client, new IPEndPoint(IPAddress.Loopback, port), packet, (reply, _, _) =>
        {
            lock (replies ?? [])
                replies?.Add(Parse(reply.ToArray()));
            return ValueTask.CompletedTask;
        });

    /// <summary>The string of a salted hidden attribute (RFC 2868), revealed.</summary>
    public static string Reveal(ReadOnlyMemory<byte> saltAndString, string secret, ReadOnlySpan<byte> authenticator)
    {
        var plain = RadiusCrypto.Conceal(saltAndString.Span[2..], Encoding.UTF8.GetBytes(secret),
            [.. authenticator, .. saltAndString.Span[..2]], hide: false);
        return Encoding.UTF8.GetString(plain, 1, plain[0]);
    }
}
