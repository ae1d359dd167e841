/*
 * Holds every user-facing German text of the GC mods under a short key, grouped by a prefix per
 * area: gck_, gcl_, gclc_, gcss_, gctr_, and vpp_ for settings-menu rows. Get returns the text for
 * a key with its numbered placeholders filled from the arguments. A key absent from the table
 * comes back as the key itself, so a missing text shows on screen instead of failing.
 */
using System.Collections.Generic;

namespace GC.Shared
{
    /// <summary>Die Texte aller GC-Mods, deutsch; {0}.. werden mit den Argumenten gefüllt.</summary>
    public static class GcLoc
    {
        /// <summary>
        /// Keys are compared ordinally and case-sensitively, so callers must spell them exactly.
        /// The entries use index initializers, which assign through the indexer, so a repeated key
        /// would not throw but silently keep the later text. The color and b tags are Unity rich
        /// text and only render as markup where the receiving text component has rich text enabled.
        /// Texts with {0} or {1} need at least that many arguments from the caller.
        /// </summary>
        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            // Kern
            ["gck_title"] = "GC-Mods: Einstellungen",
            ["gck_on"] = "An",
            ["gck_off"] = "Aus",
            ["gck_toggle"] = "Umschalten",
            ["gck_blocked"] = "(blockiert durch {0})",

            // Schlösser
            ["gcl_chest_locked"] = "Kiste für die Automatik gesperrt.",
            ["gcl_chest_unlocked"] = "Kiste für die Automatik freigegeben.",
            ["gcl_item_locked"] = "{0}: weißes Schloss.",
            ["gcl_item_locked_red"] = "{0}: rotes Schloss.",
            ["gcl_item_unlocked"] = "{0}: Schloss entfernt.",
            ["gcl_tooltip_white"] = "<color=white>Weißes Schloss: wird nicht eingelagert und kommt nach dem Tod auf seinen Platz.</color>",
            ["gcl_tooltip_red"] = "<color=red>Rotes Schloss: wie weiß, und wird nie zum Craften oder Bauen verbraucht.</color>",
            ["gcl_hover_locked"] = "<color=orange>Für die Automatik gesperrt</color>",
            ["gcl_hover_key"] = "[<color=yellow><b>{0}</b></color>] Automatik sperren/freigeben",
            ["gcl_grave_moved"] = "{0} fixierte Items auf ihren Platz gelegt, {1} Items verschoben.",
            ["gcl_grave_kept"] = "{0} Items hatten keinen Platz und liegen im Grabstein.",

            // Verbundene Kisten
            ["gclc_busy"] = "Die Kiste wird gerade benutzt.",
            ["gclc_hover_group"] = "Verbunden: {0} Kisten",
            ["gclc_hover_key"] = "[<color=yellow><b>{0}</b></color>] Kisten verbinden/lösen",
            ["gclc_is_master"] = "Diese Kiste ist schon Hauptkiste einer anderen Gruppe.",
            ["gclc_linked"] = "Verbunden: die Gruppe hat jetzt {0} Kisten.",
            ["gclc_master_cleared"] = "Hauptkiste abgewählt.",
            ["gclc_master_linked"] = "Die Hauptkiste hängt selbst an einer anderen Kiste.",
            ["gclc_master_selected"] = "{0} ist Hauptkiste. Auf eine andere Kiste schauen und {1} drücken, um sie zu verbinden.",
            ["gclc_privacy"] = "Beide Kisten brauchen dieselbe Freigabe und deinen Zugriff.",
            ["gclc_too_far"] = "Zu weit von der Hauptkiste entfernt (höchstens {0} m).",
            ["gclc_unlinked"] = "Verbindung gelöst.",
            ["gclc_view_busy"] = "Eine verbundene Kiste ist gerade in Benutzung und fehlt in der Ansicht.",
            ["gclc_view_lost"] = "Eine verbundene Kiste ist nicht mehr erreichbar, die Ansicht wurde geschlossen.",
            ["gclc_view_title"] = "{0} ({1} Kisten)",
            ["gclc_view_ward"] = "Eine verbundene Kiste steht in einer fremden Schutzzone und fehlt in der Ansicht.",
            ["gclc_wards"] = "Beide Kisten müssen in denselben Schutzzonen stehen.",

