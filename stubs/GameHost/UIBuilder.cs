/*
 * A plain stand-in for the game's panel builder, not the game's code: it records what is added,
 * in order and a row at a time, so that the program and the tests can show and press it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UI.Builder
{
    public interface IConfigurableElement
    {
        IConfigurableElement Width(float width);
        IConfigurableElement Disable(bool disabled);
    }

    /// <summary>One recorded label, dropdown or button.</summary>
    public sealed class PanelControl : RectTransform, IConfigurableElement
    {
        public string Text;                 // a label's text or a button's title
        public List<string> Options;        // a dropdown's entries
        public Action<int> OnPick;          // a dropdown's callback
        public Action OnPress;              // a button's callback

        public IConfigurableElement Width(float width) => this;

        public IConfigurableElement Disable(bool disabled)
        {
            IsInteractable = !disabled;
            return this;
        }
    }

    public static class RectTransformLayoutExtensions
    {
        public static RectTransform Width(this RectTransform rect, float width) => rect;

        public static RectTransform FlexibleWidth(this RectTransform rect, float flexibleWidth = 1f) => rect;

        public static RectTransform Interactable(this RectTransform rect, bool interactable)
        {
            rect.IsInteractable = interactable;
            return rect;
        }
    }

    public sealed class UIPanelBuilder
    {
        /// <summary>What was added, a row at a time: an HStack is one row, anything else a row of its own.</summary>
        public readonly List<List<PanelControl>> Rows = new List<List<PanelControl>>();
        private List<PanelControl> _row;

        private PanelControl Add(PanelControl control)
        {
            if (_row != null) _row.Add(control);
            else Rows.Add(new List<PanelControl> { control });
            return control;
        }

        public RectTransform AddLabel(string text) => Add(new PanelControl { Text = text });

        public RectTransform AddDropdown(List<string> options, int selected, Action<int> onSelected) =>
            Add(new PanelControl { Options = options, OnPick = onSelected });

        public IConfigurableElement AddButtonCompact(string title, Action action) =>
            Add(new PanelControl { Text = title, OnPress = action });

        public void HStack(Action<UIPanelBuilder> build)
        {
            var outer = _row;
            _row = new List<PanelControl>();
            Rows.Add(_row);
            try { build(this); }
            finally { _row = outer; }
        }

        public void Spacer(float height) { }

        public IEnumerable<PanelControl> Controls => Rows.SelectMany(row => row);

        /// <summary>The first dropdown, or null.</summary>
        public PanelControl Dropdown => Controls.FirstOrDefault(c => c.Options != null);

        /// <summary>The button with that title, or null.</summary>
        public PanelControl Button(string title) => Controls.FirstOrDefault(c => c.OnPress != null && c.Text == title);
    }
}
