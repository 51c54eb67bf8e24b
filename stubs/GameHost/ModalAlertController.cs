/*
 * A plain stand-in for the game's modal dialogs, not the game's code: it keeps the one open modal
 * until a button of it is answered.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UI.Common
{
    public static class ModalAlertController
    {
        /// <summary>An open modal: its text, its input field (null when it has none) and its buttons.</summary>
        public sealed class Modal
        {
            public string Title, Message, Input;
            public List<string> Buttons;
            internal Action<int, string> OnAnswer;
        }

        /// <summary>The open modal, or null.</summary>
        public static Modal Open { get; private set; }

        public static void PresentOkay(string title, string message, Action onOkay = null) =>
            Show(title, message, null, new[] { "OK" }, (index, text) => onOkay?.Invoke());

        public static void Present<T>(string title, string message, string input, IEnumerable<(T value, string title)> buttons, Action<(T, string)> onButton)
        {
            var list = buttons.ToList();
            Show(title, message, input ?? "", list.Select(b => b.title), (index, text) => onButton((list[index].value, text)));
        }

        public static void Present<T>(string title, string message, IEnumerable<(T value, string title)> buttons, Action<T> onButton)
        {
            var list = buttons.ToList();
            Show(title, message, null, list.Select(b => b.title), (index, text) => onButton(list[index].value));
        }

        private static void Show(string title, string message, string input, IEnumerable<string> buttons, Action<int, string> onAnswer) =>
            Open = new Modal { Title = title, Message = message, Input = input, Buttons = buttons.ToList(), OnAnswer = onAnswer };

        /// <summary>
        /// Presses a button of the open modal, with the text typed into its input (the field's own
        /// text when none is given): closes it, then calls its callback. False when no modal is
        /// open or it has no such button.
        /// </summary>
        public static bool Answer(string button, string text = null)
        {
            var modal = Open;
            int index = modal?.Buttons.IndexOf(button) ?? -1;
            if (index < 0) return false;
            Open = null;
            modal.OnAnswer(index, text ?? modal.Input);
            return true;
        }
    }
}
