using Lorrotia.Core.Localization;
using Lorrotia.Core.Persistence;
using Lorrotia.Core.World;
using Lorrotia.Brain.Packs;
using Lorrotia.Brain.Prompts;

namespace Lorrotia.Brain.Session;

/// <summary>Paths and helpers for the game save: locating it, loading or starting it, upgrading it
/// against its pack's content, and keeping timestamped backups of it.</summary>
public static class SaveSlot
{
    /// <summary>Default ceiling on automatic timestamped backups kept per save.</summary>
    public const int DefaultMaxBackups = 10;

    /// <summary>Explicit user data root from <c>LORROTIA_HOME</c>. Local development leaves this unset.</summary>
    public static string? HomeFromEnvironment()
    {
        // An empty variable counts as unset. A relative path is resolved against the current
        // directory.
        var home = Environment.GetEnvironmentVariable("LORROTIA_HOME");
        return string.IsNullOrEmpty(home) ? null : Path.GetFullPath(home);
    }

    public static string? FromEnvironment()
    {
        var file = Environment.GetEnvironmentVariable("LORROTIA_SAVE");
        // LORROTIA_SAVE takes precedence over LORROTIA_HOME.
        if (!string.IsNullOrEmpty(file)) return Path.GetFullPath(file);
        var home = HomeFromEnvironment();
        return home is null ? null : Path.Combine(home, "saves", "current.json");
    }

    public static string? SettingsFromEnvironment()
    {
        var file = Environment.GetEnvironmentVariable("LORROTIA_SETTINGS");
        if (!string.IsNullOrEmpty(file)) return Path.GetFullPath(file);
        var home = HomeFromEnvironment();
        return home is null ? null : Path.Combine(home, "settings.json");
    }

