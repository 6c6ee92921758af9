using System.Text;

namespace Ixrivex.AuthProxy.Diagnostics;

/// <summary>
/// A log file that does not outgrow its filesystem. One line per write, flushed, rotated once it
/// reaches its size; the rotated copies are what the log held before.
/// </summary>
/// <remarks>
/// The file is opened for appending and shared for reading and deleting, so it can be read, renamed
/// or removed while the proxy writes.
/// </remarks>
public sealed class LogFileWriter : TextWriter
{
    public const long DefaultMaxBytes = 10 * 1024 * 1024;

    public const int DefaultKeep = 5;

    /// <summary>Retrying a rotation a full disk just refused on every line would be its own disaster.</summary>
    private const int RetrySeconds = 60;

    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    private readonly string _path;
    private readonly long _maxBytes;
    private readonly int _keep;
    private readonly TimeProvider _time;
    private readonly Lock _gate = new();
    private FileStream? _file;
    private long _size;
    private long _lost;
    private long _lostSaid;
    private long _rotateAfter;
    private bool _rotateHeld;

    private LogFileWriter(string path, long maxBytes, int keep, TimeProvider time)
    {
        _path = path;
        _maxBytes = maxBytes;
        _keep = keep;
        _time = time;
    }

    public override Encoding Encoding => Utf8;

    public long Lost => Interlocked.Read(ref _lost);

    public static LogFileWriter Open(string path, long maxBytes = DefaultMaxBytes, int keep = DefaultKeep, TimeProvider? time = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        // A zero or negative limit would rotate on every write.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxBytes, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(keep);

        var writer = new LogFileWriter(Path.GetFullPath(path), maxBytes, keep, time ?? TimeProvider.System);
        writer.OpenFile();
        return writer;
    }

    public override void Write(char value) => Write(value.ToString());

    public override void Write(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return;

        // Encoded outside the lock, so the lock covers only the file work.
        var bytes = Utf8.GetBytes(value);
        using var occupant = _gate.EnterScope();
        try
        {
            if (_file is null)
                OpenFile(); // The disk had room again while this was away.
            else if (_size >= _maxBytes)
                Rotate();

            // Any lines lost while writing failed are reported in the file before the next line,
            // so a gap in the file is explained inside it.
            if (_lost > _lostSaid)
                SayLost();

            _file!.Write(bytes);
            _file.Flush();
            // The size is tracked here, not read back from the file. A rotation check happens only
            // before a write, so the file can end up to one line larger than the limit.
            _size += bytes.Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A full disk or a vanished directory. The daemon carries on; the next write tries
            // again, and the file is opened anew when there is room.
            _lost++;
            CloseFile();
        }
    }

    /// <summary>
    /// Always "\n", whatever the platform's newline, matching the newline SayLost writes.
    /// </summary>
    public override void WriteLine(string? value) => Write(value + "\n");

    /// <summary>
    /// Empty on purpose: every write is flushed already, and Log calls Flush after each line.
    /// </summary>
    public override void Flush()
    {
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            using var occupant = _gate.EnterScope();
            CloseFile();
        }

        base.Dispose(disposing);
    }

    private void OpenFile()
    {
        // Delete is shared so the open file can be renamed or removed underneath the writer.
        _file = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Delete, bufferSize: 1);
        // Appending to an existing file continues its count, so a restart does not reset the
        // rotation size.
        _size = _file.Length;
    }

    private void SayLost()
    {
        var lost = _lost;
        var line = Log.Line(_time.GetUtcNow().UtcDateTime, LogLevel.Warn, "log_lines_lost", [LogField.Of("lines_lost", lost)]);
        _file!.Write(line.WrittenSpan);
        _file.WriteByte((byte)'\n');
        _size += line.WrittenCount + 1;
        _lostSaid = lost;
    }

    private void CloseFile()
    {
        try
        {
            _file?.Dispose();
        }
        catch (IOException) { }

        _file = null;
    }

    private void Rotate()
    {
        var now = _time.GetTimestamp();
        // While the hold lasts, each write returns here and the live file keeps growing past the
        // limit.
        if (_rotateHeld && _time.GetElapsedTime(_rotateAfter, now) < TimeSpan.FromSeconds(RetrySeconds))
            return;

        CloseFile();
        try
        {
            if (_keep == 0)
            {
                // With keep at 0, no copies are kept: the log is simply truncated by starting a
                // new file.
                File.Delete(_path);
            }
            else
            {
                // The live file passes through <path>.0 on its way to <path>.1; a .0 left behind
                // by a rotation that did not finish is moved down first.
                var first = _path + ".0";
                if (File.Exists(first))
                    MakeFirstOlder(first);

                File.Move(_path, first);
                MakeFirstOlder(first);
            }

            _rotateHeld = false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A rotated file somebody else holds, or a directory gone read-only. The live file
            // carries on however large it has grown, and the rotation is tried again in the minute.
            _rotateHeld = true;
            _rotateAfter = now;
        }

        // Runs whether or not the rotation succeeded, so writing goes on. If this open throws,
        // Write counts the line as lost and opens the file again on a later call.
        OpenFile();
    }

    /// <summary>
    /// Move the generations <c>waiting</c> displaces down one, stopping at <c>path.<see cref="_keep"/></c>.
    /// </summary>
    /// <remarks>
    /// In descending order, so that each move lands on a name just freed, or on the oldest
    /// generation, which is overwritten.
    /// </remarks>
    private void MakeFirstOlder(string waiting)
    {
        // Finds the first free generation below keep. If every name is taken, it stops at keep,
        // and that oldest file is overwritten. Example with keep 5 and files .1 to .3 present: .3
        // moves to .4, .2 to .3, .1 to .2, then the waiting file becomes .1.
        var generation = 1;
        while (generation < _keep && File.Exists($"{_path}.{generation}"))
            generation++;

        for (var n = generation - 1; n >= 1; n--)
            File.Move($"{_path}.{n}", $"{_path}.{n + 1}", overwrite: true);

        File.Move(waiting, _path + ".1", overwrite: true);
    }
}
