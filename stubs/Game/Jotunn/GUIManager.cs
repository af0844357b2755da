// Stand-in for Jotunn's GUIManager: the front canvas (a GameObject tree the host walks to show and
// click menus) and its widgets: texts, wood panels and buttons (a Button with a child Text holding
// its label). Layout (anchors, position, size) is not kept: the host lists widgets in tree order.
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        private static GameObject s_front;

        public static GameObject CustomGUIFront
        {
            get
            {
                if (!s_front) s_front = new GameObject("CustomGUIFront");
                return s_front;
            }
        }

        public Font AveriaSerifBold { get; } = new Font { name = "AveriaSerifLibre-Bold" };

        // The host shows the game's screens, so it is never headless.
        public static bool IsHeadless() => false;

        // The host has no mouse look or movement keys for a menu to block.
        public static void BlockInput(bool block)
        {
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject go = new GameObject("Text");
            go.transform.SetParent(parent, false);
            Text label = go.AddComponent<Text>();
            label.text = text;
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            return go;
        }

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            GameObject go = new GameObject("Woodpanel");
            go.transform.SetParent(parent, false);
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            GameObject go = new GameObject("Button");
            go.transform.SetParent(parent, false);
            go.AddComponent<Button>();
            CreateText(text, go.transform, anchorMin, anchorMax, Vector2.zero, AveriaSerifBold, 16, Color.white, false, Color.black, width, height, false);
            return go;
        }
    }
}
