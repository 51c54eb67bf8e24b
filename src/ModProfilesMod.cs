/*
 * Entry point the host calls to start and stop the mod: on load it records the host's logger and
 * mod identifier, loads the saved profiles, then applies every Harmony patch in this assembly
 * under one id. Any failure while starting is logged and all patches under that id are removed,
 * leaving the game as it was.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Railroader.Modding;

namespace ModProfiles
{
    public sealed class ModProfilesMod : IModEntryPoint
    {
        public const string Version = "0.1.2";
        private const string HarmonyId = "sysato.mod-profiles";

        // Set at load from the host.
        internal static IModLogger Log;
        internal static string SelfId = "sysato/mod-profiles"; // overwritten with the real identifier at load when one is given

        private Harmony _harmony;

        public void OnModLoad(IModContext context)
        {
            try
            {
                Log = context?.Log;
                if (!string.IsNullOrEmpty(context?.ModIdentifier)) SelfId = context.ModIdentifier;

                ProfileStore.Load(); // before any patch can read it

                _harmony = new Harmony(HarmonyId);
                // Removing patches already under this id first keeps a repeated load from patching
                // the same methods twice.
                _harmony.UnpatchAll(HarmonyId);
                _harmony.PatchAll(typeof(ModProfilesMod).Assembly);

                // FilePath throws with no documents folder; Load has then made the profiles read-only.
                string where;
                try { where = " in " + ProfileStore.FilePath; } catch { where = ", no documents folder"; }
                Log?.Info("ModProfiles " + Version + " loaded (" + ProfileStore.Profiles.Count + " profiles" + where + ")");
            }
            catch (Exception e)
            {
                Log?.Error(e, "ModProfiles: could not start; the profile bar is off (Manage Mods is unaffected)");
                try { _harmony?.UnpatchAll(HarmonyId); } catch { }
            }
        }

        public void OnModUnload()
        {
            // Unload removes every patch under this id, taking the profile bar out of Manage Mods.
            try { _harmony?.UnpatchAll(HarmonyId); }
            catch (Exception e) { Log?.Error(e, "ModProfiles: unpatch failed"); }
            _harmony = null;
        }
    }
}
