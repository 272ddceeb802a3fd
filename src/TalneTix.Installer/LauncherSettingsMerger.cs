/*
 * Adds the product's server to the tPoseidon launcher's settings (launcher.json), selects it and
 * points the launcher at the installed client, and undoes exactly those changes later. The file is
 * plain JSON; keys it does not know are kept as they are:
 *   { "servers": [ { "name": "...", "address": "..." } ], "selectedServer": "...", "clientFolder": "..." }
 * Every change to an existing file first keeps its previous content as "<file>.<yyyyMMddHHmmss>.bak".
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TalneTix.Installer;

/// <summary>런처 설정에 한 일을 기록해, 제거 때 그만큼만 되돌린다.</summary>
public sealed class LauncherSettingsRecord
{
    public string Path { get; set; } = "";
    public bool FileExistedBefore { get; set; }
    public bool CreatedDirectory { get; set; }
    /// <summary>바꾸기 전 설정 파일의 사본.</summary>
    public string? BackupPath { get; set; }
    public bool AddedServer { get; set; }
    public bool SetSelectedServer { get; set; }
    public bool SetClientFolder { get; set; }
    public string? Note { get; set; }
}

public static class LauncherSettingsMerger
{
    private const string Servers = "servers", Selected = "selectedServer", ClientFolder = "clientFolder";

    public static LauncherSettingsRecord Merge(string settingsPath, string clientDir, DateTime now)
    {
        var record = new LauncherSettingsRecord { Path = Path.GetFullPath(settingsPath) };
        var directory = Path.GetDirectoryName(record.Path)!;
        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
            record.CreatedDirectory = true;
        }

        var settings = new JsonObject();
        if (File.Exists(record.Path))
        {
            record.FileExistedBefore = true;
            // 읽을 수 없는 설정은 런처의 것이므로 고치지 않고 그대로 둔다.
            if (Load(record.Path) is not { } existing)
            {
                record.Note = "런처 설정 파일을 읽지 못해 바꾸지 않았습니다: " + record.Path;
                return record;
            }
            settings = existing;
        }

        if (settings[Servers] is not JsonArray servers)
            settings[Servers] = servers = new JsonArray();
        if (!servers.Any(s => IsOurs(s)))
        {
            servers.Add(new JsonObject { ["name"] = Product.ServerName, ["address"] = Product.ServerAddress });
            record.AddedServer = true;
        }
        if (Text(settings[Selected]) != Product.ServerName)
        {
            settings[Selected] = Product.ServerName;
            record.SetSelectedServer = true;
        }
        if (!SamePath(Text(settings[ClientFolder]), clientDir))
        {
            settings[ClientFolder] = clientDir;
            record.SetClientFolder = true;
        }
        // A file that already says all of this, as on a repair, is left untouched.
        if (!(record.AddedServer || record.SetSelectedServer || record.SetClientFolder))
            return record;
        if (record.FileExistedBefore)
            record.BackupPath = Backup(record.Path, now);
        Save(record.Path, settings);
        return record;
    }

    /// <summary>기록에 적힌 변경만 되돌린다. 되돌리지 못한 까닭이 있으면 그 안내를, 아니면 null 을 돌려준다.</summary>
    public static string? Revert(LauncherSettingsRecord record, DateTime now)
    {
        if (!(record.AddedServer || record.SetSelectedServer || record.SetClientFolder))
            return null;
        if (!File.Exists(record.Path))
            return "런처 설정 파일이 없어 되돌릴 것이 없습니다: " + record.Path;
        if (Load(record.Path) is not { } settings)
            return "런처 설정 파일을 읽지 못해 되돌리지 않았습니다: " + record.Path;
        // Values are put back from the copy taken before the merge; a file that did not exist
        // before had none of these keys.
        var before = record.FileExistedBefore ? (record.BackupPath is { } backup && File.Exists(backup) ? Load(backup) : null) : new JsonObject();
        if (before == null)
            return "원래 런처 설정 사본을 읽지 못해 되돌리지 않았습니다: " + record.Path;

        if (record.AddedServer && settings[Servers] is JsonArray servers)
        {
            foreach (var server in servers.Where(s => IsOurs(s)).ToList())
                servers.Remove(server);
            if (servers.Count == 0 && !before.ContainsKey(Servers))
                settings.Remove(Servers);
        }
        // The selection is put back only while it still names our server, so a later choice of
        // the user stays.
        if (record.SetSelectedServer && Text(settings[Selected]) == Product.ServerName)
            Restore(settings, before, Selected);
        if (record.SetClientFolder)
            Restore(settings, before, ClientFolder);

        if (!record.FileExistedBefore && settings.Count == 0)
        {
            File.Delete(record.Path);
            var directory = Path.GetDirectoryName(record.Path)!;
            if (record.CreatedDirectory && !Directory.EnumerateFileSystemEntries(directory).Any())
                Directory.Delete(directory);
            return null;
        }
        Backup(record.Path, now);
        Save(record.Path, settings);
        return null;
    }

    /// <summary>두 경로가 같은 곳인지 전체 경로로, 대소문자 없이 비교한다. 하나라도 null 이면 false.</summary>
    public static bool SamePath(string? a, string? b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            return false;
        try
        {
            return string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    private static bool IsOurs(JsonNode? server) => server is JsonObject o && Text(o["name"]) == Product.ServerName;

    private static string? Text(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static void Restore(JsonObject settings, JsonObject before, string key)
    {
        if (before[key] is { } old)
            settings[key] = old.DeepClone();
        else
            settings.Remove(key);
    }

    private static JsonObject? Load(string path)
    {
        try { return JsonNode.Parse(File.ReadAllText(path)) as JsonObject; }
        catch (JsonException) { return null; }
    }

    private static string Backup(string path, DateTime now)
    {
        var backup = path + "." + now.ToString("yyyyMMddHHmmss") + ".bak";
        File.Copy(path, backup, true);
        return backup;
    }

    private static void Save(string path, JsonObject settings)
    {
        File.WriteAllText(path + ".tmp", settings.ToJsonString(TextHelpers.Json), TextHelpers.Utf8NoBom);
        File.Move(path + ".tmp", path, true);
    }
}
