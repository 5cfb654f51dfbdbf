// Stand-in for the engine's player executable, its screen and its input devices: runs the game's
// frames about 60 times a second and takes the player's typed commands from standard input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;

namespace Player
{
    static class Program
    {
        const double FrameSeconds = 1.0 / 60.0;

        static readonly ConcurrentQueue<string> typed = new ConcurrentQueue<string>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double resumeAt;
        static int resumeFrames;

        static int Main()
        {
            EngineHost.Boot(typeof(Selbevan.Client.SelbevanApp).Assembly);
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) typed.Enqueue(line);
            }) { IsBackground = true, Name = "typed commands" };
            reader.Start();

            double next = clock.Elapsed.TotalSeconds;
            while (!EngineHost.QuitRequested)
            {
                RunCommands();
                if (EngineHost.QuitRequested) break;
                EngineHost.RunFrame();
                if (resumeFrames > 0) resumeFrames--;
                next += FrameSeconds;
                double now = clock.Elapsed.TotalSeconds;
                if (next > now) Thread.Sleep(TimeSpan.FromSeconds(next - now));
                else next = now;
            }
            return EngineHost.ExitCode;
        }

        // Commands run between frames; all but show let at least one frame pass before the next.
        static void RunCommands()
        {
            if (padPressed) { InputSystem.QueueStateEvent(pad, default(GamepadState)); padPressed = false; }
            while (resumeFrames == 0 && clock.Elapsed.TotalSeconds >= resumeAt && typed.TryDequeue(out var line))
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.Out.WriteLine("> " + line);
                int space = line.IndexOf(' ');
                string verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
                string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
                resumeFrames = 1;
                switch (verb)
                {
                    case "show": Show(); resumeFrames = 0; break;
                    case "click": Click(rest); break;
                    case "type": Type(rest); break;
                    case "key": PressKeys(rest, 0); resumeFrames = 2; break;
                    case "hold": Hold(rest); break;
                    case "tap": Tap(rest); resumeFrames = 2; break;
                    case "pad": Pad(rest); resumeFrames = 2; break;
                    case "wait": Wait(rest); break;
                    case "quit": Application.Quit(0); return;
                    default: Console.Out.WriteLine("unknown command: " + verb + " (show, click, type, key, hold, tap, pad, wait, quit)"); resumeFrames = 0; break;
                }
            }
        }

        // -- the screen --------------------------------------------------------------------------

        // Elements a player can see, in tree order: hidden and display:none ones are skipped with
        // everything inside them. A scroll view lists its content.
        static IEnumerable<(VisualElement element, int depth)> Visible()
        {
            foreach (var panel in PanelHost.Panels)
                foreach (var child in panel.visualTree.Children())
                    foreach (var item in Visible(child, 0))
                        yield return item;
        }

        static IEnumerable<(VisualElement, int)> Visible(VisualElement e, int depth)
        {
            if (e.resolvedStyle.display == DisplayStyle.None || e.resolvedStyle.visibility == Visibility.Hidden) yield break;
            yield return (e, depth);
            foreach (var child in e.Children())
                foreach (var item in Visible(child, depth + 1))
                    yield return item;
        }

        // The elements of the last show, by the index it printed.
        static readonly List<VisualElement> shown = new List<VisualElement>();

        static void Show()
        {
            var sb = new StringBuilder();
            shown.Clear();
            foreach (var (e, depth) in Visible())
            {
                sb.Append(("[" + shown.Count + "]").PadRight(7)).Append(' ', depth * 2).Append(Describe(e)).Append('\n');
                shown.Add(e);
            }
            Console.Out.Write(sb.Length > 0 ? sb.ToString() : "(no visible elements)\n");
        }

        static string Describe(VisualElement e)
        {
            var sb = new StringBuilder(e.GetType().Name);
            if (e.name.Length > 0) sb.Append(" #").Append(e.name);
            foreach (var c in e.GetClasses()) sb.Append(" .").Append(c);
            if (e is TextElement t && t.text.Length > 0) sb.Append(' ').Append(Quote(t.text));
            if (e is TextField field)
            {
                if (!string.IsNullOrEmpty(field.label)) sb.Append(" label ").Append(Quote(field.label));
                if (!string.IsNullOrEmpty(field.textEdition.placeholder)) sb.Append(" placeholder ").Append(Quote(field.textEdition.placeholder));
                sb.Append(" = ").Append(Quote(field.isPasswordField ? new string('*', field.value.Length) : field.value));
            }
            else if (e is Slider slider) sb.Append(" = ").Append(slider.value.ToString(CultureInfo.InvariantCulture));
            if (!e.enabledInHierarchy) sb.Append(" (disabled)");
            return sb.ToString();
        }

        static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"";

        static readonly Regex Tags = new Regex("<[^>]*>");

        static bool Says(VisualElement e, string words)
        {
            if (words.StartsWith("#") && e.name == words.Substring(1)) return true;
            if (e is TextField f && !string.IsNullOrEmpty(f.label) && Same(f.label, words)) return true;
            if (!(e is TextElement t) || t.text.Length == 0) return false;
            return Same(t.text, words) || Same(Tags.Replace(t.text, ""), words);
        }

        static bool Within(VisualElement e, VisualElement outer)
        {
            for (; e != null; e = e.parent) if (e == outer) return true;
            return false;
        }

        static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

        static readonly Regex Ordinal = new Regex(@"^(.*\S)\s+@([1-9][0-9]*)$");
        static readonly Regex Index = new Regex(@"^\[([0-9]{1,9})\]\s*");

        // "[N]": the element that the last show printed with index N; where a redraw has replaced
        // it since, the element now in its place.
        static VisualElement Pointed(Match index)
        {
            int n = int.Parse(index.Groups[1].Value);
            if (n < shown.Count && shown[n].panel != null) return shown[n];
            return Visible().Select(v => v.element).ElementAtOrDefault(n);
        }

        // A click lands on the element, or on the nearest one around it that takes the pointer
        // (a panel's or document's root does not count). "click WORDS @N" takes the N-th element
        // that says the words, where several on one screen do (a row's button and the form it opens);
        // "click [N]" the element that the last show printed with index N.
        static void Click(string words)
        {
            var index = Index.Match(words);
            VisualElement found = index.Success ? Pointed(index) : Find(words);
            if (found == null)
            {
                Console.Out.WriteLine("nothing to click: " + words);
                return;
            }
            var target = found;
            while (target != null && target.pickingMode == PickingMode.Ignore) target = target.parent;
            if (target == null || target.parent == null || target.parent.parent == null) target = found;
            Console.Out.WriteLine("clicked " + Describe(target));
            PanelHost.Click(target);
        }

        static VisualElement Find(string words)
        {
            int nth = 1;
            var ordinal = Ordinal.Match(words);
            if (ordinal.Success) { words = ordinal.Groups[1].Value; nth = int.Parse(ordinal.Groups[2].Value); }
            // Text and names first; an icon button is found by its tooltip when nothing says the words.
            // Inside an open modal scrim, its own elements win over those beneath it.
            VisualElement modal = null;
            var matches = new List<VisualElement>();
            foreach (var (e, _) in Visible())
            {
                if (e.ClassListContains("k-scrim")) modal = e;
                if (e.enabledInHierarchy && Says(e, words)) matches.Add(e);
            }
            if (matches.Count == 0)
                foreach (var (e, _) in Visible())
                    if (e.enabledInHierarchy && !string.IsNullOrEmpty(e.tooltip) && Same(e.tooltip, words)) matches.Add(e);
            if (modal != null && matches.Exists(e => Within(e, modal))) matches.RemoveAll(e => !Within(e, modal));
            return matches.Count >= nth ? matches[nth - 1] : null;
        }

        // type FIELD WORDS: the field by its label, placeholder or #name; a label of several
        // words can be quoted, else the shortest leading words that name a field are taken; "[N]"
        // the field that the last show printed with index N.
        static void Type(string rest)
        {
            var index = Index.Match(rest);
            if (index.Success && Pointed(index) is TextField pointed) { Fill(pointed, rest.Substring(index.Length)); return; }
            if (rest.StartsWith("\"") && rest.IndexOf('"', 1) > 0)
            {
                int end = rest.IndexOf('"', 1);
                var field = FindField(rest.Substring(1, end - 1));
                if (field != null) { Fill(field, rest.Substring(end + 1).Trim()); return; }
            }
            else
            {
                var parts = rest.Split(' ');
                for (int n = 1; n <= parts.Length; n++)
                {
                    var name = string.Join(" ", parts, 0, n);
                    var field = FindField(name);
                    if (field == null) continue;
                    Fill(field, string.Join(" ", parts, n, parts.Length - n));
                    return;
                }
            }
            Console.Out.WriteLine("no text field: " + rest);
        }

        static TextField FindField(string name)
        {
            foreach (var (e, _) in Visible())
            {
                if (!(e is TextField f) || !f.enabledInHierarchy) continue;
                if (name.StartsWith("#") ? f.name == name.Substring(1)
                    : Same(f.label ?? "", name) || Same(f.textEdition.placeholder ?? "", name)) return f;
            }
            return null;
        }

        static void Fill(TextField field, string text)
        {
            PanelHost.Type(field, text);
            Console.Out.WriteLine("typed into " + Describe(field));
        }

        // -- keys, mouse and time ------------------------------------------------------------------

        static readonly Dictionary<string, Key> Aliases = new Dictionary<string, Key>(StringComparer.OrdinalIgnoreCase)
        {
            ["Esc"] = Key.Escape, ["Return"] = Key.Enter, ["Ctrl"] = Key.LeftCtrl, ["Control"] = Key.LeftCtrl,
            ["Shift"] = Key.LeftShift, ["Alt"] = Key.LeftAlt, ["Cmd"] = Key.LeftCommand, ["Command"] = Key.LeftCommand,
            ["Up"] = Key.UpArrow, ["Down"] = Key.DownArrow, ["Left"] = Key.LeftArrow, ["Right"] = Key.RightArrow,
        };

        // A key name as the Input System names it (Escape, Enter, Tab, W, Digit1...), or a chord
        // such as Ctrl+K.
        static bool ParseKeys(string names, List<Key> keys)
        {
            foreach (var part in names.Split('+'))
            {
                var name = part.Trim();
                if (name.Length == 1 && char.IsDigit(name[0])) name = "Digit" + name;
                if (Aliases.TryGetValue(name, out var alias)) keys.Add(alias);
                else if (Enum.TryParse(name, true, out Key key) && key != Key.None && !int.TryParse(name, out _)) keys.Add(key);
                else
                {
                    Console.Out.WriteLine("no such key: " + part);
                    return false;
                }
            }
            return keys.Count > 0;
        }

        static void PressKeys(string names, double seconds)
        {
            var keys = new List<Key>();
            if (!ParseKeys(names, keys)) return;
            foreach (var k in keys) InputFeed.Press(k, seconds);
        }

        static void Hold(string rest)
        {
            int space = rest.LastIndexOf(' ');
            if (space < 0 || !double.TryParse(rest.Substring(space + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
            {
                Console.Out.WriteLine("hold NAME SECONDS");
                return;
            }
            PressKeys(rest.Substring(0, space), seconds);
        }

        // Screen coordinates as the Input System has them: the origin at the bottom left.
        static void Tap(string rest)
        {
            var parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2
                || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
            {
                Console.Out.WriteLine("tap X Y");
                return;
            }
            InputFeed.Tap(new Vector2(x, y));
        }

        static Gamepad pad;
        static bool padPressed;

        // pad CONTROL: a gamepad control by its Input System name (buttonSouth, start, dpad/up,
        // leftTrigger, leftStickPress...), pressed for a frame; the first one plugs the gamepad in.
        static void Pad(string name)
        {
            var member = Regex.Replace(name, "^button|/|Press$", "", RegexOptions.IgnoreCase);
            if (!Enum.TryParse(member, true, out GamepadButton button) || int.TryParse(member, out _))
            {
                Console.Out.WriteLine("no such pad control: " + name);
                return;
            }
            pad ??= InputSystem.AddDevice<Gamepad>();
            InputSystem.QueueStateEvent(pad, default(GamepadState).WithButton(button));
            padPressed = true;
        }

        static void Wait(string rest)
        {
            if (!double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
            {
                Console.Out.WriteLine("wait SECONDS");
                return;
            }
            resumeAt = clock.Elapsed.TotalSeconds + seconds;
        }
    }
}
