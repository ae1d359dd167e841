/*
 * Static helpers shared by the GC mods. They bind config entries; the synced variant tags an entry
 * admin-only through Jotunn's attribute. They split comma lists and read game state: the hovered
 * component, chat focus and whether ValheimPlus is loaded. They also read lock markers from item
 * custom data and chest ZDOs, and tint renderers. Highlight and ResetHighlight share the Tinted
 * map, so a reset only restores renderers that an earlier Highlight recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Configs;
using UnityEngine;

namespace GC.Shared
{
    /// <summary>Kleine Helfer, die alle GC-Mods teilen.</summary>
    public static class Gc
    {
        /// <summary>
        /// GUID looked up in the chainloader's plugin table; VPlusLoaded is true only once that
        /// plugin has been registered there.
        /// </summary>
        private const string VPlusGuid = "org.bepinex.plugins.valheim_plus";
        /// <summary>
        /// Original colour per renderer, kept from the first Highlight until ResetHighlight. The
        /// map is static, so it is shared by every object and caller of these helpers.
        /// </summary>
        private static readonly Dictionary<Renderer, Color> Tinted = new Dictionary<Renderer, Color>();

        /// <summary>
        /// The acceptable value is passed into the description, so a range given here also clamps
        /// values set later on the entry.
        /// </summary>
        public static ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T value, string description,
            AcceptableValueBase? acceptable = null)
            => config.Bind(section, key, value, new ConfigDescription(description, acceptable));

        /// <summary>Wie Bind, aber der Server gibt den Wert vor (Jotunns Admin-Attribut).</summary>
        public static ConfigEntry<T> BindSynced<T>(ConfigFile config, string section, string key, T value, string description,
            AcceptableValueBase? acceptable = null)
            => config.Bind(section, key, value, new ConfigDescription(description, acceptable,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));

        /// <summary>"a, b" → { "a", "b" }.</summary>
        public static HashSet<string> ParseList(string text)
            => new HashSet<string>((text ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0));

        /// <summary>Dedizierter Server: kein Spieler, kein Fenster.</summary>
        public static bool IsHeadless => ZNet.instance != null && ZNet.instance.IsDedicated();

        public static bool VPlusLoaded => Chainloader.PluginInfos.ContainsKey(VPlusGuid);

        /// <summary>Die Tasten wurden in diesem Frame gedrückt, nicht beim Schreiben.</summary>
        public static bool Down(ConfigEntry<KeyboardShortcut>? shortcut)
            => shortcut != null && !TextInputActive() && shortcut.Value.IsDown();

        /// <summary>
        /// True while chat has focus or a text input dialog is visible; Down checks it so that
        /// typed letters do not fire shortcuts.
        /// </summary>
        public static bool TextInputActive()
            => (Chat.instance != null && Chat.instance.HasFocus()) || TextInput.IsVisible();

        /// <summary>Das T am oder über dem Objekt, das der Spieler anschaut.</summary>
        public static T? Hovered<T>() where T : Component
        {
            // Null when there is no local player or it looks at nothing. GetComponentInParent
            // searches the hovered object and its ancestors, so hovering a child mesh still finds
            // the component above it.
            GameObject? hovering = Player.m_localPlayer != null ? Player.m_localPlayer.GetHoverObject() : null;
            return hovering != null ? hovering.GetComponentInParent<T>() : null;
        }

        /// <summary>
        /// The null-conditional makes both calls do nothing while no message HUD instance exists.
        /// </summary>
        public static void Center(string text) => MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, text);
        public static void TopLeft(string text) => MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, text);

        /// <summary>Weißes oder rotes Schloss (siehe ItemLock.Plugin.SetLevel).</summary>
        public static bool IsLocked(ItemDrop.ItemData item) => item?.m_customData != null && item.m_customData.ContainsKey("gc_locked");
        /// <summary>
        /// Checks its own key, independent of gc_locked. A null item, or one without custom data,
        /// counts as unlocked for both checks.
        /// </summary>
        public static bool IsHardLocked(ItemDrop.ItemData item) => item?.m_customData != null && item.m_customData.ContainsKey("gc_locked_red");

        /// <summary>Kiste mit Alt+L für die Automatik gesperrt.</summary>
        public static bool IsAutoLocked(Container container)
            => container != null && container.m_nview != null && container.m_nview.IsValid()
               && container.m_nview.GetZDO().GetBool("gc_noauto", false);

        /// <summary>Färbt alle Renderer des Objekts; die ursprüngliche Farbe wird gemerkt.</summary>
        public static void Highlight(GameObject go, Color color)
        {
            if (go == null) return;
            // The true argument includes inactive children, so parts hidden now are tinted too and
            // restored later.
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                // Only the first tint records a colour. Highlighting red and then green still
                // restores the colour from before red.
                if (!Tinted.ContainsKey(renderer)) Tinted[renderer] = renderer.material.color;
                renderer.material.color = color;
            }
        }

        public static void ResetHighlight(GameObject go)
        {
            if (go == null) return;
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
                if (Tinted.TryGetValue(renderer, out Color original))
                {
                    // Removing the entry lets a later Highlight record the then-current colour
                    // afresh; renderers that were never tinted are left untouched.
                    renderer.material.color = original;
                    Tinted.Remove(renderer);
                }
        }
    }
}
