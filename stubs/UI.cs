// Stand-in for Unity UI (UnityEngine.UI) and TextMeshPro (TMPro): plain components that hold what
// the plugin sets, and a button whose click runs its listeners. No layout or drawing.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable = true;
        public Graphic targetGraphic;
        public ColorBlock colors;
        public Transition transition = Transition.ColorTint;
        public Image image { get { return targetGraphic as Image; } }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        // A click does nothing on an inactive or non-interactable button.
        public void OnPointerClick(PointerEventData eventData)
        {
            // eventData is never read, so a click with any pointer button invokes onClick; Unity's
            // Button answers only the left button.
            if (!isActiveAndEnabled || !interactable) return;
            onClick.Invoke();
        }
    }

    public class Outline : MonoBehaviour
    {
        public Color effectColor;
        public Vector2 effectDistance;
    }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public float matchWidthOrHeight;
    }

    public class GraphicRaycaster : MonoBehaviour { }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, TopRight, Center, MidlineLeft, BottomLeft }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
        static TMP_FontAsset fallback;

        // TextMeshPro gives a new text its default font asset, which carries a material.
        internal static TMP_FontAsset Default
        {
            get
            {
                if (fallback == null) fallback = new TMP_FontAsset { name = "LiberationSans SDF", material = new Material(Shader.Find("TextMeshPro/Distance Field")) };
                return fallback;
            }
        }
    }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font = TMP_FontAsset.Default;
        public Material fontSharedMaterial;
        public float fontSize = 36, fontSizeMin, fontSizeMax;
        public bool enableAutoSizing, richText = true;
        public TextAlignmentOptions alignment;
        public Vector4 margin;

        protected TMP_Text() { fontSharedMaterial = font.material; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
