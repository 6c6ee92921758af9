using System;
using System.Collections.Generic;
using Ixrivex.AuthProxy.Radius;

namespace Ixrivex.AuthProxy.Accounting;

/// <summary>
/// What keeping accounts received: attributes to carry into the answer the gateway gets.
/// </summary>
public sealed class AccountingAnswer
{
    /// <summary>
    /// The list is held as given, never copied.
    /// </summary>
    public AccountingAnswer(IReadOnlyList<RadiusAttribute> attributes)
    {
        ArgumentNullException.ThrowIfNull(attributes);
        Attributes = attributes;
    }

    /// <summary>
    /// What came back, ordered as the server put it, with Proxy-State and
    /// Message-Authenticator left out. The list may be empty.
    /// </summary>
    public IReadOnlyList<RadiusAttribute> Attributes { get; }
}
