// Stand-in for Unity's UI (RectTransform, Canvas, UnityEngine.UI graphics, buttons, scroll views,
// layout helpers) and EventSystems. Nothing is drawn; the objects keep their state so a host can
// list what is visible and click it through EventSystem.Click.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 anchoredPosition { get => localPosition; set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }
        private Vector2 ParentSize => parent is RectTransform p ? p.rect.size : new Vector2(1920, 1080);
        public Rect rect
        {
            get
            {
                // A canvas always measures 1080 units high and is widened to the screen's aspect
                // ratio, whatever its CanvasScaler says, whereas Unity sizes a root canvas to the
                // screen divided by scaleFactor.
                if (gameObject != null && gameObject.GetComponent<Canvas>() != null) { float w = 1080f * Screen.width / Screen.height; return new Rect(-w / 2, -540, w, 1080); }
                var size = Vector2.Scale(ParentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-size.x * pivot.x, -size.y * pivot.y, size.x, size.y);
            }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var s = sizeDelta; var ps = ParentSize;
            if (axis == Axis.Horizontal) s.x = size - ps.x * (anchorMax.x - anchorMin.x); else s.y = size - ps.y * (anchorMax.y - anchorMin.y);
            sizeDelta = s;
        }
        /// <summary>
        /// Empty in this stub, while Unity sets the anchors, size and position against the given
        /// parent edge.
        /// </summary>
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size) { }
        internal override void CopyTo(Transform other)
        {
            base.CopyTo(other);
            if (other is RectTransform r) { r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.pivot = pivot; r.sizeDelta = sizeDelta; }
        }
        /// <summary>Bottom-left position in canvas units, from the root's centre.</summary>
        internal Vector2 CanvasMin()
        {
            if (!(parent is RectTransform p)) return rect.min;
            var pr = p.rect; var pmin = p.CanvasMin();
            var anchorRef = pmin + Vector2.Scale(pr.size, (anchorMin + anchorMax) * 0.5f);
            return anchorRef + anchoredPosition + rect.min;
        }
        public enum Axis { Horizontal, Vertical }
        public enum Edge { Left, Right, Top, Bottom }
        /// <summary>
        /// The corners are given in this stub's canvas units with z 0 and take no account of scale
        /// or rotation, unlike Unity, which returns world-space corners.
        /// </summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            var min = CanvasMin(); var r = rect;
            corners[0] = min; corners[1] = new Vector2(min.x, min.y + r.height); corners[2] = min + r.size; corners[3] = new Vector2(min.x + r.width, min.y);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Screen pixels map to canvas units as a canvas scaled to the screen height sees them.</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            float k = 1080f / Screen.height;
            var p = new Vector2((screenPoint.x - Screen.width / 2f) * k, (screenPoint.y - Screen.height / 2f) * k);
            return new Rect(rect.CanvasMin(), rect.rect.size).Contains(p);
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public Camera worldCamera { get; set; }
        public float scaleFactor { get; set; } = 1f;
        /// <summary>
        /// Does nothing here, while Unity forces a pending canvas and layout update.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string name, int size) => new Font { name = name };
        /// <summary>
        /// Always returns only "Arial", unlike Unity, which lists the fonts installed on the
        /// system.
        /// </summary>
        public static string[] GetOSInstalledFontNames() => new[] { "Arial" };
    }

    public static class GUIUtility
    {
        /// <summary>
        /// A plain in-memory string here, not the system clipboard that Unity reads and writes.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> calls = new List<Action>();
        public void AddListener(Action call) { calls.Add(call); }
        public void RemoveListener(Action call) { calls.Remove(call); }
        public void RemoveAllListeners() { calls.Clear(); }
        public void Invoke() { foreach (var c in calls.ToArray()) c(); }
    }
    public class UnityEvent<T>
    {
        private readonly List<Action<T>> calls = new List<Action<T>>();
        public void AddListener(Action<T> call) { calls.Add(call); }
        public void RemoveListener(Action<T> call) { calls.Remove(call); }
        public void RemoveAllListeners() { calls.Clear(); }
        public void Invoke(T v) { foreach (var c in calls.ToArray()) c(v); }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public bool maskable { get; set; } = true;
        public Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public void SetAllDirty() { }
        public void SetVerticesDirty() { }
        /// <summary>
        /// Sets the alpha of color at once and ignores duration and ignoreTimeScale, unlike Unity,
        /// which fades the CanvasRenderer alpha over time and leaves color unchanged.
        /// </summary>
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) { var c = color; c.a = alpha; color = c; }
    }
    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float fillAmount { get; set; } = 1f;
        public FillMethod fillMethod { get; set; }
        public int fillOrigin { get; set; }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0, 0, 1, 1);
    }

    public class Text : MaskableGraphic
    {
        private string value = "";
        public string text { get => value; set => this.value = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public float lineSpacing { get; set; } = 1f;
        public bool supportRichText { get; set; } = true;
        public bool alignByGeometry { get; set; }

        // Glyphs are taken as 0.55 of the font size wide and lines as 1.15 of it high.
        private float CharW => fontSize * 0.55f;
        public float preferredWidth => (value.Length == 0 ? 0 : value.Split('\n').Max(l => l.Length)) * CharW;
        public float preferredHeight
        {
            get
            {
                float width = rectTransform != null ? rectTransform.rect.width : 0f;
                int perLine = horizontalOverflow == HorizontalWrapMode.Wrap && width > CharW ? Math.Max(1, (int)(width / CharW)) : int.MaxValue;
                int lines = 0;
                foreach (var l in value.Split('\n')) lines += Math.Max(1, (int)Math.Ceiling(l.Length / (double)perLine));
                return lines * fontSize * 1.15f * lineSpacing;
            }
        }
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public sealed class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        /// <summary>
        /// Any mouse button clicks, and CanvasGroup.interactable is not consulted, whereas Unity
        /// accepts only the left button and also honours parent canvas groups.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData) { if (interactable && isActiveAndEnabled) onClick.Invoke(); }
    }

    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public float decelerationRate { get; set; } = 0.135f;
        public Vector2 velocity { get; set; }
        public Events.UnityEvent<Vector2> onValueChanged { get; } = new Events.UnityEvent<Vector2>();

        private float ScrollRange => content == null ? 0f : Math.Max(0f, content.rect.height - (viewport != null ? viewport.rect.height : (transform as RectTransform).rect.height));
        /// <summary>1 is the top, 0 the bottom, as in Unity.</summary>
        public float verticalNormalizedPosition
        {
            get { float r = ScrollRange; return r <= 0 ? 1f : 1f - Mathf.Clamp01(content.anchoredPosition.y / r); }
            set { if (content == null) return; float r = ScrollRange; var p = content.anchoredPosition; p.y = (1f - Mathf.Clamp01(value)) * r; content.anchoredPosition = p; onValueChanged.Invoke(new Vector2(0, value)); }
        }
        /// <summary>
        /// A plain value here that never moves content or raises onValueChanged, unlike Unity.
        /// </summary>
        public float horizontalNormalizedPosition { get; set; }
        public void StopMovement() { velocity = Vector2.zero; }
    }

    public class Mask : MonoBehaviour { public bool showMaskGraphic { get; set; } = true; }
    public class RectMask2D : MonoBehaviour { }
    public class GraphicRaycaster : MonoBehaviour { }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    public class AspectRatioFitter : MonoBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;
    }

    public class LayoutElement : MonoBehaviour
    {
        public float minHeight { get; set; } = -1;
        public float minWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        public float preferredWidth { get; set; } = -1;
        public float flexibleHeight { get; set; } = -1;
        public float flexibleWidth { get; set; } = -1;
        public bool ignoreLayout { get; set; }
    }

    public class Shadow : MonoBehaviour
    {
        public Color effectColor { get; set; } = new Color(0, 0, 0, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1, -1);
        public bool useGraphicAlpha { get; set; } = true;
    }
    public class Outline : Shadow { }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Does nothing here, while Unity recalculates the layout under rt at once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform rt) { }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }

    public class BaseEventData { }
    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public GameObject pointerPress { get; set; }
        public int clickCount { get; set; } = 1;
    }

    public class EventSystem : MonoBehaviour
    {
        private static EventSystem made;
        public static EventSystem current
        {
            // Creates a new EventSystem object on first use when none was set, whereas Unity
            // returns null when no EventSystem is active.
            get { if (made == null) made = new GameObject("EventSystem").AddComponent<EventSystem>(); return made; }
            set => made = value;
        }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }

        /// <summary>Presses, releases and clicks a UI object as a mouse click would: the nearest handler up the tree gets each event.</summary>
        public static void Click(GameObject target)
        {
            var data = new PointerEventData { pointerPress = target };
            Handler<IPointerDownHandler>(target)?.OnPointerDown(data);
            Handler<IPointerUpHandler>(target)?.OnPointerUp(data);
            Handler<IPointerClickHandler>(target)?.OnPointerClick(data);
        }
        /// <summary>Sends only the press, for held buttons; Release sends the rest.</summary>
        public static void Press(GameObject target) { Handler<IPointerDownHandler>(target)?.OnPointerDown(new PointerEventData { pointerPress = target }); }
        public static void Release(GameObject target) { Handler<IPointerUpHandler>(target)?.OnPointerUp(new PointerEventData { pointerPress = target }); }

        private static T Handler<T>(GameObject go) where T : class
        {
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                var h = t.gameObject.GetComponents<MonoBehaviour>().OfType<T>().FirstOrDefault(b => ((MonoBehaviour)(object)b).isActiveAndEnabled);
                if (h != null) return h;
            }
            return null;
        }
    }
}
