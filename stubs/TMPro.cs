// Stand-in for TextMeshPro: a text component that only holds its text and settings.
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : Object { }
    public enum TextAlignmentOptions { Center }

    public class TMP_Text : MonoBehaviour
    {
        public string text = "";
        public TMP_FontAsset font;
        public Color color = Color.white;
        public bool richText, enableAutoSizing;
        public float fontSizeMin, fontSizeMax;
        public TextAlignmentOptions alignment;
        public RectTransform rectTransform { get; } = new RectTransform();
    }

    public class TextMeshPro : TMP_Text { }
}
