/*
 * On Windows only, applies the SioUdpConnReset control with one zero byte to the socket; elsewhere
 * it returns without change.
 */
using System.Net.Sockets;

namespace Ixrivex.AuthProxy.Listener;

internal static class UdpSockets
{
    private const int SioUdpConnReset = unchecked((int)0x9800000C);

    public static void IgnoreConnectionReset(Socket socket)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        socket.IOControl(SioUdpConnReset, [0], null);
    }
}
