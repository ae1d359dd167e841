/*
 * Builds the uGUI parts of the GC mod windows in code. It makes a hidden, centred, dark window on
 * Jotunn's front canvas with a header text and a body area, a masked scroll area whose content
 * grows row by row, text labels, buttons and one shared lock sprite. Every element is a new
 * GameObject with a RectTransform made by Child, so anchors and offsets alone decide its place.
 * CreateRow stacks rows by adding up the heights of the parent's existing children. For that
 * reason ClearChildren detaches children before destroying them, so the stack starts again from
 * the top.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace GC.Shared
{
    /// <summary>Bausteine für die Fenster der GC-Mods.</summary>
    public static class GcUi
    {
        /// <summary>
        /// Created by the first LockSprite call and then shared by every lock icon.
        /// </summary>
        private static Sprite? lockSprite;

        /// <summary>Ein Fenster (zunächst versteckt) auf Jotunns Leinwand, mit Überschrift und Inhaltsbereich.</summary>
        public static GameObject CreateWindow(string name, float width, float height, ref Text header, ref RectTransform body)
        {
            var window = new GameObject(name, typeof(RectTransform), typeof(Image));
            window.SetActive(false);
            // With worldPositionStays false, the window keeps its own layout values instead of
            // being shifted to hold a world position under the canvas.
            window.transform.SetParent(Jotunn.Managers.GUIManager.CustomGUIFront.transform, false);
            var rect = (RectTransform)window.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(width, height);
            window.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.85f);
            // The header is anchored across the top edge: offsets from -64 to -12 make a strip 52
            // units high, inset 20 on each side.
            header = CreateLabel(rect, "", new Vector2(0f, 1f), Vector2.one, new Vector2(20f, -64f), new Vector2(-20f, -12f), 30,
                TextAnchor.MiddleCenter, Jotunn.Managers.GUIManager.Instance.ValheimOrange, true);
            body = Child(rect, "Body");
            body.anchorMin = Vector2.zero;
            body.anchorMax = Vector2.one;
            // The body starts 20 in from the sides and 80 above the bottom edge, and ends 70 below
            // the top, so it clears the header strip.
            body.offsetMin = new Vector2(20f, 80f);
            body.offsetMax = new Vector2(-20f, -70f);
            return window;
        }

        /// <summary>Ein rollbarer Bereich, in den Zeilen untereinander kommen; gibt den Inhalt zurück.</summary>
        public static RectTransform CreateScroll(RectTransform parent, float width, float height)
        {
            RectTransform view = Child(parent, "Scroll");
            view.sizeDelta = new Vector2(width, height);
            view.gameObject.AddComponent<RectMask2D>();
            RectTransform content = Child(view, "Content");
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = Vector2.one;
            // Top anchors and a top pivot let CreateRow grow the content downwards by raising its
            // sizeDelta.y.
            content.pivot = new Vector2(0.5f, 1f);
            view.gameObject.AddComponent<ScrollRect>().content = content;
            return content;
        }

        /// <summary>Eine Zeile unter den vorigen; der Inhalt wächst mit.</summary>
        public static RectTransform CreateRow(RectTransform parent, float height)
        {
            float top = 0f;
            // Every child's sizeDelta.y counts, so the content should hold only rows. For example,
            // rows of 30 and 40 give top 70, so a new 30-high row sits at -70 and the content
            // becomes 100 high.
            for (int i = 0; i < parent.childCount; i++) top += ((RectTransform)parent.GetChild(i)).sizeDelta.y;
            RectTransform row = Child(parent, "Row");
            row.anchorMin = new Vector2(0f, 1f);
            row.anchorMax = Vector2.one;
            row.pivot = new Vector2(0.5f, 1f);
            row.anchoredPosition = new Vector2(0f, -top);
            row.sizeDelta = new Vector2(0f, height);
            // An x of 0 with the content's stretched anchors keeps its width equal to the view.
            parent.sizeDelta = new Vector2(0f, top + height);
            return row;
        }

        public static Text CreateLabel(RectTransform parent, string text, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin,
            Vector2 offsetMax, int fontSize, TextAnchor alignment, Color? color, bool bold)
        {
            RectTransform rect = Child(parent, "Label");
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
            Text label = rect.gameObject.AddComponent<Text>();
            label.text = text;
            label.fontSize = fontSize;
            label.alignment = alignment;
            // Callers pass null for the default white, as CreateButton does.
            label.color = color ?? Color.white;
            label.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            return label;
        }

        public static Button CreateButton(Transform parent, string text, Vector2 anchor, Vector2 position, float width, float height, Action onClick)
        {
            RectTransform rect = Child(parent, "Button");
            rect.anchorMin = rect.anchorMax = anchor;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            rect.gameObject.AddComponent<Image>().color = new Color(0.25f, 0.2f, 0.15f);
            Button button = rect.gameObject.AddComponent<Button>();
            button.onClick.AddListener(() => onClick());
            // The label covers the whole button face.
            CreateLabel(rect, text, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, 18, TextAnchor.MiddleCenter, null, false);
            return button;
        }

        /// <summary>Entfernt alle Kinder sofort aus dem Aufbau.</summary>
        public static void ClearChildren(RectTransform parent)
        {
            while (parent.childCount > 0)
            {
                Transform child = parent.GetChild(0);
                // Destroy only acts at the end of the frame, so detaching first is what makes
                // childCount fall and the loop end. It also keeps CreateRow from counting rows
                // that are being removed.
                child.SetParent(null, false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
        }

        /// <summary>Das Schloss-Symbol: ein leerer Platzhalter, die Farbe macht die Art.</summary>
        public static Sprite LockSprite()
            => lockSprite ??= Sprite.Create(new Texture2D(16, 16), new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f));

        private static RectTransform Child(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }
    }
}
