/*
 * A plain stand-in for the game's Manage Mods panel, not the game's code: the player's ticks, their
 * resolution, and a panel that lists each installed mod. It has no Apply.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Game.Messages.Snapshot;
using Model.Database;
using UI.Builder;
using UnityEngine;

namespace UI.ModSelection
{
    public sealed class ModSelectionController
    {
        private readonly List<string> _openedSelected, _openedDisabled;

        public ModSelectionController(IEnumerable<string> selected, IEnumerable<string> disabledBuiltins)
        {
            _openedSelected = selected.ToList();
            _openedDisabled = disabledBuiltins.ToList();
            Revert();
        }

        public HashSet<string> UserSelectedMods { get; } = new HashSet<string>();
        public HashSet<string> UserDisabledBuiltinMods { get; } = new HashSet<string>();
        public ModSelectionResult CachedResult { get; private set; }
        /// <summary>The ticked mods that can't be enabled, in one line; null when none.</summary>
        public string RefusalNotice { get; private set; }

        public void Recompute()
        {
            CachedResult = AssetPackManager.Shared.ComputeModSelection(UserSelectedMods, UserDisabledBuiltinMods);
            var refused = CachedResult.ModStates.Where(s => s.RefusalReason != null && UserSelectedMods.Contains(s.Identifier))
                .Select(s => s.Name + " (" + s.RefusalReason + ")").ToList();
            RefusalNotice = refused.Count == 0 ? null : "Can't enable: " + string.Join("; ", refused);
        }

        public ModSelectionConfig ToRecordedConfig() => new ModSelectionConfig
        {
            Entries = UserSelectedMods.Select(id => new ModVersionEntry { Identifier = id, Enabled = true })
                .Concat(UserDisabledBuiltinMods.Select(id => new ModVersionEntry { Identifier = id, Enabled = false })).ToList(),
        };

        /// <summary>Puts back the ticks the menu opened with.</summary>
        public void Revert()
        {
            UserSelectedMods.Clear();
            UserSelectedMods.UnionWith(_openedSelected);
            UserDisabledBuiltinMods.Clear();
            UserDisabledBuiltinMods.UnionWith(_openedDisabled);
            Recompute();
        }
    }

    public sealed class ManageModsMenu : MonoBehaviour
    {
        private ModSelectionController _controller;
#pragma warning disable CS0169 // read by the mod through reflection; always false, the stand-in has no Apply
        private bool _applying;
#pragma warning restore CS0169

        /// <summary>The panel as last built.</summary>
        public UIPanelBuilder Panel { get; private set; }

        public void Open(ModSelectionController controller)
        {
            _controller = controller;
            // Setting isActiveAndEnabled directly works only because this stub's MonoBehaviour
            // gives it a setter; in Unity it is read-only and is true only while the GameObject is
            // active and the component is enabled.
            isActiveAndEnabled = true;
            RebuildPanel();
        }

        /// <summary>The player's own tick; unticking a built-in disables it. False when the mod isn't installed.</summary>
        public bool Tick(string identifier, bool ticked)
        {
            if (!AssetPackManager.Shared.AvailablePacks.TryGetValue(identifier, out var pack)) return false;
            if (pack.Info.Builtin)
            {
                if (ticked) _controller.UserDisabledBuiltinMods.Remove(identifier);
                else _controller.UserDisabledBuiltinMods.Add(identifier);
            }
            else if (ticked) _controller.UserSelectedMods.Add(identifier);
            else _controller.UserSelectedMods.Remove(identifier);
            _controller.Recompute();
            RebuildPanel();
            return true;
        }

        private void RebuildPanel()
        {
            var builder = new UIPanelBuilder();
            BuildPanelContent(builder);
            Panel = builder;
        }

        // Not inlined, so that a patch on it is reached from RebuildPanel.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuildPanelContent(UIPanelBuilder builder)
        {
            foreach (var state in _controller.CachedResult.ModStates)
            {
                var pack = AssetPackManager.Shared.AvailablePacks[state.Identifier];
                bool ticked = pack.Info.Builtin ? !_controller.UserDisabledBuiltinMods.Contains(state.Identifier) : _controller.UserSelectedMods.Contains(state.Identifier);
                builder.AddLabel((ticked ? "[x] " : "[ ] ") + state.Name + " (" + state.Identifier + ")" +
                    (pack.Info.Builtin ? " built-in" : "") + (pack.Scope == ModScope.Client ? " client-only" : "") +
                    (state.IsEnabled ? ": enabled" : state.RefusalReason != null ? ": refused, " + state.RefusalReason : ": off"));
            }
            if (_controller.RefusalNotice != null) builder.AddLabel(_controller.RefusalNotice);
        }
    }
}
