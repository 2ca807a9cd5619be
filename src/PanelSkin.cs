/*
 * Builds one shared IMGUI skin for the board's windows: the first call clones the current
 * GUI.skin, restyles its window, label, button, text field and toggle in cream, gold and wood
 * tones, and caches it, so every later call returns that same object. Backgrounds are small framed
 * textures from Tex, and SetAll and SetText fill in all eight states of a style so that no state
 * is left with the game's own look.
 */
using UnityEngine;

namespace GroupBoard
{
    internal static class PanelSkin
    {
        /// <summary>
        /// Set only at the end of Get, and nothing in this class clears it.
        /// </summary>
        private static GUISkin s_skin;

        internal static GUISkin Get()
        {
            if (s_skin != null) return s_skin;
            // Starting from a clone keeps the game's fonts and any styles not changed here, while
            // HideAndDontSave keeps the copy out of the scene and across scene loads.
            GUISkin skin = Object.Instantiate(GUI.skin);
            skin.hideFlags = HideFlags.HideAndDontSave;

            Color cream = new Color(0.95f, 0.93f, 0.88f);
            Color gold = new Color(0.93f, 0.78f, 0.45f);
            Color wood = new Color(0.62f, 0.48f, 0.26f);

            // Each style is copied before it is edited, so the game's own skin is left unchanged.
            skin.window = new GUIStyle(skin.window);
            SetAll(skin.window, Tex(new Color(0.09f, 0.08f, 0.07f, 0.97f), wood), gold);
            // A 3px border on the 8px texture keeps its 2px frame, plus one fill pixel, from
            // stretching: only the middle 2px scale with the window.
            skin.window.border = new RectOffset(3, 3, 3, 3);
            skin.window.padding = new RectOffset(14, 14, 38, 14); // room for the title
            // Pulls the title up into the padding above the content.
            skin.window.contentOffset = new Vector2(0, -30);
            skin.window.fontSize = 20;
            skin.window.fontStyle = FontStyle.Bold;
            skin.window.alignment = TextAnchor.UpperCenter;

            skin.label = new GUIStyle(skin.label) { fontSize = 16 };
            SetText(skin.label, cream);

            skin.button = new GUIStyle(skin.button)
            { fontSize = 15, padding = new RectOffset(8, 8, 5, 5), border = new RectOffset(2, 2, 2, 2) };
            SetAll(skin.button, Tex(new Color(0.22f, 0.19f, 0.15f, 1f), wood), cream);
            skin.button.hover.background = Tex(new Color(0.32f, 0.27f, 0.20f, 1f), gold);
            skin.button.active.background = Tex(new Color(0.15f, 0.13f, 0.10f, 1f), gold);

            // The on states are what a button drawn as a selected toggle uses, so one amber
            // texture marks the chosen option.
            Texture2D amber = Tex(new Color(0.50f, 0.37f, 0.16f, 1f), gold);
            skin.button.onNormal.background = amber;
            skin.button.onHover.background = amber;
            skin.button.onActive.background = amber;

            skin.textField = new GUIStyle(skin.textField)
            { fontSize = 16, padding = new RectOffset(6, 6, 5, 5), border = new RectOffset(2, 2, 2, 2) };
            SetAll(skin.textField, Tex(new Color(0.03f, 0.03f, 0.03f, 1f), wood), Color.white);
            // Focus keeps the dark fill and only turns the frame gold.
            skin.textField.focused.background = Tex(new Color(0.03f, 0.03f, 0.03f, 1f), gold);
            skin.textField.onFocused.background = skin.textField.focused.background;

            skin.toggle = new GUIStyle(skin.toggle) { fontSize = 15 };
            SetText(skin.toggle, cream);

            s_skin = skin;
            return skin;
        }

        private static void SetText(GUIStyle style, Color color)
        {
            style.normal.textColor = color;
            style.hover.textColor = color;
            style.active.textColor = color;
            style.focused.textColor = color;
            style.onNormal.textColor = color;
            style.onHover.textColor = color;
            style.onActive.textColor = color;
            style.onFocused.textColor = color;
        }

        private static void SetAll(GUIStyle style, Texture2D background, Color color)
        {
            style.normal.background = background;
            style.hover.background = background;
            style.active.background = background;
            style.focused.background = background;
            style.onNormal.background = background;
            style.onHover.background = background;
            style.onActive.background = background;
            style.onFocused.background = background;
            SetText(style, color);
        }

        /// <summary>
        /// Point filtering and clamping keep the frame sharp when the border stretches the texture;
        /// for example, x = 1 or x = 6 gives frame, and x = 2 to 5 gives fill.
        /// </summary>
        private static Texture2D Tex(Color fill, Color frame)
        {
            Texture2D tex = new Texture2D(8, 8, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            Color[] pixels = new Color[8 * 8];
            for (int y = 0; y < 8; y++)
            {
                for (int x = 0; x < 8; x++)
                {
                    // 2px frame around the fill
                    bool border = x < 2 || y < 2 || x >= 6 || y >= 6;
                    pixels[y * 8 + x] = border ? frame : fill;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }
    }
}
