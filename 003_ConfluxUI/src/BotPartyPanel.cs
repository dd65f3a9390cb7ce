/*
 * Builds a collapsible panel where the online host sets the class and theme for companion seats 2
 * to 4. It reads state and writes changes only through the delegates given to the constructor. The
 * constructor builds one row per seat and calls Refresh. Button presses and SetExpanded also end
 * in Refresh, which rereads every seat and rewrites names, labels, colours and visibility. Changes
 * are sent through the select delegate only when canEdit returns true and the seat is present.
 * Otherwise the buttons are hidden and plain readouts show instead, and the whole panel hides when
 * no seat is present.
 */
using System;
using System.Collections.Generic;
using Conflux.Game;
using Conflux.Presentation;
using Conflux.Sim;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>Online-host controls for the companions that fill empty seats at
    /// departure.</summary>
    public sealed class BotPartyPanel : VisualElement
    {
        /// <summary>
        /// These arrays of five are indexed directly by seat number, so only slots 2 to 4 are ever
        /// filled and slots 0 and 1 stay null.
        /// </summary>
        readonly UnityEngine.UIElements.VisualElement[] _rows = new UnityEngine.UIElements.VisualElement[5];
        readonly Func<int, BotChoice> _choice;
        readonly Func<bool> _canEdit;
        /// <summary>
        /// Takes a seat, a requested class (-1 for random) and a theme; this panel ignores the bool
        /// it returns.
        /// </summary>
        readonly Func<int, int, BotTheme, bool> _select;
        readonly Func<int, string> _botName;
        readonly Label _note;
        readonly Label[] _names = new Label[5];
        readonly Label[] _blurbs = new Label[5];
        readonly KitButton[] _classes = new KitButton[5];
        readonly KitButton[] _builds = new KitButton[5];
        readonly Label[] _classReadouts = new Label[5];
        readonly Label[] _buildReadouts = new Label[5];
        readonly VisualElement _body;

        public BotPartyPanel(Func<int, BotChoice> choice, Func<bool> canEdit,
            Func<int, int, BotTheme, bool> select, Func<int, string> botName = null)
        {
            _choice = choice;
            _canEdit = canEdit;
            _select = select;
            _botName = botName
                ?? ((seat) => PlayerNames.BotName(1, seat, null));
            name = "bot-party";
            AddToClassList("bot-config");
            var header = new VisualElement();
            header.AddToClassList("bot-config-header");
            Add(header);
            var heading = MenuKit.Title("Companions");
            heading.AddToClassList("bot-config-title");
            header.Add(heading);
            // The toggle flips Expanded; the "Close" text set here is replaced by Refresh, which
            // shows "Open" while the panel starts collapsed.
            ToggleButton = MenuKit.ButtonFor("Close", () => SetExpanded(!Expanded));
            ToggleButton.AddToClassList("bot-config-close");
            header.Add(ToggleButton);
            _body = new ScrollView(ScrollViewMode.Vertical);
            Add(_body);
            // A shrink of 1 with a zero minimum height lets the scroll view get smaller than its
            // content inside the panel. It starts hidden to match Expanded being false.
            _body.style.flexShrink = 1f;
            _body.style.minHeight = 0f;
            _body.style.display = DisplayStyle.None;
            _note = MenuKit.Text("m-muted", "Empty seats fill at departure.");
            _note.AddToClassList("bot-config-note");
            _body.Add(_note);
            // Only bot seats are selectable.
            for (int seat = 2; seat <= 4; seat++)
            {
                // A C# for loop shares one variable across iterations, so without this copy every
                // handler would see the final value 5 instead of its own seat.
                int id = seat;
                var row = new VisualElement();
                row.name = $"bot-seat-{seat}";
                _rows[seat] = row;
                row.AddToClassList("bot-config-seat");
                _body.Add(row);
                _names[seat] = MenuKit.Text("m-label", "");
                _names[seat].AddToClassList("bot-config-name");
                row.Add(_names[seat]);
                _classes[seat] = MenuKit.ButtonFor("", () =>
                {
                    // Each press rereads the seat's request, so class numbers step 0 to 1, 1 to 2,
                    // 2 to -1, and -1 back to 0, while the requested theme is kept.
                    var current = _choice(id);
                    // After the last class comes -1, the random class.
                    if (_canEdit() && current.Present)
                        _select(id, current.RequestedClass == 2 ? -1 : current.RequestedClass + 1,
                            current.RequestedTheme);
                    // Refresh runs even when the change was refused, so the row still matches
                    // whatever the choice delegate now reports.
                    Refresh();
                });
                _builds[seat] = MenuKit.ButtonFor("", () => CycleTheme(id));
                // The class group is added to the row before the theme group, and the blurb comes
                // after both.
                _classReadouts[seat] = Choice(row, _classes[seat], "Class");
                _buildReadouts[seat] = Choice(row, _builds[seat], "Theme");
                _blurbs[seat] = MenuKit.Text("m-muted", "");
                _blurbs[seat].name = "bot-build-blurb";
                _blurbs[seat].AddToClassList("bot-config-blurb");
                row.Add(_blurbs[seat]);
            }
            Refresh();
        }

        public KitButton ToggleButton { get; }

        /// <summary>Whether the panel is expanded to its full menu.</summary>
        public bool Expanded { get; private set; }

        public void SetExpanded(bool expanded)
        {
            Expanded = expanded;
            _body.style.display = expanded ? DisplayStyle.Flex : DisplayStyle.None;
            Refresh();
        }

        /// <summary>A plain description of how a companion with this theme drafts.</summary>
        internal static string Blurb(BotTheme theme)
        {
            // The default arm covers BotTheme.None and any other value, giving the random-pick
            // description.
            return theme switch
            {
                BotTheme.SingleTarget => "Drafts for bosses and elites: focused damage on one enemy.",
                BotTheme.AreaClear => "Drafts for packs: wide bursts, zones and lingering burns.",
                BotTheme.CrowdControl => "Drafts to hold enemies in place: freezes, stuns and slows.",
                BotTheme.Support => "Drafts to protect the party: taunts, walls and shields.",
                _ => "Takes a theme the party lacks, then follows the cards it holds.",
            };
        }

        public void Refresh()
        {
            // Counts the present seats; the last step of the method hides the whole panel when
            // this stays 0.
            int shown = 0;
            bool edit = _canEdit();
            for (int seat = 2; seat <= 4; seat++)
            {
                var choice = _choice(seat);
                _rows[seat].style.display = choice.Present
                    ? DisplayStyle.Flex : DisplayStyle.None;
                if (choice.Present)
                {
                    shown++;
                    _names[seat].text = _botName(seat);
                    var loadout = choice.Loadout;
                    // The label shows the resolved loadout class, with a prefix when the request
                    // is random, for example "Random / Cryomancer".
                    string random = choice.RequestedClass < 0 ? "Random / " : "";
                    ShowChoice(_classes[seat], _classReadouts[seat], random + loadout.Class, edit);
                    // The theme readout and blurb follow the loadout's theme, not the requested
                    // theme.
                    ShowChoice(_builds[seat], _buildReadouts[seat], BotDraftPolicy.Title(loadout.Theme), edit);
                    _blurbs[seat].text = Blurb(loadout.Theme);
                    // Pyromancer rows get the fire ink, Cryomancer rows the frost ink, and any
                    // other class the storm ink.
                    _rows[seat].style.borderLeftColor = loadout.Class == ClassId.Pyromancer
                        ? UiPalette.Fire.Ink
                        : loadout.Class == ClassId.Cryomancer ? UiPalette.Frost.Ink : UiPalette.Storm.Ink;
                }
            }
            ToggleButton.Text = Expanded ? "Close" : "Open";
            _note.text = edit
                ? "Companions fill empty seats. " + (MobileInputMode.Enabled ? "Tap" : "Click") + " to cycle choices."
                : "The host chooses companions for empty seats.";
            style.display = shown > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>While editing it is a button you press; otherwise just the readout. Never both.</summary>
        static void ShowChoice(KitButton button, Label readout, string value, bool edit)
        {
            // The chained assignment gives the button and the readout the same text, so switching
            // edit mode shows the same value.
            button.Text = readout.text = value;
            button.SetEnabled(edit);
            button.style.display = edit ? DisplayStyle.Flex : DisplayStyle.None;
            readout.style.display = edit ? DisplayStyle.None : DisplayStyle.Flex;
        }

        /// <summary>A captioned choice button with a next marker; returns its read-only readout.</summary>
        static Label Choice(VisualElement row, KitButton button, string label)
        {
            var choice = new VisualElement();
            choice.AddToClassList("bot-config-choice");
            row.Add(choice);
            var caption = MenuKit.Text("m-muted", label);
            caption.AddToClassList("bot-config-caption");
            choice.Add(caption);
            button.AddToClassList("bot-config-value");
            choice.Add(button);
            button.tooltip = "Next " + label.ToLowerInvariant();
            var cycle = MenuKit.Text("bot-config-next", "›");
            // The marker ignores pointer picking, so clicks on it reach the button underneath.
            cycle.pickingMode = PickingMode.Ignore;
            button.Add(cycle);
            var readout = MenuKit.Text("bot-config-readout", "");
            choice.Add(readout);
            return readout;
        }

        /// <summary>Cycles one companion through the four themes and the random pick.</summary>
        void CycleTheme(int seat)
        {
            var current = _choice(seat);
            // Unlike the class handler, a refused press returns here without calling Refresh.
            if (!_canEdit() || !current.Present) return;
            // Moves the requested theme one step forward in enum order, wrapping Support back to
            // None, and keeps the requested class.
            var theme = current.RequestedTheme == BotTheme.Support ? BotTheme.None : current.RequestedTheme + 1;
            _select(seat, current.RequestedClass, theme);
            Refresh();
        }
    }
}
