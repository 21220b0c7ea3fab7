using System.Globalization;
using System.Text;
using Valberix.Core;
using Valberix.Owner.Reads;

namespace Valberix.Windows.Fleet;

// The root rounds' log, kept in one file. It keeps only the newer half once it grows past Largest.
internal sealed class RootRoundsLog
{
    private IStoreClock clock;

    public const string FileName = "root-rounds.log";
    public const long Largest = 1024 * 1024;
    public const int LineMost = 2000;
    private readonly object gate;

    public RootRoundsLog(string folder, IStoreClock clock)
    {
        this.clock = clock;
        gate = new object();
        Path = System.IO.Path.Combine(folder, FileName);
    }

    public string Path { get; }

    // One line, stamped in UTC seconds and cut at LineMost. Control characters become spaces. The write
    // runs behind a lock, and IO failures are dropped.
    public void Write(string line)
    {
        // The stamp is always UTC with the invariant culture, so lines sort the same whatever the
        // machine's locale.
        var sb = new StringBuilder(clock.Now.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                    CultureInfo.InvariantCulture))
                .Append(' ');
        // The cut counts UTF-16 chars of the caller's text only; the stamp and the newline come on
        // top.
        var body = line.Length > LineMost ? line[..LineMost] : line;
        for (var i = 0; i < body.Length; i++)
        {
            var c = body[i];
            // A newline inside the text becomes a space too, so each entry stays on exactly one
            // line.
            sb.Append(char.IsControl(c) ? ' ' : c);
        }

        sb.Append('\n');
        lock (gate)
        {
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
                // No byte-order mark is written, so appended pieces never carry one into the
                // middle of the file.
                File.AppendAllText(Path, sb.ToString(), new UTF8Encoding(false));
                if (new FileInfo(Path).Length > Largest)
                    KeepNewerHalf();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    // Whole lines only: the cut moves to the first line ending past the middle.
    private void KeepNewerHalf()
    {
        var bytes = File.ReadAllBytes(Path);
        // The search starts at the middle byte. With 10 bytes and a '\n' at index 7, start is 8
        // and two bytes remain. If no '\n' lies past the middle, start is 0 and the log comes back
        // empty.
        var start = Array.IndexOf(bytes, (byte)'\n', bytes.Length / 2) + 1;
        var tmp = Path + ".new";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            if (start > 0) fs.Write(bytes, start, bytes.Length - start);
        }

        // The copy goes to a side file and replaces the log in one move, so the log is never left
        // half-written.
        File.Move(tmp, Path, true);
    }
}
