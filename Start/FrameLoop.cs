/*
 * Drives the engine one frame at a time while taking typed commands from a TypedInput, turning
 * each into simulated keys, pointer moves, UI actions or a text dump of the screen. Run gives
 * waiting lines priority: each is executed before any further frame, and only when none is waiting
 * does a single frame step. Most handlers end with Step so the game observes the change; screen
 * and help only write to the output writer. Pacing keeps a due time on a stopwatch so frames
 * follow the engine's frame length. Parsing and lookup errors are reported to standard error with
 * the line counter, and that command is skipped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Conflux.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Conflux.Start
{
    /// <summary>
    /// The player loop, one frame at a time, with the typed commands in between. Every command but
    /// <c>screen</c> and <c>help</c> lets at least one frame pass so the game sees it.
    /// </summary>
    public sealed class FrameLoop
    {
        /// <summary>
        /// Printed by the help command; it describes the grammar Run accepts, so a change to a
        /// command belongs here too.
        /// </summary>
        public const string Help =
            "press KEY [N]   key or mouse button down for N frames (1), then up\n" +
            "hold KEY        key or mouse button down until released\n" +
            "release KEY     key or mouse button up\n" +
            "pointer X Y     the pointer to screen pixel X Y (origin bottom-left)\n" +
            "wait [N]        N frames (1); without N, until the game quits\n" +
            "click TEXT      the UI element with this name or text\n" +
            "type TEXT       text into the focused field (or the one field on screen)\n" +
            "set NAME VALUE  a toggle, dropdown, slider or text field by name or label\n" +
            "screen          the text of every displayed UI element, by layer\n" +
            "focus on|off    the window gains or loses the focus\n" +
            "page N          the UI kit's page N (from 0)\n" +
            "KEY: a control name (w, space, escape, leftButton, rightButton ...) or a path (<Keyboard>/w).";

        // Short names for the mouse buttons and escape.
        static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["lmb"] = "leftButton", ["rmb"] = "rightButton", ["mmb"] = "middleButton", ["esc"] = "escape",
        };

        readonly TypedInput _input;
        readonly TextWriter _out;
        /// <summary>
        /// _due is the stopwatch second at which the next paced frame may begin; _line counts every
        /// line taken from input, comments included, for error messages.
        /// </summary>
        readonly Stopwatch _clock = Stopwatch.StartNew();
        double _due;
        int _line;

        public FrameLoop(TypedInput input, TextWriter output)
        {
            _input = input;
            _out = output;
        }

        /// <summary>Frames follow the wall clock at the engine's frame length; off, they run as fast as they can.</summary>
        public bool Paced { get; set; } = true;

        /// <summary>
        /// Runs until the game quits, or until the typed input ends (then one last frame); shuts the
        /// engine down and answers the game's exit code.
        /// </summary>
        public int Run()
        {
            while (!EngineHost.QuitRequested)
            {
                // The continue skips the frame, so several buffered lines run back to back, each
                // advancing only the frames its command steps.
                if (_input.TryTake(out string line))
                {
                    _line++;
                    Execute(line);
                    continue;
                }
                // Ended is sampled before the frame, so once input has ended and no line is left,
                // exactly one more frame runs before the loop stops.
                bool ended = _input.Ended;
                Step();
                if (ended) break;
            }
            EngineHost.Shutdown();
            return EngineHost.ExitCode;
        }

        /// <summary>One frame, paced to the wall clock when <see cref="Paced"/>.</summary>
        public void Step()
        {
            if (EngineHost.QuitRequested) return;
            if (Paced)
            {
                double now = _clock.Elapsed.TotalSeconds;
                if (_due > now) Thread.Sleep(TimeSpan.FromSeconds(_due - now));
                // With a frame length of 0.0167 s, now = 1.000 and _due = 1.010, it sleeps 0.010 s
                // and sets _due to 1.0267; when behind, say now = 1.05, it does not sleep and _due
                // becomes 1.0667, so lost time is not made up with a burst of frames.
                _due = Math.Max(_due, now) + EngineHost.FrameSeconds;
            }
            EngineHost.Step();
        }

        void Steps(int frames)
        {
            // A count of 0 steps nothing; a quit request ends the run of frames early.
            for (int i = 0; i < frames && !EngineHost.QuitRequested; i++) Step();
        }

        /// <summary>Runs one typed command; a bad one is reported and skipped.</summary>
        public void Execute(string line)
        {
            List<string> words = Split(line);
            // Blank lines and lines starting with # are skipped, though Run has already counted
            // them in _line.
            if (words.Count == 0 || words[0].StartsWith("#")) return;
            try
            {
                // Only the command word is lowercased; arguments keep their case, which matters
                // for click text, key paths and focus.
                Run(words[0].ToLowerInvariant(), words.GetRange(1, words.Count - 1));
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is InvalidOperationException)
            {
                // The filter above catches only argument, format and invalid-operation errors;
                // other exception types leave Execute.
                Console.Error.WriteLine($"start: line {_line}: {line.Trim()}: {e.Message}");
            }
        }

        void Run(string command, List<string> args)
        {
            switch (command)
            {
                case "press":
                    Need(args, 1, 2);
                    string key = Key(args[0]);
                    InputHost.Press(key);
                    // For example, press w 3 holds w for three frames, then releases it and steps
                    // once more, so the game sees the release: four frames in all.
                    Steps(args.Count > 1 ? Count(args[1]) : 1);
                    InputHost.Release(key);
                    Step();
                    return;
                case "hold":
                    Need(args, 1, 1);
                    InputHost.Press(Key(args[0]));
                    Step();
                    return;
                case "release":
                    Need(args, 1, 1);
                    InputHost.Release(Key(args[0]));
                    Step();
                    return;
                case "pointer":
                    Need(args, 2, 2);
                    InputHost.MovePointer(new Vector2(Number(args[0]), Number(args[1])));
                    Step();
                    return;
                case "wait":
                    Need(args, 0, 1);
                    // Without a count this never returns until the game quits, so input lines
                    // after it are not read.
                    if (args.Count == 0) while (!EngineHost.QuitRequested) Step();
                    else Steps(Count(args[0]));
                    return;
                case "click":
                    // All arguments are joined with single spaces, so multi-word text needs no
                    // quotes.
                    if (!UIHost.Click(Text(args))) throw new ArgumentException("no displayed element has this name or text");
                    Step();
                    return;
                case "type":
                    if (!UIHost.Type(Text(args)))
                    {
                        // As a click into it would, the one field on screen takes the focus.
                        TextField field = OnlyField() ?? throw new ArgumentException("no field has the focus");
                        field.Focus();
                        UIHost.Type(Text(args));
                    }
                    Step();
                    return;
                case "set":
                    Need(args, 2, 2);
                    // Name and value are one word each, so a label or value containing spaces must
                    // be double-quoted to stay one word after Split.
                    if (!UIHost.SetValue(args[0], args[1])) throw new ArgumentException("no displayed control has this name or label");
                    Step();
                    return;
                case "screen":
                    Need(args, 0, 0);
                    // No frame passes here, so repeated screen commands print the same frame.
                    _out.Write(Screen());
                    _out.Flush();
                    return;
                case "focus":
                    Need(args, 1, 1);
                    // Arguments are not lowercased, so only lowercase on or off is accepted.
                    if (args[0] != "on" && args[0] != "off") throw new ArgumentException("takes on or off");
                    EngineHost.SetFocus(args[0] == "on");
                    Step();
                    return;
                case "page":
                    Need(args, 1, 1);
                    UiKitView kit = UnityEngine.Object.FindAnyObjectByType<UiKitView>()
                        ?? throw new InvalidOperationException("no UI kit in this scene (CONFLUX_UI_KIT=1 opens it)");
                    // A non-numeric page raises FormatException, which Execute reports.
                    kit.Show(int.Parse(args[0]));
                    Step();
                    return;
                case "help":
                    _out.WriteLine(Help);
                    return;
                default:
                    throw new ArgumentException("unknown command (help lists them)");
            }
        }

        /// <summary>The screen as text: the UI documents by layer, then what OnGUI drew.</summary>
        public static string Screen()
        {
            var text = new StringBuilder();
            // The header reads, for example, "-- frame 120, scene Hub".
            text.Append("-- frame ").Append(Time.frameCount).Append(", scene ").Append(SceneManager.GetActiveScene().name).Append('\n');
            text.Append(UIHost.ScreenText());
            if (EngineHost.GuiText.Count > 0)
            {
                text.Append("== OnGUI\n");
                // An entry's line breaks become " / ", so each drawn text stays on a single output
                // line.
                foreach (string drawn in EngineHost.GuiText) text.Append(drawn.Replace("\n", " / ")).Append('\n');
            }
            return text.ToString();
        }

        // With no field focused, typing goes to the text field on screen when there is just one
        // (a field without a name or label, such as the party code's, can't be clicked by text).
        static TextField OnlyField()
        {
            TextField only = null;
            int count = 0;
            foreach (UIDocument document in UnityEngine.Object.FindObjectsByType<UIDocument>())
                if (document.rootVisualElement != null)
                    document.rootVisualElement.Query<TextField>().ForEach(field =>
                    {
                        if (!Shown(field)) return;
                        only = field;
                        count++;
                    });
            // Visible fields are counted across every UI document; zero, or two or more, gives
            // null, and type then reports that no field has the focus.
            return count == 1 ? only : null;
        }

        static bool Shown(VisualElement element)
        {
            // Walking up the ancestors, any one with display none, hidden visibility or opacity
            // below 0.01 hides the element; it must also be attached to a panel.
            for (VisualElement e = element; e != null; e = e.parent)
                if (e.resolvedStyle.display == DisplayStyle.None || e.resolvedStyle.visibility == Visibility.Hidden || e.resolvedStyle.opacity < 0.01f)
                    return false;
            return element.panel != null;
        }

        static void Need(List<string> args, int least, int most)
        {
            if (args.Count < least || args.Count > most)
                throw new ArgumentException(least == most ? $"takes {least} argument(s)" : $"takes {least} to {most} arguments");
        }

        /// <summary>
        /// The lookup ignores case; any other name, such as w or &lt;Keyboard&gt;/w, passes to
        /// InputHost unchanged.
        /// </summary>
        static string Key(string name) => Aliases.TryGetValue(name, out string control) ? control : name;

        static int Count(string word)
        {
            int n = int.Parse(word);
            if (n < 0) throw new ArgumentException("a count is 0 or more");
            return n;
        }

        /// <summary>
        /// The invariant culture makes "12.5" parse the same whatever the machine's locale.
        /// </summary>
        static float Number(string word) => float.Parse(word, System.Globalization.CultureInfo.InvariantCulture);

        static string Text(List<string> args)
        {
            if (args.Count == 0) throw new ArgumentException("needs a text");
            return string.Join(" ", args);
        }

        // Words split at spaces; a double-quoted part is one word.
        static List<string> Split(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line.Trim())
            {
                // A quote toggles the mode and marks the word as present, so "" yields an empty
                // word and a"b c"d yields the single word ab cd; only spaces split, not tabs.
                if (c == '"') { quoted = !quoted; any = true; continue; }
                if (c == ' ' && !quoted)
                {
                    if (any) words.Add(word.ToString());
                    word.Clear();
                    any = false;
                    continue;
                }
                word.Append(c);
                any = true;
            }
            // The last word has no trailing space, so it is added here; for click "Start run" now
            // the words are click, Start run and now.
            if (any) words.Add(word.ToString());
            return words;
        }
    }
}
