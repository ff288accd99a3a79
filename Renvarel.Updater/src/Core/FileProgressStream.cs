/*
 * Wraps a readable stream so that reads pass through unchanged while a progress event fires each
 * time the inner stream's position crosses the next multiple of a step fraction of its length. The
 * wrapper is read-only: Write and SetLength throw, while Position, Seek and Flush go straight to
 * the inner stream.
 */
namespace Renvarel.Core;

public class FileProgressEventArgs : EventArgs
{
    public double Progress { get; set; }
}

/// <summary>
/// Passes reads through and reports the percent read each time another step share of the length
/// has been read (step 0.1: at 10 %, 20 %, ...).
/// </summary>
public class FileProgressStream : Stream
{
    private readonly Stream stream;
    private readonly double step;
    /// <summary>
    /// The next share of the length, a fraction from 0 to 1, whose crossing raises an event; it
    /// starts at one step and only grows.
    /// </summary>
    private double nextReport;

    public event EventHandler<FileProgressEventArgs> OnProgress;

    public FileProgressStream(Stream stream, double step)
    {
        this.stream = stream;
        this.step = step;
        nextReport = step;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        var read = stream.Read(buffer, offset, count);
        // Uses the inner Position rather than a running total, so a seek moves the share too; an
        // empty stream counts as fully read, and the inner stream must support Length.
        var share = stream.Length == 0 ? 1 : (double)stream.Position / stream.Length;
        if (share >= nextReport)
        {
            // Skips every threshold already passed, so one large read raises a single event: with
            // step 0.1 and a read jumping to 37 %, nextReport goes 0.1, 0.2, 0.3 to 0.4 and
            // Progress is 37.
            while (nextReport <= share)
                nextReport += step;
            OnProgress?.Invoke(this, new FileProgressEventArgs { Progress = Math.Round(share * 100, 1) });
        }
        return read;
    }

    public override bool CanRead => stream.CanRead;
    public override bool CanSeek => stream.CanSeek;
    public override bool CanWrite => false;
    public override long Length => stream.Length;
    public override long Position { get => stream.Position; set => stream.Position = value; }
    public override void Flush() => stream.Flush();
    public override long Seek(long offset, SeekOrigin origin) => stream.Seek(offset, origin);
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
