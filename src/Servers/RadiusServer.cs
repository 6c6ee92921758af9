using System.Net;
using System.Net.Sockets;
using Ixrivex.AuthProxy.Clients;

namespace Ixrivex.AuthProxy.Servers;

/// <summary>An upstream RADIUS server: an address, or a host name looked up when it is asked, and its secret.</summary>
public sealed class RadiusServer
{
    public RadiusServer(string name, string host, int port, SharedSecret secret)
        : this(name, host, port, null, secret)
    {
        ArgumentException.ThrowIfNullOrEmpty(host);
    }

    public RadiusServer(string name, IPEndPoint endPoint, SharedSecret secret)
        : this(name, null, endPoint.Port, endPoint, secret)
    {
    }

    private RadiusServer(string name, string? host, int port, IPEndPoint? endPoint, SharedSecret secret)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(secret);
        Name = name;
        Host = host;
        Port = port;
        EndPoint = endPoint;
        Secret = secret;
    }

    public string Name { get; }

    /// <summary>Null when the server is given by address.</summary>
    public string? Host { get; }

    public int Port { get; }

    /// <summary>Null when the server is given by host name.</summary>
    public IPEndPoint? EndPoint { get; }

    public SharedSecret Secret { get; }

    /// <summary>The address or host name with the port, for the log.</summary>
    public string Target => EndPoint?.ToString() ?? $"{Host}:{Port}";

    /// <summary>Whether replies without Message-Authenticator are dropped.</summary>
    public bool RequireMessageAuthenticator { get; init; } = true;

    /// <summary>Whether the address can be one host: not unspecified, broadcast or multicast.</summary>
    public static bool IsHostAddress(IPAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        if (address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any) || address.Equals(IPAddress.Broadcast)
            || address.IsIPv6Multicast)
            return false;
        return address.AddressFamily != AddressFamily.InterNetwork || (address.GetAddressBytes()[0] & 0xF0) != 0xE0;
    }

    /// <summary>Whether the text is a host name: labels of letters, digits and inner hyphens, 1 to 63 each, 253 in all.</summary>
    public static bool IsHostName(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Length > 253)
            return false;
        foreach (var label in name.Split('.'))
        {
            if (label.Length is 0 or > 63 || label[0] == '-' || label[^1] == '-'
                || !label.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
                return false;
        }
        return true;
    }
}
