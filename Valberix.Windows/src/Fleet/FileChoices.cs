using System.Text.Json;
using System.Text.Json.Nodes;
using Valberix.Setup.FirstRun;

namespace Valberix.Windows.Fleet;

// Where the setup choices live: one small JSON object of string answers, read once and rewritten whole on each change.
internal sealed class FileChoices(string path) : ISetupChoices
{
    private readonly object gate = new();
    private Dictionary<string, string>? values;

    private string File { get; } = path;

    public string? Get(string name)
    {
        lock (gate)
        {
            return Values().GetValueOrDefault(name);
        }
    }

    public void Set(string name, string? value)
    {
        lock (gate)
        {
            var all = Values();
            // Removing a name that is absent, or setting the value it already has, returns without
            // writing the file.
            if (value is null ? !all.Remove(name) : all.TryGetValue(name, out var kept) && kept == value)
            {
                return;
            }

            if (value is not null)
            {
                all[name] = value;
            }

            var json = new JsonObject();
            foreach (var (key, current) in all)
            {
                json[key] = current;
            }

            try
            {
                // The folder may not exist yet on the first write.
                Directory.CreateDirectory(Path.GetDirectoryName(File)!);
                // The whole object goes to a sibling file and is then moved over the old one, so
                // the file never holds half-written JSON.
                var next = File + ".new";
                System.IO.File.WriteAllText(next, json.ToJsonString());
                System.IO.File.Move(next, File, overwrite: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // an answer that cannot be written is kept for this run only.
            }
        }
    }

    /// <summary>
    /// Read once, on first use and under the lock; later edits to the file by anything else are not
    /// seen.
    /// </summary>
    private Dictionary<string, string> Values() =>
        values ??= ReadValues(File);

    private static Dictionary<string, string> ReadValues(string file)
    {
        // Ordinal keys: names that differ only in case are separate answers.
        var loaded = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            if (System.IO.File.Exists(file) &&
                JsonNode.Parse(System.IO.File.ReadAllText(file)) is JsonObject json)
            {
                foreach (var (key, node) in json)
                {
                    // only string values are answers; anything else is skipped.
                    if (node is JsonValue value && value.TryGetValue(out string? answer))
                    {
                        loaded[key] = answer;
                    }
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // unreadable means empty - setup asks rather than stopping on a file it cannot trust.
        }

        return loaded;
    }
}
