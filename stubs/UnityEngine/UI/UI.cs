// Plain stand-in for the Unity engine (not the real thing): UI graphics and the canvas scaler; they hold their values, nothing is drawn.
namespace UnityEngine.UI
{
    /// <summary>Base of drawn UI: colour, whether it takes clicks, and its rect.</summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic { }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    /// <summary>How a canvas scales with the screen; holds the mode.</summary>
    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize }

        public ScaleMode uiScaleMode { get; set; }
    }
}
