/*
 * A plain stand-in for the game's mod database, not the game's code: the installed mods, read from
 * each GAMEFOLDER/Mods folder's Definition.json, and the resolution of which ticked mods can be enabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Model.Database
{
    public enum ModScope { Everyone, Client }

    /// <summary>A mod's Definition.json.</summary>
    public sealed class AssetPackInfo
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
        public List<string> Assemblies { get; set; } = new List<string>();
        public string Scope { get; set; }                              // "client" for a client-only mod
        public bool Builtin { get; set; }                              // enabled unless disabled
        public List<string> Requires { get; set; } = new List<string>(); // identifiers enabled with it
    }

    /// <summary>One installed mod: its definition and its folder.</summary>
    public sealed class AssetPack
    {
        public AssetPackInfo Info;
        public string Path;
        public ModScope Scope => string.Equals(Info.Scope, "client", StringComparison.OrdinalIgnoreCase) ? ModScope.Client : ModScope.Everyone;
    }

    public sealed class ModState
    {
        public string Identifier, Name, RefusalReason, Error;
        public bool IsEnabled;
    }

    public sealed class ModSelectionResult
    {
        public HashSet<string> EnabledMods = new HashSet<string>();
        public List<ModState> ModStates = new List<ModState>();
    }

    public sealed class AssetPackManager
    {
        public static AssetPackManager Shared;

        /// <summary>The installed mods by identifier, in folder order.</summary>
        public readonly Dictionary<string, AssetPack> AvailablePacks = new Dictionary<string, AssetPack>();
        /// <summary>The mods enabled this session, in load order.</summary>
        public readonly List<AssetPack> OrderedPacks = new List<AssetPack>();

        /// <summary>Reads the Definition.json of each folder in modsFolder; a folder whose definition can't be read is reported and skipped.</summary>
        public static AssetPackManager Read(string modsFolder)
        {
            var manager = new AssetPackManager();
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var folders = Directory.Exists(modsFolder) ? Directory.GetDirectories(modsFolder) : new string[0];
            foreach (var folder in folders.OrderBy(f => f, StringComparer.Ordinal))
            {
                try
                {
                    var info = JsonSerializer.Deserialize<AssetPackInfo>(File.ReadAllText(System.IO.Path.Combine(folder, "Definition.json")), options);
                    if (string.IsNullOrWhiteSpace(info?.Identifier)) throw new InvalidDataException("it has no identifier");
                    if (!manager.AvailablePacks.TryAdd(info.Identifier, new AssetPack { Info = info, Path = folder }))
                        throw new InvalidDataException(info.Identifier + " is already installed");
                }
                catch (Exception e)
                {
                    Console.WriteLine("Skipped mod folder " + folder + ": " + e.Message);
                }
            }
            return manager;
        }

        /// <summary>
        /// The ticked installed mods and the built-ins not disabled are wanted, with the installed
        /// mods they require; a mod is refused while a requirement isn't installed or is refused.
        /// </summary>
        public ModSelectionResult ComputeModSelection(IEnumerable<string> selected, IEnumerable<string> disabledBuiltins)
        {
            var disabled = new HashSet<string>(disabledBuiltins);
            var enabled = new HashSet<string>(selected.Where(AvailablePacks.ContainsKey));
            enabled.UnionWith(AvailablePacks.Values.Where(p => p.Info.Builtin && !disabled.Contains(p.Info.Identifier)).Select(p => p.Info.Identifier));
            var refusals = new Dictionary<string, string>();
            for (bool changed = true; changed;)
            {
                changed = false;
                foreach (var id in enabled.ToList())
                    foreach (var required in AvailablePacks[id].Info.Requires ?? new List<string>())
                    {
                        if (!AvailablePacks.ContainsKey(required)) refusals[id] = "requires " + required + ", which isn't installed";
                        else if (refusals.ContainsKey(required)) refusals[id] = "requires " + required + ", which can't be enabled";
                        else { changed |= enabled.Add(required); continue; }
                        enabled.Remove(id);
                        changed = true;
                        break;
                    }
            }
            return new ModSelectionResult
            {
                EnabledMods = enabled,
                ModStates = AvailablePacks.Values.Select(p => new ModState
                {
                    Identifier = p.Info.Identifier,
                    Name = p.Info.Name,
                    IsEnabled = enabled.Contains(p.Info.Identifier),
                    RefusalReason = refusals.GetValueOrDefault(p.Info.Identifier),
                }).ToList(),
            };
        }
    }
}

namespace Game.HomeDirectory
{
    public static class UserPaths
    {
        /// <summary>The documents folder; null until the game sets it.</summary>
        public static string RailroaderDirectory { get; set; }
    }
}

namespace Game.Messages.Snapshot
{
    public sealed class ModVersionEntry
    {
        public string Identifier;
        public bool Enabled;
    }

    /// <summary>The ticks as the game records them.</summary>
    public sealed class ModSelectionConfig
    {
        public List<ModVersionEntry> Entries = new List<ModVersionEntry>();
    }
}
