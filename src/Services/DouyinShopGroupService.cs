/*
 * Keeps named pricing groups (multiplier, addend, discount) in a JSON file under the user data
 * root, matching names after trimming and ignoring case. Each change loads the list with
 * forUpdate, edits it in memory and saves the whole list back. A private lock guards each single
 * load, read or save. Load removes duplicate names and supplies the default group when nothing is
 * stored. TryGetSaved reads the file directly, without either step. Find searches a list the
 * caller already holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace KuaishouUploader.Services;

public static class DouyinShopGroupService
{
    public const string DefaultGroupName = "默认分组";

    private static string FilePath => Path.Combine(UserDataService.Current.RootDir, "douyin_shop_groups.json");
    private static readonly object _lock = new();

    /// <param name="forUpdate">Set by the callers that save the list back: a file that is there
    /// but can't be read then throws, instead of yielding the default group that their Save would
    /// write over every stored group.</param>
    public static List<DouyinShopGroup> Load(bool forUpdate = false)
    {
        lock (_lock)
        {
            var groups = new List<DouyinShopGroup>();
            // A missing file, or an unreadable one outside an update, yields an empty list here,
            // so the caller gets just the default group.
            try
            {
                if (File.Exists(FilePath))
                {
                    var json = File.ReadAllText(FilePath);
                    var data = JsonSerializer.Deserialize<GroupFile>(json);
                    if (data?.Groups != null) groups = data.Groups;
                }
            }
            catch when (!forUpdate) { }

            // Drops blank names and keeps the first entry of each name that compares equal after
            // trimming and ignoring case, so "Shop" followed by " shop " leaves only "Shop". The
            // kept name is not trimmed.
            groups = groups
                .Where(g => !string.IsNullOrWhiteSpace(g.GroupName))
                .GroupBy(g => g.GroupName.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();

            // The default group is added only when no usable group remains, not whenever it is
            // absent.
            if (groups.Count == 0) groups.Insert(0, new DouyinShopGroup { GroupName = DefaultGroupName });
            return groups;
        }
    }

    public static void Save(List<DouyinShopGroup> groups)
    {
        lock (_lock)
        {
            var json = JsonSerializer.Serialize(
                new GroupFile { Groups = groups },
                new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            // The shared writer never leaves a half-written file; a failed write is thrown to the
            // caller, so Add, Rename, Remove and SetPrice never report a change that wasn't stored.
            UserDataService.WriteAllTextAtomically(FilePath, json);
        }
    }

    public static DouyinShopGroup? Find(List<DouyinShopGroup> groups, string name)
    {
        // A blank name maps to the default group. Find takes no lock and does not touch the file.
        var target = string.IsNullOrWhiteSpace(name) ? DefaultGroupName : name.Trim();
        return groups.FirstOrDefault(g => Same(g.GroupName, target));
    }

    /// <summary>
    /// Returns null when the file is missing or can't be read, or when no entry matches, even for
    /// the default name. Unlike Load, it skips removing duplicates.
    /// </summary>
    public static DouyinShopGroup? TryGetSaved(string name)
    {
        var target = string.IsNullOrWhiteSpace(name) ? DefaultGroupName : name.Trim();
        lock (_lock)
        {
            try
            {
                if (!File.Exists(FilePath)) return null;
                var data = JsonSerializer.Deserialize<GroupFile>(File.ReadAllText(FilePath));
                return data?.Groups?.FirstOrDefault(g => Same(g.GroupName, target));
            }
            catch { return null; }
        }
    }

    public static string FormatPrice(decimal multiply, decimal add, decimal discount = 1.0m)
        => FormatPriceInternal(multiply, add, discount);

    public static string ZheText(decimal discount) => DouyinShopGroup.ZheText(discount);

    private static string FormatPriceInternal(decimal multiply, decimal add, decimal discount)
    {
        // For multiply 1.5, add 10 and discount 1.0 this gives "x1.50 +10". The addend is shown
        // with no decimal places.
        var s = $"x{multiply:F2} +{add:F0}";
        // A discount of 1.0 or more adds nothing to the text.
        if (discount < 1.0m) s += " · " + DouyinShopGroup.ZheText(discount);
        return s;
    }

    public static bool Add(string name, decimal multiply, decimal add, decimal discount = 1.0m)
    {
        var trimmed = (name ?? "").Trim();
        if (string.IsNullOrWhiteSpace(trimmed)) return false;
        var groups = Load(forUpdate: true);
        // A name that matches an existing group, ignoring case, is refused and nothing is saved.
        if (groups.Any(g => Same(g.GroupName, trimmed))) return false;
        groups.Add(new DouyinShopGroup { GroupName = trimmed, PriceMultiply = multiply, PriceAdd = add, PriceDiscount = discount });
        Save(groups);
        return true;
    }

    public static bool Rename(string oldName, string newName)
    {
        var from = (oldName ?? "").Trim();
        var to = (newName ?? "").Trim();
        if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to)) return false;
        if (Same(from, DefaultGroupName)) return false; // 不允许改名「默认分组」
        // Returns true without loading the file, so a rename that changes only case (for example
        // "a" to "A") leaves the stored name unchanged. It returns true even if the group doesn't
        // exist.
        if (Same(from, to)) return true;
        var groups = Load(forUpdate: true);
        // The target name is checked before the source is looked up, so a clash is refused even
        // when the source is missing.
        if (groups.Any(g => Same(g.GroupName, to))) return false;
        var g = groups.FirstOrDefault(x => Same(x.GroupName, from));
        if (g == null) return false;
        g.GroupName = to;
        Save(groups);
        return true;
    }

    /// <summary>删除分组；返回 null 表示成功，否则为失败原因。</summary>
    public static string? RemoveWithReason(string name)
    {
        var trimmed = (name ?? "").Trim();
        if (string.IsNullOrWhiteSpace(trimmed)) return "分组名为空";
        var groups = Load(forUpdate: true);
        var g = groups.FirstOrDefault(x => Same(x.GroupName, trimmed));
        if (g == null) return "分组不存在";
        if (Same(trimmed, DefaultGroupName)) // 默认分组只有在唯一时不能删；有其他分组时可以删（回退到其他）
        {
            // The default group can be deleted only when at least one other group remains.
            if (!groups.Any(x => !Same(x.GroupName, DefaultGroupName)))
                return "「默认分组」是最后一个分组，不能删除";
        }
        groups.Remove(g);
        Save(groups);
        return null;
    }

    public static bool Remove(string name) => RemoveWithReason(name) == null;

    /// <summary>删分组时，商品回退到的组：优先「默认分组」，否则第一个其他分组。</summary>
    public static string ResolveFallbackGroup(string excludeName)
    {
        // Uses the plain Load, so an unreadable file yields just the default group here. If
        // excluding the name leaves nothing, the default name is returned, even when it was the
        // excluded one.
        var groups = Load().Where(g => !Same(g.GroupName, excludeName)).ToList();
        var def = groups.FirstOrDefault(g => Same(g.GroupName, DefaultGroupName))?.GroupName;
        return def ?? groups.FirstOrDefault()?.GroupName ?? DefaultGroupName;
    }

    public static void SetPrice(string name, decimal multiply, decimal add, decimal discount = 1.0m)
    {
        var trimmed = (name ?? "").Trim();
        if (string.IsNullOrWhiteSpace(trimmed)) return;
        var groups = Load(forUpdate: true);
        var g = groups.FirstOrDefault(x => Same(x.GroupName, trimmed));
        // Works as an upsert: an unknown name creates a new group with these prices rather than
        // failing.
        if (g == null)
            groups.Add(new DouyinShopGroup { GroupName = trimmed, PriceMultiply = multiply, PriceAdd = add, PriceDiscount = discount });
        else { g.PriceMultiply = multiply; g.PriceAdd = add; g.PriceDiscount = discount; }
        Save(groups);
    }

    /// <summary>
    /// Treats null as empty and trims both sides, which is why callers can pass untrimmed stored
    /// names.
    /// </summary>
    private static bool Same(string? a, string? b)
        => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Gives the file its shape, an object with a single "Groups" array.
    /// </summary>
    private sealed class GroupFile
    {
        public List<DouyinShopGroup> Groups { get; set; } = new();
    }
}