    public static string? FindRepoRoot(string start)
    {
        if (string.IsNullOrWhiteSpace(start)) return null;
        // Walks up from start toward the filesystem root and returns the first directory that
        // holds Lorrotia.slnx.
        for (var dir = new DirectoryInfo(Path.GetFullPath(start)); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "Lorrotia.slnx"))) return dir.FullName;
        return null;
    }

    /// <summary>Load the save at <paramref name="savePath"/> (resolving its pack from
    /// <paramref name="content"/>), upgrading it in place from its pack if that save
    /// predates the current pack content (see <see cref="Upgrade"/>); when there is
    /// no save file, start a fresh copy of <paramref name="packId"/> instead.</summary>
    public static (WorldState World, WorldPack Pack) LoadOrStart(string? savePath,
        ContentLibrary content, string? packId)
        => LoadOrStart(savePath, content, packId, out _);

    /// <summary>As <see cref="LoadOrStart(string?, Prompts.ContentLibrary, string?)"/>, plus the <see cref="SaveUpgradeReport"/> describing what changed.</summary>
    public static (WorldState World, WorldPack Pack) LoadOrStart(string? savePath,
        ContentLibrary content, string? packId, out SaveUpgradeReport upgrade)
    {
        if (savePath is not null && File.Exists(savePath))
        {
            // The backup is taken before loading, so the bytes as they were on open survive even
            // if loading or upgrading throws.
            BackupOnOpen(savePath, DefaultMaxBackups);
            var world = WorldJson.Load(savePath);
            var ids = content.PackIds();
            // Pack resolution order is the save's own PackId, then DefaultWorld if the library has
            // it, then packId, then the first library pack, then DefaultWorld. packId is consulted
            // only when the save has no id and the default is absent.
            var resolvedId = world.PackId.Length > 0 ? world.PackId
                : ids.Contains(ContentLibrary.DefaultWorld) ? ContentLibrary.DefaultWorld
                : packId ?? ids.FirstOrDefault() ?? ContentLibrary.DefaultWorld;
            var pack = content.Pack(resolvedId);
            upgrade = Upgrade(world, pack);
            // The file is rewritten only when the upgrade changed something. An untouched save
            // keeps its bytes, so the next open skips a duplicate backup.
            if (upgrade.AnyChanges) WorldJson.Save(world, savePath);
            return (world, pack);
        }
        upgrade = SaveUpgradeReport.None;
        // With no save path or no file, a fresh world is returned and nothing is written.
        var fresh = content.Pack(packId);
        return (fresh.LoadStartWorld(), fresh);
    }

    /// <summary>Bring an older save forward against the current pack content.
    /// <para>The merge is additive and never rewrites existing data: missing metadata (pack id, language,
    /// premise, backdrop, map) is filled in; locations, exits, exit notes, characters and their missing
    /// vitals, role and title, facts, offstage threads, spine environment, fronts and clues that the pack
    /// has and the save lacks are added.</para>
    /// <para>A save whose player differs from the pack's gets only its metadata stamped; no content is merged.</para></summary>
    public static SaveUpgradeReport Upgrade(WorldState saved, WorldPack pack)
    {
        var metadataUpdated = false;
        if (saved.PackId.Length == 0)
        {
            saved.PackId = pack.Id;
            metadataUpdated = true;
        }

        if (saved.Language.Length == 0)
        {
            // The language is inferred from the world name: any CJK character gives "zh",
            // otherwise "en".
            saved.Language = Loc.HasCjk(saved.Name) ? "zh" : "en";
            metadataUpdated = true;
        }

        var language = Loc.Parse(saved.Language);
        // The template is loaded in the save's language, so any text merged in matches the save.
        var template = pack.LoadStartWorld(language);
        // Player ids are compared case-insensitively. On a mismatch, only the pack-id and language
        // stamps above may have changed.
        if (!saved.PlayerId.Equals(template.PlayerId, StringComparison.OrdinalIgnoreCase))
            return new SaveUpgradeReport(metadataUpdated, 0, 0, 0, 0, 0, 0);

        if (saved.Premise.Length == 0 && template.Premise.Length > 0)
        {
            saved.Premise = template.Premise;
            metadataUpdated = true;
        }

        if (saved.Backdrop.Length == 0 && template.Backdrop.Length > 0)
        {
            saved.Backdrop = template.Backdrop;
            metadataUpdated = true;
        }

        if (saved.Map is null && template.Map is not null)
        {
            saved.Map = template.Map;
            metadataUpdated = true;
        }

        var addedLocations = 0;
        var addedExits = 0;
        var addedCharacters = 0;
        var addedFacts = 0;
        var addedFronts = 0;
        var addedClues = 0;
        foreach (var (id, location) in template.Locations)
        {
            if (!saved.Locations.TryGetValue(id, out var existing))
            {
                saved.Locations[id] = location;
                addedLocations++;
                continue;
            }

            foreach (var exitId in location.Exits)
                if (!existing.Exits.Any(e => e.Equals(exitId, StringComparison.OrdinalIgnoreCase)))
                {
                    existing.Exits.Add(exitId);
                    addedExits++;
                }
            foreach (var (exitId, note) in location.ExitNotes)
                if (!existing.ExitNotes.ContainsKey(exitId))
                {
                    existing.ExitNotes[exitId] = note;
                    metadataUpdated = true;   // no counter: a detail fill, not new content
                }
        }
        foreach (var (id, character) in template.Characters)
        {
            if (!saved.Characters.TryGetValue(id, out var existing))
            {
                saved.Characters[id] = character;
                addedCharacters++;
            }
            else
            {
                foreach (var (kind, vital) in character.Vitals)
                    if (existing.Vitals.TryAdd(kind, vital))
                        metadataUpdated = true;   // a detail fill like an adopted exit note
                if (existing.Role.Length == 0 && character.Role.Length > 0) { existing.Role = character.Role; metadataUpdated = true; }
                if (existing.Title.Length == 0 && character.Title.Length > 0) { existing.Title = character.Title; metadataUpdated = true; }
            }
        }

        foreach (var (key, value) in template.Facts)
            if (saved.Facts.TryAdd(key, value)) addedFacts++;

        // Offstage threads the pack has and the save lacks are added once.
        foreach (var startThread in template.Threads.Where(t => t.Offstage))
            if (!saved.Threads.Any(t => t.Id.Equals(startThread.Id, StringComparison.OrdinalIgnoreCase)))
            {
                saved.Threads.Add(startThread);
                metadataUpdated = true;
            }

        var savedSpine = saved.Spine;
        var templateSpine = template.Spine;
        // The anchor and flags are adopted only together with a crisis the save lacked.
        // Initialized becomes true when the template is initialized or has any front, and
        // NeedsGenesis is cleared.
        if (savedSpine.CentralCrisis.Length == 0 && templateSpine.CentralCrisis.Length > 0)
        {
            savedSpine.CentralCrisis = templateSpine.CentralCrisis;
            if (savedSpine.PlayerAnchor.Length == 0) savedSpine.PlayerAnchor = templateSpine.PlayerAnchor;
            savedSpine.Initialized = templateSpine.Initialized || templateSpine.Fronts.Count > 0;
            savedSpine.NeedsGenesis = false;
            metadataUpdated = true;
        }

        foreach (var (id, value) in templateSpine.Environment)
            if (savedSpine.Environment.TryAdd(id, value)) metadataUpdated = true;

        // Fronts and clues are matched by id through FindFront and FindClue.
        foreach (var front in templateSpine.Fronts)
            if (savedSpine.FindFront(front.Id) is null)
            {
                savedSpine.Fronts.Add(front);
                addedFronts++;
            }

        foreach (var clue in templateSpine.Clues)
            if (savedSpine.FindClue(clue.Id) is null)
            {
                savedSpine.Clues.Add(clue);
                addedClues++;
            }

        // Added exit notes, vitals, roles, titles, threads and environment entries show only in
        // the metadata flag, not in any counter.
        return new SaveUpgradeReport(metadataUpdated, addedLocations, addedExits, addedCharacters, addedFacts,
            addedFronts, addedClues);
    }

    /// <summary>Snapshot the current on-disk save into a sibling <c>backups/</c> folder (timestamped
    /// filename, sorted oldest→newest) before it is overwritten. Best-effort: an I/O failure is
    /// swallowed (returning null) so backup trouble can never block play. Keeps at
    /// most <paramref name="maxBackups"/> files, deleting the oldest after adding the new one. Returns
    /// the backup path (or the latest one when the save is unchanged since it), or null when there was
    /// nothing to back up / the backup failed.</summary>
    public static string? BackupOnOpen(string savePath, int maxBackups = DefaultMaxBackups)
    {
        // A maxBackups of zero or less disables backups entirely.
        if (!File.Exists(savePath) || maxBackups <= 0) return null;
        try
        {
            var bytes = File.ReadAllBytes(savePath);
            var before = ListBackups(savePath);   // pre-snapshot, for the same-as-latest skip (below)
            // When the bytes match the newest backup, its path is returned with no new file and no
            // pruning.
            if (before.Count > 0
                && bytes.AsSpan().SequenceEqual(File.ReadAllBytes(before[^1])))
                return before[^1];                // unchanged since the last snapshot — not another one

            // Per save file: each save keeps its own backup history.
            var dir = BackupDirectory(savePath);
            Directory.CreateDirectory(dir);
            var baseName = Path.GetFileNameWithoutExtension(savePath);
            // The local-time stamp has zero-padded fixed-width fields, so ordinal name order
            // equals time order.
            var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
            var backup = Path.Combine(dir, $"{baseName}-{timestamp}.json");
            // The write goes to a .tmp file that the backup pattern does not match, then is moved
            // into place. A half-written copy is never listed.
            var temp = backup + ".tmp";
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, backup, overwrite: true);

            var all = ListBackups(savePath);
            // Deletes from the oldest end until maxBackups remain. For example, 11 files with a
            // maximum of 10 deletes only all[0].
            for (var i = 0; i < all.Count - maxBackups; i++) File.Delete(all[i]);
            return backup;
        }
        catch (IOException)
        {
            // Only IOException is swallowed; any other exception propagates to the caller.
            return null;   // backup is a safety net; a failure must never block opening/saving the game
        }
    }

    /// <summary>Existing backups for <paramref name="savePath"/>, oldest→newest — the timestamped
    /// filenames sort lexicographically.</summary>
    public static IReadOnlyList<string> ListBackups(string savePath)
    {
        var dir = BackupDirectory(savePath);
        if (!Directory.Exists(dir)) return [];
        var baseName = Path.GetFileNameWithoutExtension(savePath);
        // Ordinal order matches the timestamp order produced above.
        return [.. Directory.GetFiles(dir, $"{baseName}-*.json")
            .Order(StringComparer.Ordinal)];
    }

    /// <summary>Replace the save at <paramref name="savePath"/> (WorldJson round-trip) with the backup at
    /// <paramref name="backupPath"/>, first snapshotting the current save via
    /// <see cref="BackupOnOpen"/>. Throws when <paramref name="backupPath"/> is missing.
    /// On malformed or incompatible backup JSON the save file is left unchanged.</summary>
    public static void RestoreBackup(string backupPath, string savePath)
    {
        if (!File.Exists(backupPath))
            throw new FileNotFoundException($"Backup not found: {backupPath}", backupPath);

        var state = WorldJson.Load(backupPath);   // read first: the snapshot below may prune this very backup
        if (File.Exists(savePath))
            BackupOnOpen(savePath);   // explicit snapshot before overwrite (defaults to DefaultMaxBackups)

        // If loading the backup throws, this line is never reached and the save stays as it was.
        WorldJson.Save(state, savePath);
    }

    public static string BackupDirectory(string savePath)
        => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(savePath))!, "backups");
}
