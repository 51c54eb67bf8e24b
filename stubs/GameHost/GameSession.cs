/*
 * A plain stand-in for the game's start, not the game's code: it takes a game folder as the
 * documents folder, installs the mods in its Mods/, starts the enabled ones and opens Manage Mods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Game.HomeDirectory;
using Model.Database;
using Railroader.Modding;
using UI.ModSelection;

namespace GameHost
{
    public sealed class GameSession
    {
        public readonly ModSelectionController Controller;
        public readonly ManageModsMenu Menu = new ManageModsMenu();
        private readonly List<IModEntryPoint> _mods = new List<IModEntryPoint>();

        /// <summary>
        /// The enabled mods are the identifiers given (none given: every installed mod) and the
        /// built-ins, with what they require.
        /// </summary>
        public GameSession(string gameFolder, IReadOnlyCollection<string> enabled)
        {
            UserPaths.RailroaderDirectory = gameFolder;
            var manager = AssetPackManager.Shared = AssetPackManager.Read(Path.Combine(gameFolder, "Mods"));
            Controller = new ModSelectionController(enabled.Count > 0 ? enabled : manager.AvailablePacks.Keys, new string[0]);
            manager.OrderedPacks.AddRange(manager.AvailablePacks.Values.Where(p => Controller.CachedResult.EnabledMods.Contains(p.Info.Identifier)));
        }

        /// <summary>Loads each enabled mod's assemblies and starts every public entry point in them.</summary>
        public void LoadMods()
        {
            foreach (var pack in AssetPackManager.Shared.OrderedPacks)
                foreach (var file in pack.Info.Assemblies ?? new List<string>())
                {
                    try
                    {
                        var assembly = Assembly.LoadFrom(Path.Combine(pack.Path, file));
                        foreach (var type in assembly.GetExportedTypes().Where(t => t.IsClass && !t.IsAbstract && typeof(IModEntryPoint).IsAssignableFrom(t)))
                            Start((IModEntryPoint)Activator.CreateInstance(type), pack.Info.Identifier);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Could not load " + file + " of " + pack.Info.Identifier + ": " + e.Message);
                    }
                }
        }

        public void Start(IModEntryPoint mod, string identifier)
        {
            mod.OnModLoad(new ModContext(identifier));
            _mods.Add(mod);
        }

        public void OpenMenu() => Menu.Open(Controller);

        public void Unload()
        {
            foreach (var mod in _mods) mod.OnModUnload();
            _mods.Clear();
        }
    }
}