            // Gebäude-Menü
            ["gcss_add_all"] = "Alles einfüllen",
            ["gcss_added"] = "{0} {1} eingefüllt.",
            ["gcss_chests_note"] = "Eingangskisten: der Ofen nimmt diese Zutat nur von dort. Ausgangskisten: das Ergebnis kommt dort hinein.",
            ["gcss_chests_note_producer"] = "Ausgangskisten: der Ertrag kommt dort hinein.",
            ["gcss_chests_note_table"] = "Mit Eingangskisten bezahlt der Tisch nur aus diesen.",
            ["gcss_clear"] = "Leeren",
            ["gcss_close"] = "Schließen",
            ["gcss_dropped"] = "{0} Items hatten keinen Platz und liegen am Boden.",
            ["gcss_empty"] = "Leer",
            ["gcss_found"] = "({0} gefunden)",
            ["gcss_fuel"] = "{0}: {1}/{2}",
            ["gcss_have"] = "Im Inventar: {0} x{1}",
            ["gcss_hover"] = "Gebäude-Menü",
            ["gcss_input_chests"] = "Eingangskisten für {0}: {1}",
            ["gcss_level"] = "{0}: {1}/{2}",
            ["gcss_nothing_to_add"] = "Nichts zum Einfüllen im Inventar.",
            ["gcss_output_chests"] = "Ausgangskisten: {0}",
            ["gcss_pick"] = "Wählen",
            ["gcss_pick_added"] = "Kiste zugewiesen ({0} gewählt, {1} Kiste).",
            ["gcss_pick_added_group"] = "Kistengruppe zugewiesen ({0} gewählt, {1} verbundene Kisten).",
            ["gcss_pick_busy"] = "Die Kiste wird gerade benutzt.",
            ["gcss_pick_ended"] = "Kistenwahl beendet (nach {0} s oder zu weit weg).",
            ["gcss_pick_help"] = "Linksklick auf eine Kiste: zuweisen oder entfernen. Rechtsklick: fertig.",
            ["gcss_pick_not_public"] = "Nur öffentliche Kisten können zugewiesen werden.",
            ["gcss_pick_removed"] = "Kiste entfernt ({0} gewählt).",
            ["gcss_pick_too_far"] = "Zu weit vom Gebäude entfernt (höchstens {0} m).",
            ["gcss_pick_wards"] = "Kiste und Gebäude müssen in denselben Schutzzonen stehen.",
            ["gcss_ready"] = "Fertig: {0} x{1}",
            ["gcss_received"] = "{0} {1} erhalten.",
            ["gcss_section_add"] = "Einfüllen",
            ["gcss_section_chests"] = "Kisten (ValheimPlus)",
            ["gcss_section_queue"] = "Warteschlange ({0}/{1})",
            ["gcss_section_table"] = "Verzaubertisch",
            ["gcss_section_yield"] = "Ertrag",
            ["gcss_table_assigned"] = "Bezahlt aus {0} zugewiesenen Kisten.",
            ["gcss_table_material"] = "Materialien",
            ["gcss_table_vplus"] = "Bezahlt aus Kisten im Umkreis von {0} m (ValheimPlus).",
            ["gcss_table_vplus_off"] = "Bezahlt nur aus dem Inventar (Craft from Chest in ValheimPlus ist aus).",
            ["gcss_take"] = "Nehmen",

            // Bäume
            ["gctr_hover_blocked"] = "Nachwachsen blockiert: ein Bauteil steht im Weg.",
            ["gctr_hover_pending"] = "Wächst nach.",
            ["gctr_hover_soon"] = "Wächst gleich nach.",
            ["gctr_hover_time"] = "Wächst nach in {0}",
            ["gctr_name"] = "Baumstumpf",

            // Menüzeilen (vpp_ + Schlüssel)
            ["vpp_itemlock"] = "Items fixieren",
            ["vpp_itemlock_key"] = "Taste zum Fixieren",
            ["vpp_itemlock_stacking"] = "Fixierte nie einlagern",
            ["vpp_itemlock_takeall"] = "Bei 'Alles nehmen' liegen lassen",
            ["vpp_itemlock_grave"] = "Nach dem Tod auf den alten Platz",
            ["vpp_itemlock_white_new"] = "Neue Items in weiße Stapel",
            ["vpp_itemlock_red_new"] = "Neue Items in rote Stapel",
            ["vpp_chestlock"] = "Kisten für die Automatik sperren",
            ["vpp_chestlock_key"] = "Taste",
            ["vpp_linked"] = "Verbundene Kisten",
            ["vpp_linked_key"] = "Taste",
            ["vpp_linked_distance"] = "Größte Entfernung",
            ["vpp_stationmenu"] = "Gebäude-Menü",
            ["vpp_stationchests"] = "Ein- und Ausgangskisten",
            ["vpp_stationchests_distance"] = "Größte Entfernung",
            ["vpp_stationchests_highlight"] = "Kisten leuchten bei offenem Menü",
            ["vpp_stationchests_table"] = "Verzaubertisch bezahlt aus Kisten",
            ["vpp_treeregrow"] = "Bäume wachsen nach",
            ["vpp_treeregrow_override"] = "Feste Wachstumszeit",
            ["vpp_treeregrow_fallback"] = "Zeit für Bäume ohne Setzling",
            ["vpp_treeregrow_spread"] = "Zufällige Abweichung",
            ["vpp_treeregrowhover"] = "Restzeit am Stumpf zeigen",
            ["vpp_basefood"] = "Weniger Hunger in der Basis",
            ["vpp_basefood_workbench"] = "Bei einer Werkbank",
            ["vpp_basefood_ward"] = "Im Bereich eines Wächtersteins",
            ["vpp_basefood_access"] = "Nur Wächtersteine mit Zugriff",
        };

        /// <summary>Der Text zum Schlüssel, mit den Argumenten gefüllt; ein unbekannter Schlüssel bleibt stehen.</summary>
        public static string Get(string key, params object[] args)
        {
            // An unknown key is returned unchanged and its arguments are dropped, so a typo
            // appears on screen as the raw key. A null key, however, makes TryGetValue throw
            // ArgumentNullException.
            if (!Texts.TryGetValue(key, out string text)) return key;
            // Without arguments the text is returned raw, so braces in it are never parsed. With
            // arguments, string.Format fills the placeholders: Get("gclc_linked", 3) gives
            // "Verbunden: die Gruppe hat jetzt 3 Kisten.". Fewer arguments than the highest
            // placeholder needs make string.Format throw a FormatException, while extra arguments
            // are ignored. Formatting follows the current culture, so a float argument may print
            // with a decimal comma.
            return args.Length == 0 ? text : string.Format(text, args);
        }
    }
}
