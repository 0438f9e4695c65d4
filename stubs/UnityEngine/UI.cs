/*
 * Stand-in for the Unity engine (not the engine's code): uGUI built in code. Canvas, rect
 * transforms with anchors, texts, images, buttons, input fields with content-type filtering,
 * toggles, scroll views, canvas groups whose interactable flag flows to their children, and the
 * event system's selection. Nothing is drawn; UiHost lets the start and the tests find, click and
 * type into controls and read the texts on screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new Vector2(.5f, .5f);
        public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);

        public Vector2 offsetMin
        {
            get => anchoredPosition - new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y);
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += new Vector2(change.x * (1 - pivot.x), change.y * (1 - pivot.y));
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + new Vector2(sizeDelta.x * (1 - pivot.x), sizeDelta.y * (1 - pivot.y));
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += new Vector2(change.x * pivot.x, change.y * pivot.y);
            }
        }

        /// <summary>Size of the parent's rect, or of the screen in canvas units for a canvas.</summary>
        Vector2 ParentSize
        {
            get
            {
                if (parent is RectTransform p && GetComponent<Canvas>() == null) return p.rect.size;
                CanvasScaler scaler = GetComponent<CanvasScaler>();
                float scale = scaler != null ? scaler.ScaleFactor : 1f;
                return new Vector2(Screen.width / scale, Screen.height / scale);
            }
        }

        public Rect rect
        {
            get
            {
                if (GetComponent<Canvas>() != null && (parent == null || !(parent is RectTransform)))
                {
                    Vector2 screen = ParentSize;
                    return new Rect(-screen.x * pivot.x, -screen.y * pivot.y, screen.x, screen.y);
                }
                Vector2 ps = ParentSize;
                float w = ps.x * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float h = ps.y * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public bool overrideSorting { get; set; }
        public float scaleFactor => GetComponent<CanvasScaler>()?.ScaleFactor ?? 1f;
        /// <summary>Rebuilds the meshes of graphics marked dirty.</summary>
        public static void ForceUpdateCanvases() => Graphic.RebuildDirty();
    }

    public class CanvasGroup : Behaviour
    {
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public float alpha { get; set; } = 1f;
        public bool ignoreParentGroups { get; set; }
    }

    /// <summary>
    /// Empty in this stub; Unity's CanvasRenderer holds the geometry that the canvas draws.
    /// </summary>
    public class CanvasRenderer : Component { }

    /// <summary>What the start and the tests do with the pointer and the keyboard on the interface.</summary>
    public static class UiHost
    {
        static IEnumerable<T> Ordered<T>() where T : Component =>
            EngineLoop.Roots.SelectMany(r => r.SelfAndDescendants()).SelectMany(t => t.gameObject.components.OfType<T>()).Where(c => !c.destroyed);

        static bool Shown(Component c) => c.gameObject.activeInHierarchy && (c is not Behaviour b || b.enabled) &&
            c.GetComponentsInParentAll<Canvas>().All(x => x.enabled) && Groups(c).All(g => g.alpha > 0f);

        /// <summary>The enabled canvas groups that rule the component, nearest first, up to one that ignores its parents.</summary>
        internal static IEnumerable<CanvasGroup> Groups(Component c)
        {
            for (Transform t = c.transform; t != null; t = t.parent)
                foreach (CanvasGroup group in t.gameObject.GetComponents<CanvasGroup>())
                {
                    if (!group.enabled) continue;
                    yield return group;
                    if (group.ignoreParentGroups) yield break;
                }
        }

        /// <summary>Sorting order of the canvas that draws the component: the nearest one that overrides sorting, else the root canvas.</summary>
        static int DrawOrder(Component c)
        {
            Canvas[] canvases = c.GetComponentsInParentAll<Canvas>();
            Canvas own = canvases.FirstOrDefault(x => x.overrideSorting) ?? canvases.LastOrDefault();
            return own != null ? own.sortingOrder : 0;
        }

        /// <summary>Controls in the order they are drawn: by canvas sorting order, then hierarchy order.</summary>
        static IEnumerable<T> Drawn<T>() where T : Component => Ordered<T>().OrderBy(DrawOrder);

        /// <summary>Shown and reachable by the pointer: no canvas group above it blocks raycasts.</summary>
        static bool Pointable(Component c) => Shown(c) && Groups(c).All(g => g.blocksRaycasts);

        /// <summary>The active texts on screen, in hierarchy order.</summary>
        public static List<string> ScreenTexts() =>
            Ordered<Text>().Where(t => Shown(t) && !string.IsNullOrWhiteSpace(t.text)).Select(t => t.text).ToList();

        /// <summary>The active, interactable button whose label contains the text (the last one drawn, on top).</summary>
        public static Button FindButton(string label) => FindLabelled<Button>(label);

        /// <summary>As FindButton, for any kind of control with a text label.</summary>
        static T FindLabelled<T>(string label) where T : Selectable =>
            Drawn<T>().Where(b => Pointable(b) && b.IsInteractable() &&
                b.GetComponentsInChildren<Text>().Any(t => t.enabled && t.text != null && t.text.Contains(label, StringComparison.OrdinalIgnoreCase)))
                .LastOrDefault();

        public static InputField FindField(string placeholder) =>
            Drawn<InputField>().Where(f => Pointable(f) && f.IsInteractable() && f.placeholder is Text p &&
                p.text != null && p.text.Contains(placeholder, StringComparison.OrdinalIgnoreCase)).LastOrDefault();

        /// <summary>Clicks a button, or focuses a field by its placeholder, or flips a toggle; false when none matches.</summary>
        public static bool Click(string label)
        {
            Button button = FindButton(label);
            if (button != null) { EventSystem.current?.SetSelectedGameObject(button.gameObject); Handle(button.Press); return true; }
            Toggle toggle = FindLabelled<Toggle>(label);
            if (toggle != null) { EventSystem.current?.SetSelectedGameObject(toggle.gameObject); Handle(() => toggle.isOn = !toggle.isOn); return true; }
            InputField field = FindField(label);
            if (field != null) { EventSystem.current?.SetSelectedGameObject(field.gameObject); return true; }
            return false;
        }

        /// <summary>Types into the focused field, one character at a time; false when no field is focused.</summary>
        public static bool Type(string text)
        {
            InputField field = EventSystem.current?.currentSelectedGameObject?.GetComponent<InputField>();
            if (field == null || !field.IsInteractable()) return false;
            foreach (char c in text) Handle(() => field.Append(c));
            return true;
        }

        /// <summary>Runs the listeners of a pointer or keyboard event; what they throw is logged, as the event system does.</summary>
        static void Handle(Action action)
        {
            try { action(); }
            catch (Exception error) { EngineLoop.Report(error); }
        }

        internal static T[] GetComponentsInParentAll<T>(this Component c)
        {
            var list = new List<T>();
            for (Transform t = c.transform; t != null; t = t.parent) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (UnityAction call in listeners.ToList()) call(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke(T0 arg) { foreach (UnityAction<T0> call in listeners.ToList()) call(arg); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        static EventSystem currentSystem;
        public static EventSystem current { get => currentSystem ? currentSystem : null; set => currentSystem = value; }
        public GameObject currentSelectedGameObject { get; private set; }
        void OnEnable() { if (current == null) current = this; }
        void OnDestroy() { if (ReferenceEquals(currentSystem, this)) currentSystem = null; }
        /// <summary>
        /// Only stores the object in this stub; Unity also sends the deselect event to the old
        /// selection and the select event to the new one.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }

    public abstract class BaseInputModule : UIBehaviour { }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;
        /// <summary>Screen pixels per canvas unit, with the width and height weighed logarithmically.</summary>
        internal float ScaleFactor
        {
            get
            {
                // Only ScaleWithScreenSize is computed; ConstantPhysicalSize falls back to
                // scaleFactor here, while Unity derives it from the screen's DPI.
                if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
                float w = Mathf.Log(Screen.width / referenceResolution.x) / Mathf.Log(2);
                float h = Mathf.Log(Screen.height / referenceResolution.y) / Mathf.Log(2);
                return Mathf.Pow(2, Mathf.LerpUnclamped(w, h, matchWidthOrHeight));
            }
        }
    }

    /// <summary>
    /// Both are empty in this stub, so nothing is hit-tested and nothing is clipped, whereas
    /// Unity's raycaster finds the graphics under the pointer and RectMask2D clips its children to
    /// its rect.
    /// </summary>
    public class GraphicRaycaster : UIBehaviour { }
    public class RectMask2D : UIBehaviour { }

    public class VertexHelper
    {
        internal readonly List<Vector3> positions = new List<Vector3>();
        internal readonly List<Color32> colors = new List<Color32>();
        internal readonly List<int> indices = new List<int>();
        public int currentVertCount => positions.Count;
        public void Clear() { positions.Clear(); colors.Clear(); indices.Clear(); }
        /// <summary>
        /// The uv0 argument is dropped in this stub; Unity keeps it as the vertex's texture
        /// coordinate.
        /// </summary>
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) { positions.Add(position); colors.Add(color); }
        public void AddTriangle(int a, int b, int c) { indices.Add(a); indices.Add(b); indices.Add(c); }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        static readonly HashSet<Graphic> dirty = new HashSet<Graphic>();
        internal readonly VertexHelper mesh = new VertexHelper();
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public virtual Material material { get; set; }
        /// <summary>Vertices of the last mesh rebuild.</summary>
        public int BuiltVertexCount => mesh.currentVertCount;

        internal override void OnAdded() => SetVerticesDirty();
        public virtual void SetVerticesDirty() => dirty.Add(this);
        /// <summary>
        /// Clears the mesh in this stub; Unity's Graphic fills it with a quad that covers the rect
        /// in the graphic's color.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();

        internal static void RebuildDirty()
        {
            foreach (Graphic g in dirty.ToList())
            {
                dirty.Remove(g);
                if (!g || !g.isActiveAndEnabled) continue;
                try { g.OnPopulateMesh(g.mesh); }
                catch (Exception error) { EngineLoop.Report(error); }
            }
        }
        static Graphic() { EngineLoop.FrameEnded += RebuildDirty; }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    /// <summary>
    /// No mesh code of its own here, so it builds no vertices; Unity's Image builds quads from its
    /// sprite.
    /// </summary>
    public class Image : MaskableGraphic
    {
    }


    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }


    /// <summary>
    /// Builds no glyph mesh in this stub, so BuiltVertexCount stays zero; Unity's Text makes a quad
    /// for each visible character.
    /// </summary>
    public class Text : MaskableGraphic
    {
        string value = "";
        public virtual string text { get => value; set { this.value = value ?? ""; SetVerticesDirty(); } }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public float lineSpacing { get; set; } = 1f;
        public float pixelsPerUnit => canvas != null ? canvas.scaleFactor : 1f;
        public TextGenerationSettings GetGenerationSettings(Vector2 extents) =>
            new TextGenerationSettings { generationExtents = extents, fontSize = fontSize, scaleFactor = pixelsPerUnit, lineSpacing = lineSpacing, font = font };
    }


    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        /// <summary>Interactable itself and under every canvas group above it.</summary>
        public bool IsInteractable() => interactable && UiHost.Groups(this).All(group => group.interactable);
        public virtual void Select() => EventSystem.current?.SetSelectedGameObject(gameObject);
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        /// <summary>A click: runs the listeners when the button is active and interactable.</summary>
        public void Press()
        {
            if (isActiveAndEnabled && IsInteractable()) onClick.Invoke();
        }
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        bool on;
        public Graphic graphic { get; set; }
        public ToggleGroup group { get; set; }
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public bool isOn
        {
            get => on;
            set { if (on == value) return; SetIsOnWithoutNotify(value); onValueChanged.Invoke(value); }
        }
        public void SetIsOnWithoutNotify(bool value)
        {
            on = value;
            if (graphic != null) graphic.enabled = value;
        }
    }

    /// <summary>
    /// Empty in this stub, so toggles that share a group do not switch each other off as they do
    /// under Unity's ToggleGroup.
    /// </summary>
    public class ToggleGroup : UIBehaviour { }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        string value = "";
        Text textView;
        Graphic placeholderView;
        /// <summary>
        /// Only stored in this stub; Unity's setter also adjusts lineType, the keyboard type and
        /// the character validation to match.
        /// </summary>
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public bool readOnly { get; set; }
        public Text textComponent { get => textView; set { textView = value; Show(); } }
        public Graphic placeholder { get => placeholderView; set { placeholderView = value; Show(); } }
        public bool isFocused => EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;
        public string text { get => value; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);

        void SetText(string input, bool notify)
        {
            var b = new StringBuilder();
            foreach (char c in input ?? "")
                if (Accepts(b.ToString(), c)) b.Append(c);
            string filtered = b.ToString();
            if (characterLimit > 0 && filtered.Length > characterLimit) filtered = filtered.Substring(0, characterLimit);
            if (filtered == value) { Show(); return; }
            value = filtered;
            Show();
            if (notify) onValueChanged.Invoke(value);
        }

        /// <summary>A typed character, filtered by the content type and the limit.</summary>
        internal void Append(char c)
        {
            if (readOnly || (characterLimit > 0 && value.Length >= characterLimit)) return;
            if (c == '\b') { if (value.Length > 0) { value = value.Substring(0, value.Length - 1); Show(); onValueChanged.Invoke(value); } return; }
            if (!Accepts(value, c)) return;
            value += c;
            Show();
            onValueChanged.Invoke(value);
        }

        bool Accepts(string before, char c)
        {
            switch (contentType)
            {
                case ContentType.IntegerNumber: case ContentType.Pin:
                    return char.IsDigit(c) || (c == '-' && before.Length == 0 && contentType == ContentType.IntegerNumber);
                case ContentType.DecimalNumber:
                    return char.IsDigit(c) || (c == '-' && before.Length == 0) || (c == '.' && !before.Contains('.'));
                case ContentType.Alphanumeric:
                    return char.IsLetterOrDigit(c) && c < 128;
                case ContentType.EmailAddress:
                    return c < 128 && (char.IsLetterOrDigit(c) || "!#$%&'*+-/=?^_`{|}~.@".IndexOf(c) >= 0) && !(c == '@' && before.Contains('@'))
                        && !(c == '.' && before.EndsWith('.'));
                case ContentType.Name:
                    return char.IsLetter(c) || c == ' ' || c == '\'' || c == '-';
                default:
                    return lineType != LineType.SingleLine || (c != '\n' && c != '\r');
            }
        }

        void Show()
        {
            if (textView != null) textView.text = contentType == ContentType.Password ? new string('*', value.Length) : value;
            if (placeholderView != null) placeholderView.enabled = value.Length == 0;
        }
    }

    /// <summary>
    /// Nothing scrolls in this stub: verticalNormalizedPosition is only stored, while Unity moves
    /// the content to match it.
    /// </summary>
    public class ScrollRect : UIBehaviour
    {
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public float verticalNormalizedPosition { get; set; } = 1f;
    }

    /// <summary>
    /// Changes no rect in this stub; Unity resizes the rect to keep aspectRatio under the chosen
    /// mode.
    /// </summary>
    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;
    }
}

namespace UnityEngine
{
    public struct TextGenerationSettings
    {
        public Vector2 generationExtents;
        public int fontSize;
        public float scaleFactor;
        public float lineSpacing;
        public Font font;
    }

    /// <summary>Line breaking with an average glyph width of half the font size.</summary>
    public class TextGenerator
    {
        public float GetPreferredHeight(string text, TextGenerationSettings settings)
        {
            float scale = settings.scaleFactor <= 0 ? 1f : settings.scaleFactor;
            float size = Math.Max(1, settings.fontSize) * scale;
            float width = settings.generationExtents.x * scale;
            int perLine = width <= 0 ? int.MaxValue : Math.Max(1, (int)(width / (size * 0.5f)));
            int lines = 0;
            foreach (string paragraph in (text ?? "").Split('\n'))
                lines += Math.Max(1, (paragraph.Length + perLine - 1) / perLine);
            return lines * size * 1.15f * Math.Max(0.1f, settings.lineSpacing);
        }
    }
}
