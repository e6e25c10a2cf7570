using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LethalReplay.UI;

/// <summary>
/// Tiny immediate-mode UI kit: the in-game console look (hard orange rectangles,
/// black 3270 text, no anti-aliasing).
///
/// Backed by a UGUI canvas inside the game window: pixel-art sprites for the
/// chrome and TextMeshPro (the game's 3270 font when available) for text.
///
/// Coordinates are virtual pixels - 1080p-equivalent, scaled to the actual window -
/// identical regardless of resolution. Immediate-mode API so the callers don't
/// care how a frame was drawn: elements are pooled and reused every frame.
/// </summary>
internal sealed class UiKit
{
    /// <summary>Virtual canvas height; everything is laid out against it and scaled to the window.</summary>
    public const float RefHeight = 1080f;

    public static readonly Color Orange = new(0.99f, 0.44f, 0.13f, 1f);
    public static readonly Color OrangeDim = new(0.99f, 0.44f, 0.13f, 0.45f);
    public static readonly Color OrangeFaint = new(0.99f, 0.44f, 0.13f, 0.14f);
    public static readonly Color Panel = new(0.02f, 0.01f, 0f, 0.86f);
    public static readonly Color Black = Color.black;
    public static readonly Color Red = new(0.95f, 0.16f, 0.10f, 1f);
    public static readonly Color Yellow = new(1f, 0.82f, 0.25f, 1f);

    /// <summary>Set to false to disable hover and clicks on all controls.</summary>
    public bool Interactive = true;

    // ------------------------------------------------------------------
    private readonly List<Elem> _pool = new();
    private int _used;
    private float _scale = 1f;
    private bool _pressed, _held;
    private TMP_FontAsset _font;
    private float _fontSearchAt;
    private Sprite _solid, _frame;
    private GameObject _canvasGo;
    private RectTransform _root;

    /// <summary>Virtual overlay width: RefHeight-based, scaled to whatever shape the window is (e.g. 1920 at 16:9, 2133 at 32:9).</summary>
    public float W { get; private set; }
    public float H => RefHeight;
    public Vector2 Mouse { get; private set; }
    /// <summary>True if the mouse is over any control drawn this frame; used to pan the background.</summary>
    public bool MouseOverUi { get; private set; }
    public float Scroll { get; private set; }

    public void Begin(Transform parent)
    {
        EnsureCanvas(parent);
        // Full window at the reference height; width scales so nothing
        // ever goes off-screen on super-wide displays.
        _scale = Screen.height / RefHeight;
        // Only the width varies with aspect. 3840x2160 gives scale 2 and W 1920, while 2560x1080
        // gives scale 1 and W 2560.
        W = Screen.width / _scale;
        _used = 0;
        MouseOverUi = false;
        var mouse = UnityEngine.InputSystem.Mouse.current;
        if (mouse != null)
        {
            var p = mouse.position.ReadValue();
            // Input System reports pixels from the bottom-left, while layout runs top-down in
            // virtual pixels. So flip Y, then divide by scale: at 2560x1440 (scale 1.333) a mouse
            // at (1280, 360) maps to (960, 810).
            Mouse = new Vector2(p.x / _scale, (Screen.height - p.y) / _scale);
            _pressed = mouse.leftButton.wasPressedThisFrame;
            _held = mouse.leftButton.isPressed;
            Scroll = mouse.scroll.ReadValue().y;
        }
        else
        {
            // Mouse keeps its last value, but no press or hold is reported.
            _pressed = _held = false;
            Scroll = 0f;
        }
        if (_font == null && Time.unscaledTime >= _fontSearchAt) FindFont();
    }

    public void End()
    {
        // The pool is reused across frames, so every node must be explicitly switched
        // back off when unused this frame - otherwise elements from one frame
        // linger on screen.
        for (var i = _used; i < _pool.Count; i++)
            if (_pool[i].Go.activeSelf) _pool[i].Go.SetActive(false);
    }
    /// <summary>Hides every element drawn so far.</summary>
    public void Hide()
    {
        // With the count reset, End switches off every pooled element.
        _used = 0;
        End();
    }

