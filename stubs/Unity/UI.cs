// Stand-in for Unity's UI (UnityEngine.UI) and TextMeshPro graphics: components with fields, nothing drawn.
// Written from the plugin's calls; not Unity's code.
namespace UnityEngine
{
    public class CanvasRenderer : Component { }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public class AspectRatioFitter : Behaviour
    {
        /// <summary>
        /// Only None and EnvelopeParent are defined in this stub; Unity's AspectMode also has
        /// WidthControlsHeight, HeightControlsWidth and FitInParent as 1 to 3.
        /// </summary>
        public enum AspectMode { None, EnvelopeParent = 4 }
        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine
{
    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}
