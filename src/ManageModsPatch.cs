/*
 * Injects a profile bar at the top of the Manage Mods panel through a Harmony prefix on the panel
 * build, after Prepare has confirmed by reflection that every game member it touches exists. Build
 * reads the menu's selection controller and the profiles from ProfileStore, draws a dropdown and
 * three buttons, and adds one status label. Picking rewrites the controller's ticks and recomputes
 * its resolution without applying them; Save as, Update and Delete go through modals, persist
 * through ProfileStore and schedule a redraw for the next frame. Static fields carry the last
 * pick's refusals and a session-wide failure flag across redraws, and every callback handed to the
 * game is wrapped by Guard.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UI.Builder;
using UI.Common;
using UI.ModSelection;
using Model.Database;
using UnityEngine;

namespace ModProfiles
{
    /// <summary>
    /// The profile bar in the Manage Mods panel. Picking a profile only changes the ticks
    /// and never applies them (the player still presses Apply). The bar is drawn from a
    /// prefix on the menu's panel build. The private members it needs are resolved by
    /// reflection; if any is missing, the bar stays off and the game is untouched.
    /// </summary>
    [HarmonyPatch(typeof(ManageModsMenu), nameof(ManageModsMenu.BuildPanelContent))]
    internal static class ManageModsPatch
    {
        private static FieldInfo _controllerField;    // ManageModsMenu._controller
        private static FieldInfo _applyingField;      // ManageModsMenu._applying
        private static MethodInfo _rebuildMethod;     // ManageModsMenu.RebuildPanel()
        private static MethodInfo _recomputeMethod;   // ModSelectionController.Recompute()
        private static MethodInfo _refusalNoticeSetter; // ModSelectionController.RefusalNotice (set, may be absent)
        /// <summary>
        /// Set only by TurnOff and never cleared here, so once true every later Prefix and guarded
        /// callback returns at once for the rest of the session.
        /// </summary>
        private static bool _failed;
        /// <summary>
        /// _lastPickName pairs _lastPickRefused with the profile it was drafted for; StatusText
        /// shows the refusals only while the current profile still has that name, and Save as,
        /// Update and Delete clear the name to hide them.
        /// </summary>
        private static string _lastPickName;
        private static List<string> _lastPickRefused = new List<string>();
        // Grey for status text, amber for warnings.
        private const string Grey = "<color=#9A9A9A>";
        private const string Amber = "<color=#E0A040>";
        private const string End = "</color>";

        /// <summary>
        /// Harmony calls Prepare before applying this patch and skips the patch when it returns
        /// false, so a missing member or any exception here leaves the menu unpatched. Every absent
        /// name is collected first, so a single warning lists them all.
        /// </summary>
        private static bool Prepare()
        {
            try
            {
                var missing = new List<string>();
                _controllerField = AccessTools.Field(typeof(ManageModsMenu), "_controller");
                _applyingField = AccessTools.Field(typeof(ManageModsMenu), "_applying");
                _rebuildMethod = AccessTools.Method(typeof(ManageModsMenu), "RebuildPanel", Type.EmptyTypes);
                _recomputeMethod = AccessTools.Method(typeof(ModSelectionController), nameof(ModSelectionController.Recompute), Type.EmptyTypes);
                // The RefusalNotice setter is optional: it is not checked below, and PickProfile
                // calls it through ?., so a null here only skips clearing the game's notice.
                _refusalNoticeSetter = AccessTools.PropertySetter(typeof(ModSelectionController), nameof(ModSelectionController.RefusalNotice));

                // A field found with another type counts as missing too, because Build casts its
                // value to ModSelectionController or bool.
                if (_controllerField == null || _controllerField.FieldType != typeof(ModSelectionController)) missing.Add("ManageModsMenu._controller");
                if (_applyingField == null || _applyingField.FieldType != typeof(bool)) missing.Add("ManageModsMenu._applying");
                if (_rebuildMethod == null) missing.Add("RebuildPanel()");
                if (_recomputeMethod == null) missing.Add("ModSelectionController.Recompute()");

                // Each lookup uses the exact parameter types the bar's code calls with, so a
                // changed signature is caught here instead of failing while the panel is drawn.
                Need(missing, typeof(UIPanelBuilder), nameof(UIPanelBuilder.AddDropdown), typeof(List<string>), typeof(int), typeof(Action<int>));
                Need(missing, typeof(UIPanelBuilder), nameof(UIPanelBuilder.AddButtonCompact), typeof(string), typeof(Action));
                Need(missing, typeof(UIPanelBuilder), nameof(UIPanelBuilder.AddLabel), typeof(string));
                Need(missing, typeof(UIPanelBuilder), nameof(UIPanelBuilder.HStack), typeof(Action<UIPanelBuilder>));
                Need(missing, typeof(UIPanelBuilder), nameof(UIPanelBuilder.Spacer), typeof(float));
                Need(missing, typeof(RectTransformLayoutExtensions), nameof(RectTransformLayoutExtensions.Width), typeof(RectTransform), typeof(float));
                Need(missing, typeof(RectTransformLayoutExtensions), nameof(RectTransformLayoutExtensions.FlexibleWidth), typeof(RectTransform), typeof(float));
                Need(missing, typeof(RectTransformLayoutExtensions), nameof(RectTransformLayoutExtensions.Interactable), typeof(RectTransform), typeof(bool));
                Need(missing, typeof(IConfigurableElement), nameof(IConfigurableElement.Width), typeof(float));
                Need(missing, typeof(IConfigurableElement), nameof(IConfigurableElement.Disable), typeof(bool));
                Need(missing, typeof(ModalAlertController), nameof(ModalAlertController.PresentOkay), typeof(string), typeof(string), typeof(Action));

                // Members called directly.
                Need(missing, typeof(ModSelectionController), nameof(ModSelectionController.ToRecordedConfig), Type.EmptyTypes);
                Need(missing, typeof(ModSelectionController), nameof(ModSelectionController.Revert), Type.EmptyTypes);
                Need(missing, typeof(AssetPackManager), nameof(AssetPackManager.ComputeModSelection), typeof(IEnumerable<string>), typeof(IEnumerable<string>));

                // Both generic Present overloads are used: one with a text input, one without.
                var presents = typeof(ModalAlertController).GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .Where(m => m.Name == nameof(ModalAlertController.Present) && m.IsGenericMethodDefinition).ToList();
                // SaveAs uses the five-parameter form with a text input and UpdateProfile and
                // DeleteProfile the four-parameter form; both are matched only by name, generic
                // definition and parameter count.
                if (!presents.Any(m => m.GetParameters().Length == 5))
                    missing.Add("ModalAlertController.Present<T>(title, message, input, buttons, onButton)");
                if (!presents.Any(m => m.GetParameters().Length == 4))
                    missing.Add("ModalAlertController.Present<T>(title, message, buttons, onButton)");

                if (missing.Count == 0) return true;
                ModProfilesMod.Log?.Warning("ModProfiles: Manage Mods changed in this game version (missing " + string.Join(", ", missing) + "); the profile bar is off");
                return false;
            }
            catch (Exception ex)
            {
                ModProfilesMod.Log?.Error(ex, "ModProfiles: self-check failed; the profile bar is off");
                return false;
            }
        }

        /// <summary>
        /// On a failed lookup, records a readable signature such as UIPanelBuilder.Spacer(Single),
        /// built from the type names of args, so an overload with other parameter types doesn't
        /// count.
        /// </summary>
        private static void Need(List<string> missing, Type type, string name, params Type[] args)
        {
            if (AccessTools.Method(type, name, args) == null)
                missing.Add($"{type.Name}.{name}({string.Join(", ", args.Select(a => a.Name))})");
        }

        // Once any step throws, the bar goes off for the rest of the session and the
        // panel is redrawn without it.
        private static void TurnOff(ManageModsMenu menu, string where, Exception e)
        {
            // The flag makes this run once: only the first failure is logged and triggers a
            // redraw, and that redraw's Prefix returns at once, so the panel is drawn without the
            // bar.
            if (_failed) return;
            _failed = true;
            ModProfilesMod.Log?.Error(e, "ModProfiles: error in " + where + "; the profile bar is off until the game restarts (Manage Mods itself is unaffected)");
            RebuildNextFrame(menu);
        }

        // Callbacks handed to the game (dropdown picked, button pressed, modal answered)
        // must not let an exception escape into the game's UI code.
        private static Action Guard(ManageModsMenu menu, string where, Action action)
        {
            // The _failed check also drops callbacks from a bar drawn before the failure, such as
            // a modal answered after another step had already turned the bar off.
            return () => { if (_failed) return; try { action(); } catch (Exception e) { TurnOff(menu, where, e); } };
        }

        private static Action<T> Guard<T>(ManageModsMenu menu, string where, Action<T> action)
        {
            return value => { if (_failed) return; try { action(value); } catch (Exception e) { TurnOff(menu, where, e); } };
        }

        // Draws the bar before the game's own panel content.
        private static void Prefix(ManageModsMenu __instance, UIPanelBuilder builder)
        {
            // Harmony fills __instance with the patched menu and builder by parameter name; the
            // prefix returns void, so the game's own content is always built after it.
            if (_failed) return;
            try { Build(__instance, builder); }
            catch (Exception e) { TurnOff(__instance, "drawing the profile bar", e); }
        }

        private static void Build(ManageModsMenu menu, UIPanelBuilder builder)
        {
            // With no controller or no AssetPackManager there is nothing to draw from, so the bar
            // is skipped for this build without turning it off.
            var controller = (ModSelectionController)_controllerField.GetValue(menu);
            if (controller == null || AssetPackManager.Shared == null) return;
            // While the game is applying, the dropdown and all three buttons are disabled so the
            // ticks don't change under it.
            bool applying = (bool)_applyingField.GetValue(menu);
            bool readOnly = ProfileStore.ReadOnlyReason != null;

            var profiles = ProfileStore.Profiles;
            // current is the profile LastProfile names, or null when Find returns none; Update,
            // Delete and the status text all act on it.
            var current = ProfileStore.Find(ProfileStore.LastProfile);
            // Entry 0 is a header, so dropdown index i means profiles[i - 1]; for example, with
            // profiles A and B the list reads header, A, B and index 2 picks B. The dropdown
            // always opens on the header.
            var names = new List<string> { profiles.Count == 0 ? "No profiles yet" : "Pick a profile..." };
            names.AddRange(profiles.Select(p => p.Name));

            builder.HStack(h =>
            {
                h.AddLabel("Profile").Width(64);
                // Picking stays possible while profiles are read-only.
                h.AddDropdown(names, 0, Guard<int>(menu, "picking a profile", index =>
                {
                    if (index <= 0 || index > profiles.Count) return; // the header is a label, not a choice
                    PickProfile(controller, profiles[index - 1]);
                    // The redraw resets the dropdown to its header and refreshes the status text
                    // with the new current profile and refusals.
                    RebuildNextFrame(menu);
                })).FlexibleWidth().Interactable(!applying && profiles.Count > 0);
                h.AddButtonCompact("Save as...", Guard(menu, "Save as", () => SaveAs(menu, controller))).Width(96).Disable(applying | readOnly);
                // Update and Delete act on the profile captured as current when this bar was
                // drawn, and are disabled when there is none.
                h.AddButtonCompact("Update", Guard(menu, "Update", () => UpdateProfile(menu, controller, current))).Width(76).Disable(applying | readOnly || current == null);
                h.AddButtonCompact("Delete", Guard(menu, "Delete", () => DeleteProfile(menu, current))).Width(70).Disable(applying | readOnly || current == null);
            });

            builder.AddLabel(StatusText(controller, current));
            builder.Spacer(10);
        }

        /// <summary>
        /// Joins lines with newlines into one label: the read-only notice first, then either help
        /// text or the current profile's summary and warnings, then DLL warnings, and the closing
        /// hint always last.
        /// </summary>
        private static string StatusText(ModSelectionController controller, Profile current)
        {
            var lines = new List<string>();
            if (ProfileStore.ReadOnlyReason != null)
                lines.Add(Amber + ProfileStore.ReadOnlyReason + " Profiles can't be saved until that is fixed." + End);

            if (current == null)
            {
                lines.Add(Grey + "Tick mods below and press Save as to keep them as a profile. Picking a profile ticks exactly its mods (and unticks the rest); press Apply to switch." + End);
            }
            else
            {
                // The count leaves out this mod's own identifier, which Wanted always ticks; for
                // example, a profile whose Selected holds self, A and B reads "2 mods".
                var modCount = current.Selected.Count(id => !IsSelf(id));
                var head = "Current profile: " + current.Name + " (" + modCount + " mod" + (modCount == 1 ? ")" : "s)");
                head += Matches(controller, current) ? Grey + ", matches the mods ticked below" + End : Amber + ", the mods ticked below differ from it" + End;
                lines.Add(head);

                var missing = MissingMods(current);
                if (missing.Count > 0)
                    lines.Add(Amber + (missing.Count == 1
                        ? "1 mod in it isn't installed: "
                        : missing.Count + " mods in it aren't installed: ") + string.Join(", ", missing) + End);

                if (_lastPickName == current.Name && _lastPickRefused.Count > 0)
                    lines.Add(Amber + "Couldn't enable: " + string.Join("; ", _lastPickRefused) + End);
            }

            foreach (var warning in DllWarnings(controller))
                lines.Add(Amber + warning + End);

            lines.Add(Grey + "Pick the profile before you load a railroad. A save played without Mod Profiles lists it once under Enabled Now: either answer is safe for that. Mods listed under Used by This Save are ones the save needs." + End);
            return string.Join("\n", lines);
        }

        // --- Answers about the world, kept out of UI code ----------------------

        private static bool IsSelf(string id) => string.Equals(id, ModProfilesMod.SelfId, StringComparison.Ordinal);

        private static bool IsInstalled(string id)
        {
            // An empty or null identifier is never installed, so it is never looked up.
            return !string.IsNullOrEmpty(id) && AssetPackManager.Shared.AvailablePacks.ContainsKey(id);
        }

        private static bool IsClient(string id)
        {
            // An identifier that isn't installed is never client-scope.
            return AssetPackManager.Shared.AvailablePacks.TryGetValue(id, out var p) && p.Scope == ModScope.Client;
        }

        // Mods named in a profile that are not installed.
        private static List<string> MissingMods(Profile p)
        {
            // Both lists are checked, so a disabled built-in that is no longer installed counts as
            // missing too; Distinct keeps an identifier named in both lists once.
            return p.Selected.Concat(p.DisabledBuiltins)
                .Where(id => !string.IsNullOrEmpty(id) && !IsInstalled(id))
                .Distinct().ToList();
        }

        // The ticks a profile wants: its installed mods, with the client-only ticks
        // kept as they are now. The mod itself is always on.
        private static (HashSet<string> selected, HashSet<string> disabled) Wanted(Profile p, ModSelectionController controller)
        {
            // Client-only packs aren't taken from the profile; their current ticks stay.
            var selected = new HashSet<string>(p.Selected.Where(id => IsInstalled(id) && !IsClient(id)));
            // For example, profile Selected {A, C} with C client-scope, and current ticks {B, D}
            // with D client-scope: selected becomes {A, D, self}, because C is dropped and client
            // ticks come only from the current state.
            selected.UnionWith(controller.UserSelectedMods.Where(IsClient));
            // Adding self means picking a profile never unticks this mod.
            selected.Add(ModProfilesMod.SelfId);
            var disabled = new HashSet<string>(p.DisabledBuiltins.Where(id => IsInstalled(id) && !IsClient(id)));
            disabled.UnionWith(controller.UserDisabledBuiltinMods.Where(IsClient));
            return (selected, disabled);
        }

        // Would the ticked mods enable the same set as the profile? Compared through
        // the game's own resolution of the profile's ticks.
        private static bool Matches(ModSelectionController controller, Profile p)
        {
            var (selected, disabled) = Wanted(p, controller);
            // Both sides are compared after resolution, so ticks that differ but resolve to the
            // same enabled mods count as a match, and dependencies the game pulls in don't make
            // equal sets look different.
            var computed = AssetPackManager.Shared.ComputeModSelection(selected, disabled);
            var enabled = new HashSet<string>(computed.EnabledMods);
            return enabled.SetEquals(controller.CachedResult.EnabledMods);
        }

        // --- Editing the ticks (drafting, never applying) ---------------------

        private static void SetTicks(ModSelectionController controller, IEnumerable<string> selected, IEnumerable<string> disabled)
        {
            // The controller's own sets are refilled in place, then Recompute refreshes
            // CachedResult; PickProfile's refusal loop reads CachedResult and relies on that call.
            controller.UserSelectedMods.Clear();
            controller.UserSelectedMods.UnionWith(selected);
            controller.UserDisabledBuiltinMods.Clear();
            controller.UserDisabledBuiltinMods.UnionWith(disabled);
            _recomputeMethod.Invoke(controller, null);
        }

        // Tick a profile's mods. Mods the game's resolution refuses are unticked
        // again and reported.
        private static void PickProfile(ModSelectionController controller, Profile p)
        {
            // Copies are taken before any change so a failure can put back exactly the prior
            // ticks.
            var priorSelected = new HashSet<string>(controller.UserSelectedMods);
            var priorDisabled = new HashSet<string>(controller.UserDisabledBuiltinMods);
            var refused = new List<string>();
            try
            {
                var (selected, disabled) = Wanted(p, controller);
                SetTicks(controller, selected, disabled);

                // Unticking a refused mod can refuse others that depend on it, so repeat
                // until nothing ticked is refused (at most 16 passes).
                for (var pass = 0; pass < 16; pass++)
                {
                    // Only mods that are ticked and ended up not enabled count as refusals; this
                    // mod itself and mods that are enabled or refused without being ticked are
                    // left alone.
                    var refusals = controller.CachedResult.ModStates
                        .Where(s => !s.IsEnabled && !IsSelf(s.Identifier) && controller.UserSelectedMods.Contains(s.Identifier))
                        .ToList();
                    // If refusals remain after the sixteenth pass, they stay ticked.
                    if (refusals.Count == 0) break;
                    foreach (var r in refusals)
                    {
                        controller.UserSelectedMods.Remove(r.Identifier);
                        // RefusalReason takes precedence over Error, and each entry reads "Name
                        // (reason)", with the bare identifier when the pack has no name.
                        var reason = r.RefusalReason ?? r.Error;
                        refused.Add((string.IsNullOrEmpty(r.Name) ? r.Identifier : r.Name) +
                                    (string.IsNullOrEmpty(reason) ? "" : " (" + reason + ")"));
                    }
                    _recomputeMethod.Invoke(controller, null);
                }

                // The bar reports the refusals itself, so the game's notice is cleared.
                _refusalNoticeSetter?.Invoke(controller, new object[] { null });
            }
            catch
            {
                // The ticks and the resolution cache must not disagree, or Apply would
                // act on the wrong mods.
                try { SetTicks(controller, priorSelected, priorDisabled); }
                catch (Exception exc)
                {
                    ModProfilesMod.Log?.Error(exc, "ModProfiles: could not restore the ticks; reverting to the applied mods");
                    controller.Revert();
                }
                // Rethrowing lets the Guard around the pick turn the bar off once the ticks are
                // restored.
                throw;
            }

            // These are set only after a pick finished without throwing, so a failed pick never
            // shows its refusals.
            _lastPickName = p.Name;
            _lastPickRefused = refused;

            ProfileStore.LastProfile = p.Name;
            ProfileStore.Save();

            ModProfilesMod.Log?.Info("ModProfiles: ticked profile '" + p.Name + "' (" +
                string.Join(", ", controller.UserSelectedMods.OrderBy(s => s, StringComparer.Ordinal)) + ")" +
                (refused.Count > 0 ? "; couldn't enable " + string.Join("; ", refused) : ""));
        }

        // --- Profile actions --------------------------------------------------

        private static void CopyFromController(ModSelectionController controller, Profile p)
        {
            // Ticks come from the controller's recorded config, with a null Entries treated as
            // empty: enabled entries become Selected and disabled ones DisabledBuiltins, each
            // without empty identifiers, deduplicated and sorted ordinally.
            var entries = controller.ToRecordedConfig().Entries ?? new List<Game.Messages.Snapshot.ModVersionEntry>();
            p.Selected = entries.Where(e => e.Enabled && !string.IsNullOrEmpty(e.Identifier))
                .Select(e => e.Identifier).Distinct().OrderBy(s => s, StringComparer.Ordinal).ToList();
            p.DisabledBuiltins = entries.Where(e => !e.Enabled && !string.IsNullOrEmpty(e.Identifier))
                .Select(e => e.Identifier).Distinct().OrderBy(s => s, StringComparer.Ordinal).ToList();
            // Local time in a fixed pattern with the invariant culture, so the stored text doesn't
            // vary with the player's locale.
            p.SavedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        // Warns when two enabled packs carry the same assembly, or when a pack's
        // assembly is already loaded this session from another file. Best effort:
        // any failure only skips the warnings.
        private static List<string> DllWarnings(ModSelectionController controller)
        {
            var warnings = new List<string>();
            try
            {
                // Identifiers of the packs the manager orders this session; packs in this set skip
                // the loaded-assembly check below.
                var ordered = new HashSet<string>(AssetPackManager.Shared.OrderedPacks.Select(p => p.Info.Identifier));

                // Only assemblies with a file location are indexed.
                var loaded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // A later assembly with the same simple name overwrites an earlier one, so one
                // path per name is kept; an assembly whose name or location throws is skipped by
                // the inner catch.
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                    try { if (!a.IsDynamic && !string.IsNullOrEmpty(a.Location)) loaded[a.GetName().Name] = Path.GetFullPath(a.Location); }
                    catch { }

                var seen = new Dictionary<string, (string id, string path)>(StringComparer.OrdinalIgnoreCase);
                // Walking enabled mods in ordinal order makes the first pack to claim a DLL name,
                // and so the wording of each clash warning, the same on every draw.
                foreach (var id in controller.CachedResult.EnabledMods.OrderBy(s => s, StringComparer.Ordinal))
                {
                    if (!AssetPackManager.Shared.AvailablePacks.TryGetValue(id, out var pack) || pack.Info.Assemblies == null) continue;
                    foreach (var file in pack.Info.Assemblies)
                    {
                        // Full paths let the same file reached through different relative paths
                        // compare equal; files that don't exist are skipped before GetAssemblyName
                        // reads the name from the file.
                        var path = Path.GetFullPath(Path.Combine(pack.Path, file));
                        if (!File.Exists(path)) continue;
                        var dllName = AssemblyName.GetAssemblyName(path).Name;
                        // Two packs pointing at one file are not a clash. On a clash the first
                        // claimant stays in seen, so a third pack with the same DLL is reported
                        // against that first one too.
                        if (seen.TryGetValue(dllName, out var other) && !string.Equals(other.path, path, StringComparison.OrdinalIgnoreCase))
                            warnings.Add(pack.Info.Name + " and " + NameOf(other.id) + " both carry " + dllName +
                                ".dll; only one of them can load it per session.");
                        else seen[dllName] = (id, path);

                        // Only packs not already among the ordered packs of this session
                        // are checked against assemblies loaded from another file.
                        if (!ordered.Contains(id) && loaded.TryGetValue(dllName, out var livePath) &&
                            !string.Equals(livePath, path, StringComparison.OrdinalIgnoreCase))
                            warnings.Add((pack.Info.Name ?? id) + " can't load " + dllName +
                                ".dll until the game restarts (another copy is already loaded). Apply, then restart the game.");
                    }
                }
            }
            catch (Exception e) { ModProfilesMod.Log?.Debug("ModProfiles: DLL check skipped: " + e.Message); }
            // Distinct drops repeats, for example when one pack lists the same file twice and the
            // loaded-assembly check fires for both.
            return warnings.Distinct().ToList();
        }

        private static string NameOf(string id)
        {
            // Falls back to the identifier when the pack isn't installed or has no name.
            return AssetPackManager.Shared.AvailablePacks.TryGetValue(id, out var p) && !string.IsNullOrEmpty(p.Info.Name) ? p.Info.Name : id;
        }

        private static void SaveAs(ManageModsMenu menu, ModSelectionController controller)
        {
            // The input starts empty; the callback gets the chosen button's bool and the entered
            // text.
            ModalAlertController.Present("Save Profile", "Name for the mods ticked now:", "",
                new[] { (false, "Cancel"), (true, "Save") }, Guard<(bool value, string text)>(menu, "Save as", result =>
                {
                    if (!result.value) return;
                    var name = ProfileStore.CleanName(result.text);
                    // An empty cleaned name closes the modal without saving anything, and a name
                    // already in use shows a notice pointing to Update instead of overwriting.
                    if (name.Length == 0) return;
                    if (ProfileStore.Find(name) != null)
                    {
                        ModalAlertController.PresentOkay("Profile Exists",
                            "There is already a profile named \"" + name + "\". Pick it and press Update to replace its mods.");
                        return;
                    }
                    var p = new Profile { Name = name };
                    CopyFromController(controller, p);
                    ProfileStore.Profiles.Add(p);
                    ProfileStore.LastProfile = p.Name;
                    // Hides refusals from an earlier pick, which belong to other content.
                    _lastPickName = null;
                    SaveOrWarn();
                    RebuildNextFrame(menu);
                }));
        }

        private static void UpdateProfile(ManageModsMenu menu, ModSelectionController controller, Profile p)
        {
            // p was captured when the bar was drawn and is changed in place, so its name and place
            // in the list stay the same.
            if (p == null) return;
            ModalAlertController.Present("Update Profile",
                "Replace the mods in \"" + p.Name + "\" with the mods ticked now?",
                new[] { (false, "Cancel"), (true, "Update") }, Guard<bool>(menu, "Update", ok =>
                {
                    if (!ok) return;
                    CopyFromController(controller, p);
                    ProfileStore.LastProfile = p.Name;
                    _lastPickName = null; // the refusals drafted for the old content are no longer current
                    SaveOrWarn();
                    RebuildNextFrame(menu);
                }));
        }

        private static void DeleteProfile(ManageModsMenu menu, Profile p)
        {
            if (p == null) return;
            ModalAlertController.Present("Delete Profile",
                "Delete the profile \"" + p.Name + "\"? Your mods stay as they are.",
                new[] { (false, "Cancel"), (true, "Delete") }, Guard<bool>(menu, "Delete", ok =>
                {
                    if (!ok) return;
                    ProfileStore.Profiles.Remove(p);
                    // With LastProfile cleared, the next build has no current profile and shows
                    // the help text; the ticks themselves stay as they are.
                    ProfileStore.LastProfile = null;
                    _lastPickName = null;
                    SaveOrWarn();
                    RebuildNextFrame(menu);
                }));
        }

        private static void SaveOrWarn()
        {
            // Save returning false shows a modal, using ReadOnlyReason when it is set and
            // otherwise a message naming the file path.
            if (!ProfileStore.Save())
                ModalAlertController.PresentOkay("Profile Not Saved",
                    ProfileStore.ReadOnlyReason ?? "Mod Profiles could not write " + ProfileStore.FilePath + ". See Player.log for details.");
        }

        // Redraws the panel on the next frame, outside the current build.
        private static void RebuildNextFrame(ManageModsMenu menu)
        {
            try
            {
                // Unity can only start a coroutine on an active, enabled component, so a menu that
                // has closed is simply not redrawn.
                if (menu != null && menu.isActiveAndEnabled)
                    menu.StartCoroutine(RebuildLater(menu));
            }
            catch (Exception e)
            {
                ModProfilesMod.Log?.Error(e, "ModProfiles: could not schedule a redraw");
            }
        }

        private static IEnumerator RebuildLater(ManageModsMenu menu)
        {
            // Waiting one frame moves the rebuild out of the build or callback that asked for it;
            // the menu is checked again because it may have closed in between.
            yield return null;
            try
            {
                if (menu != null && menu.isActiveAndEnabled) _rebuildMethod.Invoke(menu, null);
            }
            catch (Exception e)
            {
                ModProfilesMod.Log?.Error(e, "ModProfiles: redraw failed");
            }
        }
    }
}
