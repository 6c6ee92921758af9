using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;

namespace Ixrivex.AuthProxy.Diagnostics;

/// <summary>
/// Where the log goes beside the file and the console: a collector, as RFC 5424.
/// </summary>
/// <remarks>
/// A UDP send on the thread that logs, over a non-blocking socket: a collector that has stopped
/// taking packets costs lines, never a stalled thread.
/// </remarks>
public sealed class SyslogOptions
{
    public const int DefaultPort = 514;

    /// <remarks>auth (4): it is authentication messages, and a collector sorts on facility.</remarks>
    public const string DefaultFacility = "auth";

    private static readonly string[] FacilityNames =
    [
        "kern", "user", "mail", "daemon", "auth", "syslog", "lpr", "news",
        "uucp", "cron", "authpriv", "ftp", "ntp", "audit", "alert", "clock",
        "local0", "local1", "local2", "local3", "local4", "local5", "local6", "local7",
    ];

    /// <summary>The names <c>facility:</c> accepts, indexed by the number they stand for.</summary>
    public static IReadOnlyList<string> Facilities => FacilityNames;

    public required IPEndPoint Server { get; init; }

    /// <summary>
    /// 4 is auth, the same as DefaultFacility. SyslogWriter accepts only 0 to 23.
    /// </summary>
    public int Facility { get; init; } = 4;

    /// <remarks>
    /// The machine's name when left null. A name with nothing printable in it is written as
    /// RFC 5424's nil value, a dash.
    /// </remarks>
    public string? HostName { get; init; }

    public static bool TryParseFacility(string? name, out int facility)
    {
        // The name must match exactly, including case; a null name gives -1.
        facility = name is null ? -1 : Array.IndexOf(FacilityNames, name);
        return facility >= 0;
    }
}

/// <summary>
/// Sends RFC 5424 datagrams for <see cref="Log"/>. The JSON the file holds is the message, so a
/// collector that parses it gets the fields and one that does not gets a line to grep.
/// </summary>
public sealed class SyslogWriter : IDisposable
{
    /// <summary>
    /// One datagram, the bound nearly every collector reads without complaint. A line that would
    /// not fit is cut rather than split: a collector does not know the two belong together.
    /// </summary>
    public const int MaxMessageLength = 8192;

    private const string AppName = "ixrivex-authproxy";

    /// <summary>RFC 5424 severities, indexed by <see cref="LogLevel"/>: debug, info, warning, err.</summary>
    private static readonly string[] Severities = ["7", "6", "4", "3"];

    private readonly Socket _socket;
    private readonly IPEndPoint _server;
    private readonly int _facility;

    // The part of the header that does not change from one line to the next: HOSTNAME, APP-NAME
    // and PROCID, each followed by its space.
    private readonly string _afterTimestamp;

    public SyslogWriter(SyslogOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentOutOfRangeException.ThrowIfNegative(options.Facility);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(options.Facility, 23);

        _server = options.Server;
        _facility = options.Facility;
        // Built once, because the host name and process ID do not change. The host name is cut to
        // 255 printable characters, as the RFC allows.
        _afterTimestamp = string.Create(
            CultureInfo.InvariantCulture,
            $" {Token(options.HostName ?? MachineName(), 255)} {AppName} {Environment.ProcessId} ");
        _socket = new Socket(_server.AddressFamily, SocketType.Dgram, ProtocolType.Udp) { Blocking = false };
    }

    /// <summary>
    /// Sends one line. False when it could not, and <see cref="Log"/> counts the miss: nothing may
    /// block on a collector, and nothing may lose a line without saying so.
    /// </summary>
    public bool Write(LogLevel level, string eventName, DateTime utc, ReadOnlySpan<byte> line)
    {
        // Reads the one-digit severity from its string. Example: auth (4) at Warn (severity 4)
        // gives PRI 4 * 8 + 4 = 36.
        var severity = Severities[(int)level][0] - '0';
        var header = string.Create(
            CultureInfo.InvariantCulture,
            $"<{_facility * 8 + severity}>1 {utc:yyyy-MM-ddTHH:mm:ss.fffZ}{_afterTimestamp}{Token(eventName, 32)} - ");
        // Only the JSON body is cut to fit; the header is always kept whole. A cut can fall inside
        // a multi-byte UTF-8 character or leave the JSON unclosed.
        var length = Math.Min(header.Length + line.Length, MaxMessageLength);
        var datagram = new byte[length];
        Encoding.ASCII.GetBytes(header.AsSpan(), datagram);           // The header is ASCII by construction.
        line[..(length - header.Length)].CopyTo(datagram.AsSpan(header.Length));

        try
        {
            // On a non-blocking socket, a send that cannot go out straight away throws
            // SocketException, so it is reported as a miss instead of waiting.
            _socket.SendTo(datagram, SocketFlags.None, _server);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
        catch (ObjectDisposedException)
        {
            // Disposed at shutdown while a worker thread is still logging.
            return false;
        }
    }

    public void Dispose() => _socket.Dispose();

    /// <summary>
    /// The host's name, or nothing, which the header writes as the nil value: no machine name must
    /// not cost a line.
    /// </summary>
    private static string MachineName()
    {
        try
        {
            return Dns.GetHostName();
        }
        catch (SocketException)
        {
            // Empty, so Token writes the nil value "-".
            return "";
        }
    }

    private static string Token(string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value))
            return "-";

        var cleaned = new StringBuilder(Math.Min(value.Length, maxLength));
        foreach (var ch in value)
        {
            // HOSTNAME, APP-NAME and MSGID are PRINTUSASCII (RFC 5424, 6.2); this keeps those
            // characters and drops whatever else rides along.
            if (ch is > ' ' and <= '~' && cleaned.Length < maxLength)
                cleaned.Append(ch);
        }

        return cleaned.Length == 0 ? "-" : cleaned.ToString();
    }
}
