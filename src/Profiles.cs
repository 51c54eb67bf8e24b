/*
 * Keeps named mod profiles in one shared in-memory store and moves them to and from a JSON file in
 * the game's settings folder. Load must run first: it replaces the store, cleans each profile's
 * name and lists, drops unnamed and repeated profiles, and records a read-only reason when the
 * folder can't be found, the file won't parse, or its version is higher than this code writes.
 * Save does nothing while that reason is set. Otherwise it sorts the profiles, writes a temporary
 * file and swaps it in, keeping the previous file as a backup. Find and the Profiles and
 * LastProfile properties work on that same store, so changes reach disk only through Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace ModProfiles;

/// <summary>One saved set of ticked mods, read from mod-profiles.json.</summary>
internal sealed class Profile
{
    /// <summary>The profile's name.</summary>
    [JsonProperty("name")] public string Name = "";
    /// <summary>The identifiers of the mods the profile was saved with.</summary>
    [JsonProperty("selected")] public List<string> Selected = new();
    /// <summary>The identifiers of built-in mods the profile has ticked off. Optional in the file.</summary>
    [JsonProperty("disabledBuiltins")] public List<string> DisabledBuiltins = new();
    /// <summary>When the profile was saved, as text.</summary>
    [JsonProperty("savedAt")] public string SavedAt = "";
}

/// <summary>The whole mod-profiles.json file, as read and written.</summary>
internal sealed class StoreFile
{
    /// <summary>The last profile the user switched to.</summary>
    [JsonProperty("lastProfile")] public string? LastProfile;
    /// <summary>Which file version this is — 1 for now; a newer file makes this mod read-only rather than guess.</summary>
    [JsonProperty("version")] public int Version = ProfileStore.FileVersion;
    /// <summary>The saved profiles, in file order (names unique, case-insensitive).</summary>
    [JsonProperty("profiles")] public List<Profile> Profiles = new();
}

/// <summary>
/// The mod-profiles.json file: the profiles list and which one was last active.
/// </summary>
internal static class ProfileStore
{
    /// <summary>The file version this mod writes.</summary>
    public const int FileVersion = 1;

    /// <summary>Set when the file wouldn't load, or its version is newer than this mod knows how to read — the mod then reports the problem and won't touch the file.</summary>
    public static string? ReadOnlyReason { get; private set; }

    /// <summary>
    /// Load replaces this object outright, and Profiles returns its list live, so a list reference
    /// taken before a Load still points at the old data.
    /// </summary>
    static StoreFile _data = new();

    /// <summary>The file's full path, rebuilt from the documents folder each time — never cached.</summary>
    public static string FilePath =>
        Path.Combine(Game.HomeDirectory.UserPaths.RailroaderDirectory, "ModSettings", "mod-profiles.json");

    /// <summary>All the saved profiles in file order — never null (empty when the file's missing). Look one up by name with <see cref="Find"/>.</summary>
    public static List<Profile> Profiles => _data.Profiles;

    /// <summary>The last profile the user switched to. <see cref="Save"/> writes it.</summary>
    public static string? LastProfile { get => _data.LastProfile; set => _data.LastProfile = value; }

    /// <summary>
    /// Trim the text and drop control characters and angle brackets, keeping every other character intact, then
    /// cut it to 60 characters (trimmed again, in case the cut fell on a blank).
    /// </summary>
    public static string CleanName(string raw)
    {
        var sb = new System.Text.StringBuilder();
        // A null argument is treated as empty, so the result is an empty string.
        foreach (char c in raw ?? "")
        {
            // Example: "  <Main> Run" followed by a newline loses the brackets and the newline,
            // then trims to "Main Run".
            if (c == '<' || c == '>' || char.IsControl(c)) continue;
            sb.Append(c);
        }
        string s = sb.ToString().Trim();
        // A 65-character name keeps its first 60 characters; if the 60th is a space, the second
        // trim leaves 59.
        return s.Length > 60 ? s.Substring(0, 60).Trim() : s;
    }

    /// <summary>
    /// Read the file into memory — no file, no read-only flag, the mod carries on with an empty store;
    /// a file that won't load (or one newer than this mod), the mod sets <see cref="ReadOnlyReason"/>
    /// instead of overwriting it.
    /// </summary>
    public static void Load()
    {
        // Both the flag and the store are reset first, so a repeated Load starts fresh and every
        // early return leaves an empty store.
        ReadOnlyReason = null;
        _data = new StoreFile();
        string path;
        try
        {
            path = FilePath; // throws when Game.HomeDirectory hasn't set up yet
        }
        catch (Exception e)
        {
            ReadOnlyReason = "Could not find the Railroader documents folder.";
            ModProfilesMod.Log?.Error(e, "ModProfiles: no documents folder; profiles are read-only");
            return;
        }
        // A missing file is the first-run case: empty store, still writable.
        if (!File.Exists(path)) return;
        try
        {
            // A file holding only the JSON literal null deserializes to null and is handled as
            // unreadable.
            var data = JsonConvert.DeserializeObject<StoreFile>(File.ReadAllText(path)) ?? throw new Exception("the file is empty");
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var profiles = new List<Profile>();
            foreach (var p in data.Profiles ?? new List<Profile>())
            {
                if (p == null) continue;
                p.Name = CleanName(p.Name);
                // Names are cleaned before the duplicate check, so "Main" and " main " collide and
                // only the first in file order survives. A name that cleans to nothing drops its
                // profile.
                if (p.Name.Length == 0 || !seen.Add(p.Name)) continue;
                // Entries are trimmed and blank ones dropped; Distinct compares case-sensitively,
                // so "Foo" and "foo" are both kept.
                p.Selected = (p.Selected ?? new List<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).Distinct().ToList();
                p.DisabledBuiltins = (p.DisabledBuiltins ?? new List<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).Distinct().ToList();
                profiles.Add(p);
            }
            data.Profiles = profiles;
            // A newer-version file is still loaded so its profiles can be shown; the flag set next
            // blocks Save.
            _data = data;
            if (data.Version > FileVersion)
                ReadOnlyReason = $"mod-profiles.json was written by a newer Mod Profiles (file version {data.Version}).";
        }
        catch (Exception e)
        {
            // Any partial data is discarded, so a file that failed to parse is never written back
            // in part.
            _data = new StoreFile();
            ReadOnlyReason = $"Could not read {path} ({e.Message}).";
            ModProfilesMod.Log?.Error(e, $"ModProfiles: could not read {path}; it is left untouched and profiles are read-only");
        }
    }

    /// <summary>
    /// Write the file back — always as version 1, profiles kept sorted by name, a backup copy left alongside.
    /// A no-op (returns false) while the file is read-only. <b>Returns true</b> on success so callers know it
    /// reached the disk; a failed save logs and returns false rather than throwing.
    /// </summary>
    public static bool Save()
    {
        // Returning before any disk access leaves an unreadable or newer file exactly as it was.
        if (ReadOnlyReason != null) return false;
        string? path = null, temp = null;
        try
        {
            path = FilePath;
            temp = path + ".saving";
            _data.Version = FileVersion;
            // Sorting happens in place, so the live Profiles list is reordered too.
            _data.Profiles.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writing to the ".saving" file first means a failure here leaves the existing file
            // untouched.
            File.WriteAllText(temp, JsonConvert.SerializeObject(_data, Formatting.Indented));
            if (File.Exists(path))
            {
                // The backup holds the file as it was before this save and is overwritten on every
                // save.
                File.Copy(path, path + ".bak", overwrite: true);
                try { File.Replace(temp, path, null); }
                catch (Exception e)
                { ModProfilesMod.Log?.Warning($"ModProfiles: File.Replace failed ({e.Message}), overwriting instead"); File.Copy(temp, path, overwrite: true); File.Delete(temp); }
            }
            else File.Move(temp, path);
            return true;
        }
        catch (Exception e)
        {
            ModProfilesMod.Log?.Error(e, $"ModProfiles: could not write {path ?? "mod-profiles.json"}");
            // Cleanup of the temporary file is best effort; its own errors are ignored so the
            // method still returns false.
            try { if (temp != null && File.Exists(temp)) File.Delete(temp); } catch { }
            return false;
        }
    }

    /// <summary>The profile with that name (any case), or null.</summary>
    public static Profile? Find(string name)
    {
        // Null or empty input returns before CleanName runs.
        if (string.IsNullOrEmpty(name)) return null;
        // The argument is cleaned the same way Load cleans stored names, so "<Main>" finds "Main".
        string clean = CleanName(name);
        return _data.Profiles.FirstOrDefault(p => string.Equals(p.Name, clean, StringComparison.OrdinalIgnoreCase));
    }
}
