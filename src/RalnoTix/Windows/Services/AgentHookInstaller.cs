/*
 * Adds and removes the hook command in each agent CLI's own config file (the paths ConfigSummary
 * names, under the user's home). JSON configs get a "hooks" entry per event that runs the hook
 * binary's emit command, the OpenCode plugin is a small script file of its own, and TOML configs
 * get a marked block. A config whose folder is missing counts as not detected.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using RalnoTix.Windows.Models;

namespace RalnoTix.Windows.Services;

/// <summary>
/// The home argument replaces the user profile folder as the root under which every config path is
/// resolved. hookBinaryPath is quoted into each hook command, so a config counts as Installed only
/// when its hook points at this same binary path.
/// </summary>
internal sealed class AgentHookInstaller(string? home, string hookBinaryPath)
{
    /// <summary>
    /// This text is written into the JS plugin and the TOML block. A config that contains it but
    /// not the exact current command reads as NeedsUpdate, and Uninstall removes every JSON hook
    /// entry whose text contains it.
    /// </summary>
    private const string Marker = "tally-hook";
    /// <summary>
    /// JSON configs get one hook entry per event, with the lower-cased name passed as --event, so
    /// "Stop" gives "--event stop".
    /// </summary>
    private static readonly string[] Events = ["Stop", "Notification"];
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    private readonly string _home = home ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    internal static string DefaultHookBinaryPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalnoTix", "bin", "tally-hook.exe");

    internal static string SampleEmitCommand(string hookBinaryPath) =>
        $"\"{hookBinaryPath}\" emit --agent custom --event needs_attention --title \"需要确认\"";

    private string Command(AgentKind kind) => $"\"{hookBinaryPath}\" emit --agent {kind.CliIdentifier()}";

    /// <summary>
    /// Only the first path is used when the summary joins several with " &amp; ". Leading "~" and
    /// "/" are stripped, so "~/dir/file.json" becomes &lt;home&gt;\dir\file.json.
    /// </summary>
    private string ConfigPath(AgentKind kind) =>
        Path.Combine(_home, kind.ConfigSummary().Split(" & ")[0].TrimStart('~', '/').Replace('/', Path.DirectorySeparatorChar));

    internal AgentInstallStatus DetectStatus(AgentKind kind)
    {
        var path = ConfigPath(kind);
        // A missing parent folder means the agent is treated as absent. An existing folder with no
        // file reads as empty text and yields Available.
        if (!Directory.Exists(Path.GetDirectoryName(path))) return AgentInstallStatus.NotDetected;
        var text = File.Exists(path) ? File.ReadAllText(path) : "";
        // JSON files store the command with its quotes escaped, so both the JSON-encoded form and
        // the raw form are searched.
        return text.Contains(JsonEncodedText.Encode(Command(kind)).ToString()) || text.Contains(Command(kind)) ? AgentInstallStatus.Installed
            : text.Contains(Marker) ? AgentInstallStatus.NeedsUpdate : AgentInstallStatus.Available;
    }

    internal void Install(AgentKind kind)
    {
        // Removing first keeps repeated installs from stacking duplicate entries or TOML blocks.
        Uninstall(kind);
        var path = ConfigPath(kind);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The JS plugin overwrites the whole file. Backticks are stripped because the command sits
        // inside a JS template literal, and the event type is appended when the hook runs. TOML
        // gets an appended block for Stop only, with the command quoted by JSON serialization.
        if (path.EndsWith(".js"))
            File.WriteAllText(path, $"// {Marker}\nexport const TallyHook = async ({{ $ }}) => ({{ event: async ({{ event }}) => {{ await $`{Command(kind).Replace("`", "")} --event ${{event.type}}`; }} }});\n");
        else if (path.EndsWith(".toml"))
            File.AppendAllText(path, $"\n# {Marker} begin\n[[hooks]]\nevent = \"Stop\"\ncommand = {JsonSerializer.Serialize(Command(kind))}\n# {Marker} end\n");
        else
        {
            var root = ReadJson(path);
            // An existing "hooks" object is reused, so other keys and events stay as they are. A
            // missing or non-object value is replaced.
            var hooks = root["hooks"] as JsonObject ?? new JsonObject();
            root["hooks"] = hooks;
            foreach (var name in Events)
            {
                var list = hooks[name] as JsonArray ?? new JsonArray();
                hooks[name] = list;
                list.Add(new JsonObject { ["hooks"] = new JsonArray(new JsonObject { ["type"] = "command", ["command"] = Command(kind) + " --event " + name.ToLowerInvariant() }) });
            }
            File.WriteAllText(path, root.ToJsonString(Indented));
        }
    }

    internal void Uninstall(AgentKind kind)
    {
        var path = ConfigPath(kind);
        // With no file there is nothing to remove. The JS plugin file holds only the hook, so it
        // is deleted outright.
        if (!File.Exists(path)) return;
        if (path.EndsWith(".js")) { File.Delete(path); return; }
        if (path.EndsWith(".toml"))
        {
            var text = File.ReadAllText(path);
            // The block is found by its begin and end marker lines and removed together with the
            // newline that precedes the begin marker. If either marker is missing, or they are out
            // of order, the file is left unchanged.
            var start = text.IndexOf($"\n# {Marker} begin", StringComparison.Ordinal);
            var end = text.IndexOf($"# {Marker} end\n", StringComparison.Ordinal);
            if (start >= 0 && end > start) File.WriteAllText(path, text.Remove(start, end + $"# {Marker} end\n".Length - start));
            return;
        }
        var root = ReadJson(path);
        if (root["hooks"] is not JsonObject hooks) return;
        // Entries are copied to arrays before removal so the lists can change during the loop.
        // Event arrays left empty stay in the document.
        foreach (var (_, value) in hooks.ToArray())
            if (value is JsonArray list)
                foreach (var entry in list.Where(e => e?.ToJsonString().Contains(Marker) == true).ToArray()) list.Remove(entry);
        File.WriteAllText(path, root.ToJsonString(Indented));
    }

    /// <summary>
    /// A missing file, or a root that is not a JSON object, gives an empty object, which Install
    /// then fills and writes.
    /// </summary>
    private static JsonObject ReadJson(string path) =>
        File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject root ? root : new JsonObject();
}
