using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Setup.RootJobs;

/// <summary>
/// What the root jobs keep between rounds, in files of the app's setup folder: the access marks (which key is in
/// place on which machine) and the browser job's memory of each server. A file that cannot be read reads as nothing kept, so the jobs run again.
/// </summary>
public sealed class RootRecords(string folder)
{
    public const string MarksFile = "access-marks.json";
    public const string BrowserFile = "browser-memory.json";

    /// <summary>The biggest record file this reads.</summary>
    public const int LargestFile = 1 << 20;

    private readonly object gate = new();

    /// <summary>The access marks as kept; none when the file is missing or unreadable.</summary>
    public AccessMarks Marks()
    {
        lock (gate)
        {
            try
            {
                var bytes = RecordFiles.ReadStrict(Path.Combine(folder, MarksFile), LargestFile);
                if (bytes is null) return new AccessMarks();
                var read = JsonSerializer.Deserialize(bytes, RootRecordsJson.Default.DictionaryStringString);
                return new AccessMarks(read is null ? new(StringComparer.Ordinal) : new(read, StringComparer.Ordinal));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
            {
                return new AccessMarks();
            }
        }
    }

    /// <summary>Each server's browser-job memory, by hub and server; none when the file is missing or unreadable.</summary>
    public Dictionary<string, BrowserMemory> BrowserMemories()
    {
        lock (gate)
        {
            try
            {
                var bytes = RecordFiles.ReadStrict(Path.Combine(folder, BrowserFile), LargestFile);
                var read = bytes is null ? null : JsonSerializer.Deserialize(bytes, RootRecordsJson.Default.DictionaryStringBrowserMemory);
                return read is null ? new(StringComparer.Ordinal) : new(read, StringComparer.Ordinal);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
            {
                return new(StringComparer.Ordinal);
            }
        }
    }

    /// <summary>Keeps the browser-job memories whole, over what was kept before.</summary>
    public void KeepBrowserMemories(Dictionary<string, BrowserMemory> memories)
    {
        lock (gate)
            RecordFiles.Write(Path.Combine(folder, BrowserFile),
                JsonSerializer.SerializeToUtf8Bytes(memories, RootRecordsJson.Default.DictionaryStringBrowserMemory));
    }

    /// <summary>Keeps the marks whole, over what was kept before.</summary>
    public void KeepMarks(AccessMarks marks)
    {
        lock (gate)
            RecordFiles.Write(Path.Combine(folder, MarksFile),
                JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>(marks.All, StringComparer.Ordinal),
                    RootRecordsJson.Default.DictionaryStringString));
    }
}

[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(Dictionary<string, BrowserMemory>))]
internal sealed partial class RootRecordsJson : JsonSerializerContext;
