using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Ixrivex.AuthProxy.Diagnostics;

/// <summary>
/// One field of a log line. Use the <see cref="Of(string, string)"/> and <see cref="Of(string, long)"/>
/// factories rather than constructing one directly.
/// </summary>
public readonly struct LogField
{
    /// <summary>
    /// Private so that only the two factories create fields: IsNumber then always says which of
    /// Text and Number holds the value.
    /// </summary>
    private LogField(string key, string? text, long number, bool isNumber)
    {
        Key = key;
        Text = text;
        Number = number;
        IsNumber = isNumber;
    }

    public string Key { get; }

    public string? Text { get; }

    public long Number { get; }

    public bool IsNumber { get; }

    public static LogField Of(string key, string value) => new(key, value, 0, isNumber: false);

    /// <summary>
    /// Text stays null, so a number field is never written as a string.
    /// </summary>
    public static LogField Of(string key, long value) => new(key, null, value, isNumber: true);
}

/// <summary>
/// The proxy's log. One JSON object per line, on a <see cref="TextWriter"/> because that is what
/// systemd journals and what ordinary redirection captures. Safe for any number of threads: a line
/// can be longer than a pipe write, so writes are serialised to keep them whole.
/// </summary>
public sealed class Log
{
    private readonly TextWriter _output;
    private readonly SyslogWriter? _syslog;
    private readonly TimeProvider _time;
    private readonly Lock _gate = new();
    private long _syslogLost;
    private long _syslogWarnedAt;
    private bool _syslogWarned;

    private const int SyslogWarningEverySeconds = 60;

    private static readonly string[] LevelNames = ["debug", "info", "warn", "error"];

    public Log(
        TextWriter output,
        LogLevel minimum,
        SyslogWriter? syslog = null,
        TimeProvider? time = null)
    {
        ArgumentNullException.ThrowIfNull(output);
        _output = output;
        _syslog = syslog;
        _time = time ?? TimeProvider.System;
        Minimum = minimum;
    }

    public LogLevel Minimum { get; }

    /// <summary>
    /// Relies on LogLevel being ordered Debug &lt; Info &lt; Warn &lt; Error, the same order
    /// LevelNames and the syslog severities are indexed by.
    /// </summary>
    public bool IsEnabled(LogLevel level) => level >= Minimum;

    public void Debug(string eventName, params ReadOnlySpan<LogField> fields)
        => Write(LogLevel.Debug, eventName, fields);

    public void Info(string eventName, params ReadOnlySpan<LogField> fields)
        => Write(LogLevel.Info, eventName, fields);

    public void Warn(string eventName, params ReadOnlySpan<LogField> fields)
        => Write(LogLevel.Warn, eventName, fields);

    public void Error(string eventName, params ReadOnlySpan<LogField> fields)
        => Write(LogLevel.Error, eventName, fields);

    public void Write(LogLevel level, string eventName, params ReadOnlySpan<LogField> fields)
    {
        if (!IsEnabled(level))
            return;

        // Built before the gate, so the lock covers only the writes. The bytes go to the collector
        // as they are, and to the text writer as the string they decode to.
        var utc = _time.GetUtcNow().UtcDateTime;
        var buffer = Line(utc, level, eventName, fields);
        // Decoded once, so the console line and the datagram carry the same bytes.
        var text = Encoding.UTF8.GetString(buffer.WrittenSpan);
        using var occupant = _gate.EnterScope();
        _output.WriteLine(text);
        // The syslog send stays inside the gate so the lost count and the warning time in
        // SyslogLost are changed by one thread at a time. The socket is non-blocking, so holding
        // the lock here costs no wait on the collector.
        if (_syslog is not null && !_syslog.Write(level, eventName, utc, buffer.WrittenSpan))
            SyslogLost(utc);
        _output.Flush();
    }

    internal static ArrayBufferWriter<byte> Line(DateTime utc, LogLevel level, string eventName, ReadOnlySpan<LogField> fields)
    {
        var buffer = new ArrayBufferWriter<byte>(256);
        using (var json = new Utf8JsonWriter(buffer))
        {
            json.WriteStartObject();
            // Fixed to milliseconds and a literal Z with the invariant culture, so the timestamps
            // sort as text. The syslog header uses the same format.
            json.WriteString("ts", utc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture));
            // Indexed by the enum value, so a LogLevel outside 0 to 3 throws here.
            json.WriteString("level", LevelNames[(int)level]);
            json.WriteString("event", eventName);

            foreach (var field in fields)
            {
                if (field.IsNumber)
                    json.WriteNumber(field.Key, field.Number);
                else
                    json.WriteString(field.Key, field.Text);
            }

            json.WriteEndObject();
        }

        return buffer;
    }

    /// <summary>
    /// A collector that does not take a line is reported, but at most once a minute, with the
    /// number of lines it has missed so far.
    /// </summary>
    private void SyslogLost(DateTime utc)
    {
        // Never reset, so each warning reports every line lost since start, not since the last
        // warning.
        _syslogLost++;
        var now = _time.GetTimestamp();
        // The first miss always warns. After that, at most one warning every 60 seconds, measured
        // on the monotonic timestamp so a change to the clock cannot stop or flood it.
        if (_syslogWarned && _time.GetElapsedTime(_syslogWarnedAt, now).TotalSeconds < SyslogWarningEverySeconds)
            return;

        _syslogWarned = true;
        _syslogWarnedAt = now;
        var line = Line(utc, LogLevel.Warn, "syslog_send_failed", [LogField.Of("lines_lost", _syslogLost)]);
        // Written to the text output only, not back to the collector that is failing.
        _output.WriteLine(Encoding.UTF8.GetString(line.WrittenSpan));
    }
}
