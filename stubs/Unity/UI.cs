// Stand-in for Unity's UI (UnityEngine: RectTransform, Canvas, CanvasGroup, Texture2D, Sprite; UnityEngine.UI:
// Graphic, Image, CanvasScaler, GraphicRaycaster; TMPro: TextMeshProUGUI, TMP_FontAsset); the engine and the
// UGUI/TextMeshPro packages are not available here. Nothing is rendered: elements keep what is set on them and
// RectTransform.ScreenRect (stand-in only) lays them out on the 1920 x 1080 screen.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay }
    public enum FilterMode { Point, Bilinear }
    public enum TextureFormat { RGBA32 = 4 }
    public enum SpriteMeshType { FullRect, Tight }

    public sealed class RectTransform : Transform
    {
        Vector2 _anchorMin = new(0.5f, 0.5f), _anchorMax = new(0.5f, 0.5f), _anchoredPosition, _sizeDelta = new(100f, 100f), _pivot = new(0.5f, 0.5f);

        public Vector2 anchorMin { get => _anchorMin; set => _anchorMin = value; }
        public Vector2 anchorMax { get => _anchorMax; set => _anchorMax = value; }
        public Vector2 anchoredPosition { get => _anchoredPosition; set => _anchoredPosition = value; }
        public Vector2 sizeDelta { get => _sizeDelta; set => _sizeDelta = value; }
        public Vector2 pivot { get => _pivot; set => _pivot = value; }

        /// <summary>Lower-left corner relative to the lower-left anchor.</summary>
        public Vector2 offsetMin
        {
            get => _anchoredPosition - Vector2.Scale(_sizeDelta, _pivot);
            set
            {
                var d = value - offsetMin;
                _sizeDelta -= d;
                _anchoredPosition += Vector2.Scale(d, Vector2.one - _pivot);
            }
        }

        /// <summary>Upper-right corner relative to the upper-right anchor.</summary>
        public Vector2 offsetMax
        {
            get => _anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot);
            set
            {
                var d = value - offsetMax;
                _sizeDelta += d;
                _anchoredPosition += Vector2.Scale(d, _pivot);
            }
        }

        /// <summary>Stand-in only: the rect in screen pixels, origin top-left; a root canvas covers the screen.</summary>
        public Rect ScreenRect
        {
            get
            {
                var r = BottomLeftRect();
                return new Rect(r.x, Screen.height - r.y - r.height, r.width, r.height);
            }
        }

        // Unity's layout maths (origin bottom-left); local position, rotation and scale are not applied.
        Rect BottomLeftRect()
        {
            var screen = new Rect(0f, 0f, Screen.width, Screen.height);
            if (_go.GetComponent<Canvas>() is not null && _parent?._go.GetComponentInParent<Canvas>(true) is null) return screen;
            var p = _parent is RectTransform prt ? prt.BottomLeftRect() : screen;
            var a0 = new Vector2(p.x + _anchorMin.x * p.width, p.y + _anchorMin.y * p.height);
            var a1 = new Vector2(p.x + _anchorMax.x * p.width, p.y + _anchorMax.y * p.height);
            var size = a1 - a0 + _sizeDelta;
            var pivotAt = a0 + Vector2.Scale(a1 - a0, _pivot) + _anchoredPosition;
            var min = pivotAt - Vector2.Scale(size, _pivot);
            return new Rect(min.x, min.y, size.x, size.y);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }

        /// <summary>Enabled graphics on active objects under enabled root canvases: by sortingOrder, then depth first.</summary>
        internal static List<UI.Graphic> Drawn()
        {
            var canvases = new List<Canvas>();
            foreach (var root in Engine.RootObjects())
                foreach (var c in root.GetComponentsInChildren<Canvas>())
                    if (c.enabled && c.transform.parent?.GetComponentInParent<Canvas>(true) is null) canvases.Add(c);
            var result = new List<UI.Graphic>();
            foreach (var c in canvases.OrderBy(c => c.sortingOrder)) Walk(c._go, result);
            return result;
        }

        static void Walk(GameObject go, List<UI.Graphic> into)
        {
            foreach (var c in go._components)
                if (!c._dead && c is UI.Graphic g && g.enabled) into.Add(g);
            foreach (var ch in go.transform._children)
            {
                if (ch._dead || !ch._go._activeSelf) continue;
                var nested = ch._go.GetComponent<Canvas>();
                if (nested is null || nested.enabled) Walk(ch._go, into);
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        Color32[] _pixels;

        /// <summary>
        /// The mipChain argument is ignored and one level of width × height pixels is kept, whereas
        /// Unity allocates mipmap levels when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            _pixels = new Color32[width * height];
        }

        public TextureFormat format { get; }
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));
        /// <summary>
        /// Does nothing in this stub; in Unity, Apply uploads the pixels set so far to the
        /// texture's GPU copy.
        /// </summary>
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        /// <summary>
        /// extrude and meshType are accepted but neither stored nor used here, whereas Unity uses
        /// them when it builds the sprite's mesh.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default) =>
            new() { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, border = border };
    }
}

namespace UnityEngine.UI
{
    /// <summary>Common base of Image and TextMeshProUGUI.</summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }

    public class GraphicRaycaster : MonoBehaviour { }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions
    {
        TopLeft, Center, MidlineLeft, MidlineRight,
    }

    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_FontAsset : ScriptableObject { }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        string _text = "";

        public string text { get => _text; set => _text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public Vector4 margin { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
    }
}
