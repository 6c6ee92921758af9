namespace Ixrivex.AuthProxy.Radius;

/// <summary>
/// One attribute of a packet, or one sub-attribute of a Vendor-Specific attribute: its type and
/// its value without the two header octets.
/// </summary>
public readonly record struct RadiusAttribute(byte Type, ReadOnlyMemory<byte> Value);

/// <summary>The attribute numbers the proxy reads or writes.</summary>
public static class RadiusAttributeType
{
    public const byte UserName = 1;
    public const byte UserPassword = 2;
    public const byte ChapPassword = 3;
    public const byte State = 24;
    public const byte VendorSpecific = 26;
    public const byte CallingStationId = 31;
    public const byte ProxyState = 33;
    public const byte ChapChallenge = 60;
    public const byte TunnelPassword = 69;
    public const byte EapMessage = 79;
    public const byte MessageAuthenticator = 80;
}
