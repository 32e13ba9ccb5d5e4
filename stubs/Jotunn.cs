// Stand-in for Jotunn: its GUID, the NetworkCompatibility attribute and a GUIManager that
// builds the plain GameObjects of Unity.cs (panels, texts, buttons, fields, scroll views).
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}

namespace Jotunn.Managers
{
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        /// <summary>Root of the mods' windows; exists once the game's GUI does (the host creates it).</summary>
        public static GameObject CustomGUIFront;

        /// <summary>True on a dedicated server, which has no graphics.</summary>
        public static bool Headless;
        /// <summary>
        /// This stub returns whatever the host set, whereas Jotunn checks whether the graphics
        /// device is null.
        /// </summary>
        public static bool IsHeadless() => Headless;

        public static bool InputBlocked { get; private set; }
        public static void BlockInput(bool state) => InputBlocked = state;

        public Color ValheimBeige = new Color(1f, 0.89f, 0.64f, 1f);
        public Color ValheimOrange = new Color(1f, 0.63f, 0.24f, 1f);
        public Color ValheimYellow = new Color(1f, 0.82f, 0.48f, 1f);
        public Font NorseBold = new Font(), AveriaSerif = new Font(), AveriaSerifBold = new Font();
        public ColorBlock ValheimScrollbarHandleColorBlock;

        private static GameObject Make(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, params Type[] components)
        {
            Type[] all = new Type[components.Length + 1];
            all[0] = typeof(RectTransform);
            components.CopyTo(all, 1);
            GameObject go = new GameObject(name, all);
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin; rt.anchorMax = anchorMax;
            rt.anchoredPosition = position; rt.sizeDelta = new Vector2(width, height);
            return go;
        }

        /// <summary>
        /// draggable is ignored and the panel is a bare Image, whereas Jotunn's panel gets the
        /// game's wood sprite and, when draggable is true, a drag handler.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable) =>
            Make("Woodpanel", parent, anchorMin, anchorMax, position, width, height, typeof(Image));

        /// <summary>
        /// outline, outlineColor and addContentSizeFitter are ignored here, where Jotunn adds an
        /// Outline and a ContentSizeFitter when asked.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize,
            Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject go = Make("Text", parent, anchorMin, anchorMax, position, width, height, typeof(Text));
            Text t = go.GetComponent<Text>();
            t.text = text; t.font = font; t.fontSize = fontSize; t.color = color;
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            GameObject go = Make("Button", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(Button));
            CreateText(text, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16, ValheimOrange, true, Color.white, width, height, false);
            go.GetComponent<Button>().targetGraphic = go.GetComponent<Image>();
            return go;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, InputField.ContentType contentType,
            string placeholderText, int fontSize, float width, float height)
        {
            GameObject go = Make("InputField", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(InputField));
            InputField field = go.GetComponent<InputField>();
            field.contentType = contentType;
            field.placeholder = CreateText(placeholderText, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerif, fontSize, ValheimBeige, false, Color.white, width, height, false).GetComponent<Text>();
            field.textComponent = CreateText("", go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerif, fontSize, Color.white, false, Color.white, width, height, false).GetComponent<Text>();
            return go;
        }

        /// <summary>
        /// No scrollbars are built, and the scrollbar, handle and colour arguments are ignored;
        /// Jotunn creates the scrollbars with the given sizes and colours.
        /// </summary>
        public GameObject CreateScrollView(Transform parent, bool showHorizontalScrollbar, bool showVerticalScrollbar, float handleSize, float handleDistanceToBorder,
            ColorBlock handleColors, Color slidingAreaBackgroundColor, float width, float height)
        {
            GameObject go = Make("ScrollView", parent, Vector2.zero, Vector2.zero, Vector2.zero, width, height, typeof(Image), typeof(ScrollRect));
            GameObject viewport = Make("Viewport", go.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f, typeof(RectMask2D));
            GameObject content = Make("Content", viewport.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f);
            go.GetComponent<ScrollRect>().content = (RectTransform)content.transform;
            return go;
        }
    }
}
