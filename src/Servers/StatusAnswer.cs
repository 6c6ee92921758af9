namespace Ixrivex.AuthProxy.Servers;

/// <summary>What a status inquiry to one server came to.</summary>
public enum StatusAnswer
{
    /// <summary>Valid, with a Message-Authenticator.</summary>
    Answered,

    /// <summary>Valid, but with no Message-Authenticator.</summary>
    AnsweredWithoutMessageAuthenticator,

    /// <summary>Not signed with this server's secret.</summary>
    NotVerified,

    /// <summary>The server refused the inquiry.</summary>
    Refused,

    /// <summary>Nothing came back at all.</summary>
    NoAnswer,

    /// <summary>The server's name did not resolve.</summary>
    NameNotResolved,

    /// <summary>Never sent at all.</summary>
    NotSent,
}
