using System.IO;
using System.Text.Json;

namespace KuaishouUploader.Services;

/// <summary>
/// Named source product lists per platform. The list with id "default" is the platform's
/// original product file (UserDataContext.ProductListFile / DouyinProductListFile), so data saved
/// before lists existed stays the default list. Other lists are files in a "source_lists" folder
/// under the user's root, and the index of lists (names, counts, the active id) is a JSON file in
/// that folder. Every call reads the index from disk, so it follows the signed-in user and
/// survives a restart without any cache to invalidate.
/// </summary>
public class SourceLibraryService
{
    public const string DefaultId = "default";
    private const string DefaultName = "默认列表";

    private static readonly object _lock = new();

    private sealed class PlatformIndex
    {
        public string ActiveId { get; set; } = DefaultId;
        public List<SourceListInfo> Lists { get; set; } = new();
    }

    private sealed class LibraryIndex
    {
        public PlatformIndex Kuaishou { get; set; } = new();
        public PlatformIndex Douyin { get; set; } = new();
    }

    private static string ListsDir => Path.Combine(UserDataService.Current.RootDir, "source_lists");
    private static string IndexFile => Path.Combine(ListsDir, "index.json");

    public static string FileOf(SourcePlatform platform, string id)
    {
        var ctx = UserDataService.Current;
        if (string.IsNullOrWhiteSpace(id) || id == DefaultId)
            return platform == SourcePlatform.Douyin ? ctx.DouyinProductListFile : ctx.ProductListFile;
        // Ids are made here and are plain hex; stripping path characters keeps a foreign id from
        // pointing outside the lists folder.
        var safe = string.Concat(id.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_'));
        var prefix = platform == SourcePlatform.Douyin ? "douyin" : "kuaishou";
        return Path.Combine(ListsDir, $"{prefix}_{safe}.json");
    }

    public static string ActiveId(SourcePlatform platform)
    {
        lock (_lock) return Of(Load(), platform).ActiveId;
    }

    public static List<SourceListInfo> GetLists(SourcePlatform platform)
    {
        lock (_lock) return Of(Load(), platform).Lists.Select(Copy).ToList();
    }

    public static SourceListInfo GetActive(SourcePlatform platform)
    {
        lock (_lock)
        {
            var p = Of(Load(), platform);
            return Copy(p.Lists.First(l => l.Id == p.ActiveId));
        }
    }

    public static void SetActive(SourcePlatform platform, string id)
    {
        lock (_lock)
        {
            var index = Load();
            var p = Of(index, platform);
            // An unknown id is ignored so the active list always exists in the index.
            if (p.Lists.All(l => l.Id != id)) return;
            p.ActiveId = id;
            Save(index);
        }
    }

    public static void UpdateCount(SourcePlatform platform, string id, int count)
    {
        lock (_lock)
        {
            var index = Load();
            var info = Of(index, platform).Lists.FirstOrDefault(l => l.Id == id);
            if (info == null || info.Count == count) return;
            info.Count = Math.Max(0, count);
            info.UpdatedAt = DateTime.Now;
            Save(index);
        }
    }

    /// <summary>
    /// The import folder's name (or "货源") plus the time, made unique among this platform's lists.
    /// </summary>
    public static string SuggestName(SourcePlatform platform, string? hint)
    {
        lock (_lock)
        {
            var baseName = (string.IsNullOrWhiteSpace(hint) ? "货源" : hint.Trim()) + " " + DateTime.Now.ToString("MM-dd HH:mm");
            return UniqueName(Of(Load(), platform), baseName);
        }
    }

    /// <summary>
    /// Adds an empty list without making it active: the window then switches to it through
    /// SwitchSourceListAsync, which saves the outgoing list only when the active id differs.
    /// A blank name falls back to a suggestion and a taken name gets a number, because the import
    /// path passes the user's name straight through and needs a list back.
    /// </summary>
    public static SourceListInfo Create(SourcePlatform platform, string name)
    {
        lock (_lock)
        {
            var index = Load();
            var p = Of(index, platform);
            var wanted = string.IsNullOrWhiteSpace(name) ? "货源 " + DateTime.Now.ToString("MM-dd HH:mm") : name.Trim();
            string id;
            do id = Guid.NewGuid().ToString("N")[..8];
            while (p.Lists.Any(l => l.Id == id));
            var now = DateTime.Now;
            var info = new SourceListInfo { Id = id, Name = UniqueName(p, wanted), CreatedAt = now, UpdatedAt = now };
            p.Lists.Add(info);
            Save(index);
            return Copy(info);
        }
    }

    public static bool Rename(SourcePlatform platform, string id, string name)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0) return false;
        lock (_lock)
        {
            var index = Load();
            var p = Of(index, platform);
            var info = p.Lists.FirstOrDefault(l => l.Id == id);
            if (info == null) return false;
            if (p.Lists.Any(l => l.Id != id && string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase)))
                return false;
            info.Name = name;
            info.UpdatedAt = DateTime.Now;
            Save(index);
            return true;
        }
    }

    /// <summary>
    /// Removes a list and its file with the save/recovery copies beside it. The default list and
    /// the active one are refused: the window still holds the active list's products.
    /// </summary>
    public static bool Delete(SourcePlatform platform, string id)
    {
        if (string.IsNullOrWhiteSpace(id) || id == DefaultId) return false;
        lock (_lock)
        {
            var index = Load();
            var p = Of(index, platform);
            if (p.ActiveId == id) return false;
            var info = p.Lists.FirstOrDefault(l => l.Id == id);
            if (info == null) return false;
            p.Lists.Remove(info);
            Save(index);
        }
        var file = FileOf(platform, id);
        try
        {
            // Covers .tmp, .bak_*, .bak_clear_* and .corrupt_* written by UploadSettingsService.
            foreach (var f in Directory.GetFiles(Path.GetDirectoryName(file)!, Path.GetFileName(file) + "*"))
                File.Delete(f);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return true;
    }

    private static PlatformIndex Of(LibraryIndex index, SourcePlatform platform)
        => platform == SourcePlatform.Douyin ? index.Douyin : index.Kuaishou;

    private static string UniqueName(PlatformIndex p, string baseName)
    {
        var name = baseName;
        for (var n = 2; p.Lists.Any(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase)); n++)
            name = $"{baseName}（{n}）";
        return name;
    }

    private static SourceListInfo Copy(SourceListInfo l) => new()
    {
        Id = l.Id, Name = l.Name, Count = l.Count, CreatedAt = l.CreatedAt, UpdatedAt = l.UpdatedAt
    };

    private static LibraryIndex Load()
    {
        LibraryIndex? index = null;
        try
        {
            if (File.Exists(IndexFile))
                index = JsonSerializer.Deserialize<LibraryIndex>(File.ReadAllText(IndexFile));
        }
        // A damaged index must not lock the user out of the default list; it is rebuilt below
        // and the list files themselves are left alone.
        catch (JsonException) { }
        catch (IOException) { }
        index ??= new LibraryIndex();
        index.Kuaishou ??= new PlatformIndex();
        index.Douyin ??= new PlatformIndex();
        foreach (var p in new[] { index.Kuaishou, index.Douyin })
        {
            p.Lists ??= new List<SourceListInfo>();
            p.Lists.RemoveAll(l => l == null || string.IsNullOrWhiteSpace(l.Id));
            // The default list always exists and comes first, even before the index was written.
            var def = p.Lists.FirstOrDefault(l => l.Id == DefaultId);
            if (def == null)
            {
                var now = DateTime.Now;
                def = new SourceListInfo { Id = DefaultId, Name = DefaultName, CreatedAt = now, UpdatedAt = now };
            }
            p.Lists.Remove(def);
            p.Lists.Insert(0, def);
            if (p.Lists.All(l => l.Id != p.ActiveId)) p.ActiveId = DefaultId;
        }
        return index;
    }

    private static void Save(LibraryIndex index)
    {
        UserDataService.WriteAllTextAtomically(IndexFile, JsonSerializer.Serialize(index, new JsonSerializerOptions { WriteIndented = true }));
    }
}