    // ------------------------------------------------------------------
    private void EnsureCanvas(Transform parent)
    {
        if (_canvasGo != null) return;
        // Elements pooled under a canvas destroyed from outside went with it.
        _pool.Clear();
        _canvasGo = new GameObject("LethalReplay UI");
        _canvasGo.transform.SetParent(parent, false);
        var canvas = _canvasGo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 2000;
        var scaler = _canvasGo.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, RefHeight);
        // Matching height only keeps canvas units equal to the virtual pixels computed in Begin,
        // so the 1920 reference width has no effect.
        scaler.matchWidthOrHeight = 1f;
        _canvasGo.AddComponent<GraphicRaycaster>();
        _root = _canvasGo.transform as RectTransform;
        // The sprites outlive the canvas (HideAndDontSave), so a rebuilt canvas reuses them.
        if (_solid == null) _solid = MakeSprite(false);
        if (_frame == null) _frame = MakeSprite(true);
    }

    private static Sprite MakeSprite(bool frame)
    {
        // Point filtering keeps stretched pixels hard-edged with no blending.
        var tex = new Texture2D(16, 16, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, hideFlags = HideFlags.HideAndDontSave };
        var px = new Color32[256];
        for (var y = 0; y < 16; y++)
            for (var x = 0; x < 16; x++)
            {
                // A 2-pixel opaque border, transparent inside when building the frame.
                var edge = x < 2 || y < 2 || x >= 14 || y >= 14;
                px[y * 16 + x] = !frame || edge ? new Color32(255, 255, 255, 255) : new Color32(255, 255, 255, 0);
            }
        tex.SetPixels32(px);
        tex.Apply();
        // 3px corners of the 16px tile are kept when the frame is stretched (sliced sprite).
        var sp = Sprite.Create(tex, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(3, 3, 3, 3));
        sp.hideFlags = HideFlags.HideAndDontSave;
        return sp;
    }

    /// <summary>Binds the canvas text to the game's 3270 TMP font once it's loaded (retried every 2s until found).</summary>
    private void FindFont()
    {
        // The next attempt is scheduled before searching, so a failed search waits 2s instead of
        // scanning every frame.
        _fontSearchAt = Time.unscaledTime + 2f;
        TMP_FontAsset anyFont = null;
        foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
        {
            if (f == null) continue;
            // A 3270 asset wins immediately. Otherwise the first non-LiberationSans font is
            // remembered as a fallback.
            if (f.name.StartsWith("3270")) { _font = f; break; }
            if (anyFont == null && !f.name.StartsWith("LiberationSans")) anyFont = f;
        }
        // No 3270 asset found: take the first non-Liberation font.
        if (_font == null && anyFont != null) _font = anyFont;
        // Elements pooled before the font appeared still use the default font, so they are rebound
        // here.
        if (_font != null) foreach (var e in _pool) if (e.Text != null) e.Text.font = _font;
    }

    private Elem Next(Rect r)
    {
        Elem e;
        if (_used < _pool.Count) e = _pool[_used];
        else
        {
            e = new Elem { Go = new GameObject("el") };
            e.Rt = e.Go.AddComponent<RectTransform>();
            e.Go.transform.SetParent(_root, false);
            e.Rt.anchorMin = e.Rt.anchorMax = new Vector2(0f, 1f);
            e.Rt.pivot = new Vector2(0f, 1f);
            e.Img = e.Go.AddComponent<Image>();
            var t = new GameObject("t", typeof(RectTransform));
            t.transform.SetParent(e.Go.transform, false);
            var trt = (RectTransform)t.transform;
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            trt.offsetMax = trt.offsetMin = Vector2.zero;
            e.Text = t.AddComponent<TextMeshProUGUI>();
            if (_font != null) e.Text.font = _font;
            e.Text.richText = true;
            // Only the Image decides whether an element catches the pointer.
            e.Text.raycastTarget = false;
            e.Text.overflowMode = TextOverflowModes.Ellipsis;
            _pool.Add(e);
        }
        _used++; if (!e.Go.activeSelf) e.Go.SetActive(true);
        // Sibling order follows call order, so later calls draw on top even when a pooled node was
        // last used in a different slot.
        e.Go.transform.SetSiblingIndex(_used - 1);
        // With a top-left anchor and pivot, a virtual Y that grows downward becomes a negative
        // UGUI offset.
        e.Rt.anchoredPosition = new Vector2(r.x, -r.y);
        e.Rt.sizeDelta = new Vector2(r.width, r.height);
        return e;
    }

    private static void NoText(Elem e)
    {
        // Pooled elements may still carry a label from an earlier frame, so clear it, but only
        // assign when there is something to clear.
        if (!string.IsNullOrEmpty(e.Text.text)) e.Text.text = "";
    }

    private void SetImage(Elem e, Sprite sprite, Color color, bool blocksClicks)
    {
        // A near-invisible image is disabled outright. It then neither draws nor catches raycasts,
        // so a disabled button's clear fill does not block clicks.
        e.Img.enabled = color.a > 0.001f;
        e.Img.sprite = sprite;
        e.Img.type = sprite == _frame ? Image.Type.Sliced : Image.Type.Simple;
        e.Img.color = color;
        e.Img.raycastTarget = blocksClicks;
    }

    private void SetText(Elem e, string s, float size, Color color, TextAlignmentOptions align, bool wrap, float pad)
    {
        e.Text.text = s ?? "";
        e.Text.fontSize = size;
        e.Text.color = color;
        e.Text.alignment = align;
        e.Text.enableWordWrapping = wrap;
        e.Text.margin = new Vector4(pad, 0f, pad, 0f);
    }

    /// <summary>Hover test that does NOT register the control for panning (use for drawers/sidebars that sit on top of the canvas).</summary>
    public bool Hover(Rect r) => r.Contains(Mouse);

    public void Box(Rect r, Color fill, Color? frame = null, bool blocksClicks = true)
    {
        if (blocksClicks && r.Contains(Mouse)) MouseOverUi = true;
        var fillElement = Next(r);
        SetImage(fillElement, _solid, fill, blocksClicks);
        NoText(fillElement);
        if (frame.HasValue)
        {
            var frameElement = Next(r);
            SetImage(frameElement, _frame, frame.Value, false);
            NoText(frameElement);
        }
    }

    public void Text(Rect r, string s, float size = 20f, Color? color = null, TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft, bool wrap = false)
    {
        var e = Next(r);
        SetImage(e, _solid, Color.clear, false);
        SetText(e, s, size, color ?? Orange, align, wrap, 0f);
    }

    public bool Button(Rect r, string label, bool enabled = true, bool selected = false, float size = 20f)
    {
        var hover = enabled && Interactive && r.Contains(Mouse);
        // Disabled or non-interactive buttons still count as pointer-over-UI, so the background
        // does not pan beneath them.
        if (r.Contains(Mouse)) MouseOverUi = true;
        var fillElement = Next(r);
        // Hover gives full orange, selected-only gives dim, idle gives faint, and disabled gives
        // no fill.
        var fill = !enabled ? Color.clear : hover || selected ? (hover ? Orange : OrangeDim) : OrangeFaint;
        SetImage(fillElement, _solid, fill, true);
        NoText(fillElement);
        var frameElement = Next(r);
        SetImage(frameElement, _frame, enabled ? Orange : OrangeDim, false);
        var textColor = !enabled ? OrangeDim : hover || selected ? Black : Orange;
        // The label rides on the frame element, so a button takes exactly two pool slots.
        SetText(frameElement, label, size, textColor, TextAlignmentOptions.Center, false, 4f);
        // Fires on the press frame, not on release.
        return hover && _pressed;
    }

    /// <summary>Orange checkbox + label; returns the new value.</summary>
    public bool Toggle(Rect r, bool value, string label, float size = 19f)
    {
        var hover = Interactive && r.Contains(Mouse);
        if (hover) MouseOverUi = true;
        // A 22px box centered vertically: with r.height 30 it sits 4px below r.y.
        var box = new Rect(r.x, r.y + (r.height - 22f) / 2f, 22f, 22f);
        var fillElement = Next(box);
        SetImage(fillElement, _solid, value ? Orange : hover ? OrangeFaint : Color.clear, true);
        NoText(fillElement);
        var frameElement = Next(box);
        SetImage(frameElement, _frame, Orange, false);
        NoText(frameElement);
        Text(new Rect(r.x + 30f, r.y, r.width - 30f, r.height), label, size, hover ? Color.white : Orange);
        // Flips on press; the caller must store the returned value.
        return hover && _pressed ? !value : value;
    }

    public float Slider(Rect r, float value, float min, float max, ref bool dragging)
    {
        // The floor avoids division by zero when max <= min.
        var range = Mathf.Max(0.0001f, max - min);
        // The hit area extends 6px left and right and 8px up and down beyond the track.
        var hit = new Rect(r.x - 6f, r.y - 8f, r.width + 12f, r.height + 16f);
        if (hit.Contains(Mouse)) MouseOverUi = true;
        // A drag starts only with a press inside the hit area, then persists through the caller's
        // ref flag even if the mouse leaves.
        if (Interactive && _pressed && hit.Contains(Mouse)) dragging = true;
        // Releasing the button or turning off Interactive always ends the drag.
        if (!_held || !Interactive) dragging = false;
        // Example: r.x 100, width 200, mouse x 150, range 0..10 gives 2.5.
        if (dragging) value = min + Mathf.Clamp01((Mouse.x - r.x) / r.width) * range;
        var t = Mathf.Clamp01((value - min) / range);
        Box(r, OrangeFaint, OrangeDim);
        // Inset 2px inside the frame; the width is floored at 0.
        var innerElement = Next(new Rect(r.x + 2f, r.y + 2f, Mathf.Max(0, (r.width - 4f) * t), r.height - 4f));
        SetImage(innerElement, _solid, OrangeDim, false);
        NoText(innerElement);
        // An 8px thumb centered on the value position, overhanging the track by 5px top and
        // bottom.
        var thumbElement = Next(new Rect(r.x + r.width * t - 4f, r.y - 5f, 8f, r.height + 10f));
        SetImage(thumbElement, _solid, dragging || hit.Contains(Mouse) ? Color.white : Orange, false);
        NoText(thumbElement);
        return value;
    }

    public void Rect(Rect r, Color c)
    {
        var e = Next(r);
        SetImage(e, _solid, c, false);
        NoText(e);
    }

    /// <summary>
    /// Unlike the controls, this does not set MouseOverUi.
    /// </summary>
    public bool Clicked(Rect r) => Interactive && _pressed && r.Contains(Mouse);

    /// <summary>Destroys the canvas and forgets all pooled elements.</summary>
    public void Destroy()
    {
        if (_canvasGo != null) Object.Destroy(_canvasGo);
        _canvasGo = null;
        // The pooled objects were children of the canvas, so the list is emptied; the next Begin
        // rebuilds the canvas.
        _pool.Clear();
    }

    private sealed class Elem
    {
        public GameObject Go;
        public RectTransform Rt;
        public Image Img;
        public TextMeshProUGUI Text;
    }
}
