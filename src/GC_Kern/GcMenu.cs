/*
 * Builds the shared settings window. Each module fills GcMenuGroup objects with rows bound to
 * config entries through chained Main and Sub calls, and GcMenu draws every registered module,
 * ordered by Stufe, as a heading followed by its rows. Booleans get a toggle button, numbers get −
 * and + buttons, and any other value is shown as text. Each button click writes the entry's
 * BoxedValue and then rebuilds the whole list, so the new value shows at once. The menu key from
 * GcKern opens and closes the window and blocks game input while it is open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace GC.Shared
{
    /// <summary>Die Zeilen eines Mods im Menü: ein Hauptschalter (Main) und seine Unterzeilen (Sub).</summary>
    public sealed class GcMenuGroup
    {
        internal sealed class Row
        {
            public string Key = "";
            public ConfigEntryBase Entry = null!;
            public double Step;
            public string Unit = "";
            /// <summary>
            /// Null on a main row. On a sub row it points to the main row whose Visible and Blocked
            /// decide whether the sub row is drawn and editable.
            /// </summary>
            public Row? Main;
            public Func<bool>? Blocked;
            public string? BlockedBy;
            public Func<bool>? Visible;
        }

        internal readonly Func<string, string> Label;
        internal readonly List<Row> Rows = new List<Row>();
        /// <summary>
        /// The most recent Main row, which Sub attaches to. A Sub called before any Main therefore
        /// has no main row and is drawn unindented as a row of its own.
        /// </summary>
        private Row? main;

        internal GcMenuGroup(Func<string, string> label) { Label = label; }

        /// <summary>Ein Schalter; gesperrt, solange blocked das eigenständige Mod meldet, versteckt, solange visible nein sagt.</summary>
        public GcMenuGroup Main(string key, ConfigEntry<bool> entry, Func<bool>? blocked = null, string? blockedBy = null,
            ConfigEntryBase? value = null, double step = 0, string unit = "", Func<bool>? visible = null)
        {
            main = new Row { Key = key, Entry = entry, Blocked = blocked, BlockedBy = blockedBy, Visible = visible };
            Rows.Add(main);
            // A given value is added as a sub row under the same key, so a switch and its value
            // are labelled from one key.
            return value != null ? Sub(key, value, step, unit) : this;
        }

        /// <summary>Eine Unterzeile: Schalter, Zahl mit −/+ oder angezeigte Taste.</summary>
        public GcMenuGroup Sub(string key, ConfigEntryBase entry, double step = 0, string unit = "")
        {
            Rows.Add(new Row { Key = key, Entry = entry, Step = step, Unit = unit, Main = main });
            return this;
        }
    }

    /// <summary>Das Einstellungsmenü: ein Fenster mit allen Modulen nach Stufe, die Taste öffnet und schließt es.</summary>
    internal static class GcMenu
    {
        private static GameObject? window;
        private static Text header = null!;
        private static RectTransform content = null!;

        internal static bool IsOpen => window != null && window.activeSelf;

        internal static void Update()
        {
            // Down ignores the key while chat or a text field has focus, so typing the key into
            // chat does not toggle the menu.
            if (!Gc.Down(GcKern.MenuKey)) return;
            if (IsOpen)
            {
                // Closing only hides the window; the same object is reused on the next open.
                window!.SetActive(false);
                GUIManager.BlockInput(false);
                return;
            }
            // Built once, on the first open; header and body come back through the ref parameters.
            if (window == null)
            {
                RectTransform body = null!;
                window = GcUi.CreateWindow("GC_Kern_Menu", 900f, 720f, ref header, ref body);
                content = GcUi.CreateScroll(body, 840f, 600f);
            }
            header.text = GcLoc.Get("gck_title");
            window.SetActive(true);
            GUIManager.BlockInput(true);
            // Rebuilt on every open, so values changed while the window was closed are shown.
            Refresh();
        }

        private static void Refresh()
        {
            // Each refresh removes all previous rows and builds them anew.
            GcUi.ClearChildren(content);
            // OrderBy is a stable sort, so modules with equal Stufe keep their registration order.
            foreach (GcModule module in GcKern.Modules.OrderBy(m => m.Info.Stufe))
            {
                string state = module.IsOn() ? "" : "  (" + GcLoc.Get("gck_off") + ")";
                GcUi.CreateLabel(GcUi.CreateRow(content, 36f), $"{module.Info.Name} {module.Info.Version}{state}", Vector2.zero, Vector2.one,
                    new Vector2(4f, 0f), Vector2.zero, 24, TextAnchor.LowerLeft, GUIManager.Instance.ValheimOrange, true);
                foreach (GcMenuGroup group in module.Groups)
                    foreach (GcMenuGroup.Row row in group.Rows)
                        Show(group, row);
            }
        }

        private static void Show(GcMenuGroup group, GcMenuGroup.Row row)
        {
            // Sub rows take visibility and blocking from their main row, so hiding or blocking a
            // switch hides or freezes its whole group.
            GcMenuGroup.Row main = row.Main ?? row;
            if (main.Visible != null && !main.Visible()) return;
            bool blocked = main.Blocked != null && main.Blocked();
            string label = (row.Main != null ? "    " : "") + group.Label(row.Key) + ": ";
            RectTransform line = GcUi.CreateRow(content, 40f);
            object value = row.Entry.BoxedValue;
            if (value is bool on)
            {
                label += GcLoc.Get(on ? "gck_on" : "gck_off");
                // on is captured when the row is drawn. The click writes its negation, and the
                // refresh that follows redraws the row with the new value.
                if (!blocked) Button(line, GcLoc.Get("gck_toggle"), -72f, () => row.Entry.BoxedValue = !on);
            }
            else if (value is int || value is float || value is double)
            {
                // Invariant culture with at most two decimals: 2.5 shows as 2.5, 3 as 3 and 1.333
                // as 1.33, followed by the unit.
                label += Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("0.##", CultureInfo.InvariantCulture) + row.Unit;
                if (!blocked)
                {
                    Button(line, "−", -132f, () => Step(row, -1));
                    Button(line, "+", -52f, () => Step(row, 1));
                }
            }
            else
            {
                label += value;
            }
            // The blocked note goes only on the main row; its sub rows just lose their buttons.
            if (blocked && row.Main == null) label += "  " + GcLoc.Get("gck_blocked", main.BlockedBy ?? "");
            GcUi.CreateLabel(line, label, Vector2.zero, Vector2.one, new Vector2(12f, 0f), new Vector2(-280f, 0f), 19, TextAnchor.MiddleLeft, null, false);
        }

        /// <summary>
        /// Buttons are anchored to the right edge at offset x. Single-character labels such as −
        /// and + are 70 wide, longer labels 140.
        /// </summary>
        private static void Button(RectTransform line, string text, float x, Action action)
            => GcUi.CreateButton(line, text, new Vector2(1f, 0.5f), new Vector2(x, 0f), text.Length > 1 ? 140f : 70f, 34f, () =>
            {
                action();
                Refresh();
            });

        // Um einen Schritt weiter; die Grenzen des Eintrags gelten.
        private static void Step(GcMenuGroup.Row row, int direction)
        {
            double now = Convert.ToDouble(row.Entry.BoxedValue, CultureInfo.InvariantCulture);
            // Rounding to four places drops binary noise, so 0.1 plus 0.2 gives 0.3. For example,
            // value 1.5 with step 0.25 and direction −1 gives 1.25. With Step 0, the default for
            // rows added without a step, the value does not change.
            double next = Math.Round(now + direction * row.Step, 4);
            // Converts back to the entry's own type. For an int entry, Convert rounds halves to
            // even: 2 plus a step of 0.5 gives 2.5, which is stored as 2.
            row.Entry.BoxedValue = Convert.ChangeType(next, row.Entry.SettingType, CultureInfo.InvariantCulture);
        }
    }
}
