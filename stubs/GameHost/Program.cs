/*
 * A plain stand-in for the game's screen, not the game's code: it prints Manage Mods and the open
 * modal, and takes the player's clicks as typed commands, one a line.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UI.Builder;
using UI.Common;
using UI.ModSelection;

namespace GameHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: GameHost GAMEFOLDER [IDENTIFIER ...]");
                return 2;
            }
            var game = new GameSession(Path.GetFullPath(args[0]), args.Skip(1).ToList());
            game.LoadMods();
            game.OpenMenu();
            var screen = Screen(game.Menu);
            Console.WriteLine(screen);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                if (Console.IsInputRedirected) Console.WriteLine("> " + line);
                if (line == "quit") break;
                var refusal = Run(game.Menu, line);
                if (refusal != null)
                {
                    Console.WriteLine(refusal);
                    continue;
                }
                game.Menu.RunFrame();
                var now = Screen(game.Menu);
                Console.WriteLine(now == screen ? "(nothing changed)" : now);
                screen = now;
            }
            game.Unload();
            return 0;
        }

        /// <summary>Carries out one command; returns why it can't, or null when it was done.</summary>
        private static string Run(ManageModsMenu menu, string line)
        {
            var words = line.Split(' ', 2);
            var rest = words.Length > 1 ? words[1].Trim() : "";
            switch (words[0])
            {
                case "pick":
                    var dropdown = menu.Panel.Dropdown;
                    if (dropdown == null) return "There is no dropdown.";
                    if (!int.TryParse(rest, out var entry) || entry < 0 || entry >= dropdown.Options.Count) return "The dropdown has no entry " + rest + ".";
                    if (!dropdown.IsInteractable) return "The dropdown is off.";
                    dropdown.OnPick(entry);
                    return null;
                case "press":
                    var button = menu.Panel.Button(rest);
                    if (button == null) return "There is no button " + rest + ".";
                    if (!button.IsInteractable) return "The button " + rest + " is off.";
                    button.OnPress();
                    return null;
                case "answer":
                    if (ModalAlertController.Open == null) return "No modal is open.";
                    var answer = rest.Split(' ', 2);
                    return ModalAlertController.Answer(answer[0], answer.Length > 1 ? answer[1] : null) ? null : "The modal has no button " + answer[0] + ".";
                case "tick":
                case "untick":
                    return menu.Tick(rest, words[0] == "tick") ? null : "No installed mod is " + rest + ".";
                default:
                    return "Unknown command " + words[0] + " (pick N, press TITLE, answer BUTTON [TEXT], tick ID, untick ID, quit).";
            }
        }

        /// <summary>The panel, a row to a line, and the open modal.</summary>
        public static string Screen(ManageModsMenu menu)
        {
            var text = new StringBuilder("--- Manage Mods ---\n");
            foreach (var row in menu.Panel.Rows)
                text.AppendLine(string.Join("  ", row.Select(Show)));
            var modal = ModalAlertController.Open;
            if (modal != null)
            {
                text.AppendLine("=== " + modal.Title + " ===").AppendLine(modal.Message);
                if (modal.Input != null) text.AppendLine("Input: \"" + modal.Input + "\"");
                text.AppendLine(string.Join("  ", modal.Buttons.Select(b => "[" + b + "]")));
            }
            return text.ToString().TrimEnd();
        }

        private static string Show(PanelControl control)
        {
            var off = control.IsInteractable ? "" : " (off)";
            if (control.Options != null) return "<" + string.Join(" | ", control.Options.Select((o, i) => i + ": " + o)) + ">" + off;
            if (control.OnPress != null) return "[" + control.Text + off + "]";
            return control.Text;
        }
    }
}
