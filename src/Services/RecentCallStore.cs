/*
 * Persists the recent-calls list as indented JSON in the app's data directory, capped at 100
 * entries. Load and Save both sort by EndedAt newest first before capping, so the oldest calls are
 * dropped. Any failure yields an empty list on load and is silently ignored on save.
 */
using System.IO;
using System.Text.Json;
using PrireTra.Desktop.Models;

namespace PrireTra.Desktop.Services;

public static class RecentCallStore
{
    private static readonly string FilePath = Path.Combine(DataDirectory.Path, "recent-calls.json");
    private const int MaximumEntries = 100;

    public static IReadOnlyList<RecentCallEntry> Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return [];
            // Entries stored with an empty Id get a fresh Guid on each load; it stays fixed only
            // once the caller saves the list back.
            return (JsonSerializer.Deserialize<List<RecentCallEntry>>(File.ReadAllText(FilePath)) ?? [])
                .Select(entry => entry.Id == Guid.Empty ? entry with { Id = Guid.NewGuid() } : entry)
                .OrderByDescending(entry => entry.EndedAt)
                .Take(MaximumEntries)
                .ToArray();
        }
        catch { return []; }
    }

    public static void Save(IEnumerable<RecentCallEntry> entries)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var ordered = entries.OrderByDescending(entry => entry.EndedAt).Take(MaximumEntries).ToArray();
            File.WriteAllText(FilePath, JsonSerializer.Serialize(ordered, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
