using System;
using System.Diagnostics.CodeAnalysis;
using Ixrivex.AuthProxy.Radius;

namespace Ixrivex.AuthProxy.Servers;

/// <summary>
/// One kind of question put to the servers: how to build it and how to read its reply, with retries
/// left to the exchange.
/// </summary>
internal interface IServerQuestion<TResult> where TResult : class
{
    /// <summary>Builds this server's datagram for this identifier, without sending it -
    /// retransmission is the exchange's business, not the question's.</summary>
    /// <param name="instead">Only read when this returns <c>false</c>: the exchange's
    /// answer when nothing could be asked of this server at all.</param>
    bool TryBuild(RadiusServer server, byte identifier,
        [NotNullWhen(true)] out byte[]? datagram,
        [NotNullWhen(true)] out byte[]? authenticator,
        out TResult? instead);

    /// <summary>
    /// The authenticator given here is the one TryBuild returned, so the reply is checked against
    /// the request actually sent.
    /// </summary>
    ReplyRead Read(RadiusServer server, byte identifier, ReadOnlySpan<byte> authenticator,
        RadiusPacket reply, out TResult? result);
}

internal enum ReplyRead
{
    /// <summary>Not this exchange's reply at all: another identifier, or the other kind
    /// of packet.</summary>
    NotTheReply,

    /// <summary>Signed with a secret other than this server's, or with none.</summary>
    NotVerified,

    /// <summary>Signed, but without the Message-Authenticator this exchange's answer
    /// requires.</summary>
    NoMessageAuthenticator,

    /// <summary>
    /// Only Taken ends the exchange; the other outcomes are counted and the exchange goes on
    /// waiting.
    /// </summary>
    Taken
}

/// <summary>
/// The result of trying to take a place among the requests in work: whether the gateway's own
/// share, the shared pool, or both were full.
/// </summary>
internal enum ShareEntry
{
    Entered,
    ClientFull,
    SharedFull,
    AllFull
}
