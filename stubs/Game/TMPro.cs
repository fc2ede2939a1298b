// Stand-in for TextMeshPro (Il2CppTMPro): a text component that keeps its text and settings.
using UnityEngine;

namespace Il2CppTMPro
{
    public enum TextAlignmentOptions { Left, Center, Right }
    public enum FontStyles { Normal, Bold, Italic }
    public enum TextWrappingModes { NoWrap, Normal }

    public class TextMeshPro : MonoBehaviour
    {
        public string text;
        public bool enableAutoSizing;
        public float fontSizeMin, fontSizeMax;
        public TextAlignmentOptions alignment;
        public Color color;
        public FontStyles fontStyle;
        public TextWrappingModes textWrappingMode;
        public RectTransform rectTransform => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
        /// <summary>
        /// Does nothing in this stub, whereas TextMeshPro regenerates the text mesh here.
        /// </summary>
        public void ForceMeshUpdate() { }
    }
}
