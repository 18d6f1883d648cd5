/*
 * The shared look and the small builders every window uses. Layout is in a 1920 x 1080 reference
 * space with the origin at the top left and y running down: Place anchors a piece at its parent's
 * top-left corner, Stretch fills the parent, and Root is the reference space scaled to the screen.
 * MenuButton returns a ClipButton that recolours its fill and frame on hover; ScrubBar and
 * GalleryWheel turn pointer drags and wheel notches into the callbacks and scrolling that the
 * Gallery and the reel hang on them.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LannoDor
{
    internal static class Ui
    {
        internal static readonly Color Main = new Color(1f, 0.64f, 0.18f, 1f);
        internal static readonly Color Warn = new Color(0.95f, 0.27f, 0.22f, 1f);
        internal static readonly Color Good = new Color(0.38f, 0.86f, 0.45f, 1f);
        internal static readonly Color Cyan = new Color(0.3f, 0.82f, 0.92f, 1f);
        internal static readonly Color Gold = new Color(0.96f, 0.8f, 0.3f, 1f);
        internal static readonly Color Ink = new Color(0.93f, 0.92f, 0.88f, 1f);
        internal static readonly Color InkSoft = new Color(0.72f, 0.71f, 0.67f, 1f);
        internal static readonly Color InkFaint = new Color(0.5f, 0.5f, 0.47f, 1f);
        internal static readonly Color Line = new Color(0.3f, 0.3f, 0.28f, 1f);
        internal static readonly Color Track = new Color(0.14f, 0.14f, 0.13f, 1f);
        internal static readonly Color Surface = new Color(0.08f, 0.085f, 0.09f, 1f);
        internal static readonly Color SurfaceHover = new Color(0.13f, 0.135f, 0.14f, 1f);
        internal static readonly Color Window = new Color(0.04f, 0.045f, 0.05f, 0.98f);
        internal const string Dot = "·";

        private static TMP_FontAsset _font;

        /// <summary>The accent colour at the given opacity.</summary>
        internal static Color Accent(float alpha) => new Color(Main.r, Main.g, Main.b, alpha);

        /// <summary>Borrows the game's own text font, once one is on screen, for every label built after.</summary>
        internal static void Prepare()
        {
            if (_font != null) return;
            TextMeshProUGUI any = UnityEngine.Object.FindObjectOfType<TextMeshProUGUI>();
            if (any != null) _font = any.font;
        }

        internal static Canvas Canvas(string name, int order)
        {
            var go = new GameObject(name, typeof(RectTransform));
            Canvas canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            canvas.sortingOrder = order;
            return canvas;
        }

        /// <summary>The 1920 x 1080 reference space, centred and scaled to fit the screen.</summary>
        internal static RectTransform Root(Transform canvas, string name)
        {
            RectTransform root = Empty(canvas, name);
            root.anchorMin = root.anchorMax = root.pivot = new Vector2(0.5f, 0.5f);
            root.sizeDelta = new Vector2(1920f, 1080f);
            root.anchoredPosition = Vector2.zero;
            float scale = Mathf.Min(Screen.width / 1920f, Screen.height / 1080f);
            root.localScale = new Vector3(scale, scale, 1f);
            return root;
        }

        internal static RectTransform Empty(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            return rect;
        }

        internal static Image Panel(Transform parent, string name, Color color)
        {
            Image image = Empty(parent, name).gameObject.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        internal static TextMeshProUGUI Label(Transform parent, string text, float size, Color color, TextAlignmentOptions align = TextAlignmentOptions.TopLeft, bool wrap = false, bool bold = false)
        {
            TextMeshProUGUI label = Empty(parent, "Label").gameObject.AddComponent<TextMeshProUGUI>();
            if (_font != null) label.font = _font;
            label.text = text;
            label.fontSize = size;
            label.color = color;
            label.alignment = align;
            label.enableWordWrapping = wrap;
            label.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
            label.raycastTarget = false;
            return label;
        }

        /// <summary>Anchors a piece at its parent's top-left corner, x right and y down.</summary>
        internal static T Place<T>(T piece, float x, float y, float w, float h) where T : Component
        {
            var rect = (RectTransform)piece.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(w, h);
            return piece;
        }

        internal static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            rect.sizeDelta = Vector2.zero;
        }

        /// <summary>A border of the given thickness just inside the parent's edges: top, bottom, left, right.</summary>
        internal static Image[] Frame(Transform parent, Color color, float thickness)
        {
            var edges = new Image[4];
            for (int i = 0; i < 4; i++)
            {
                edges[i] = Panel(parent, "Frame", color);
                RectTransform rect = edges[i].rectTransform;
                bool horizontal = i < 2;
                rect.anchorMin = new Vector2(i == 3 ? 1f : 0f, i == 0 ? 1f : 0f);
                rect.anchorMax = new Vector2(i == 2 ? 0f : 1f, i == 1 ? 0f : 1f);
                rect.pivot = new Vector2(i == 3 ? 1f : 0f, i == 0 ? 1f : 0f);
                rect.sizeDelta = horizontal ? new Vector2(0f, thickness) : new Vector2(thickness, 0f);
                rect.anchoredPosition = Vector2.zero;
            }
            return edges;
        }

        /// <summary>A framed button with a centred label; a disabled one is dimmed and ignores clicks.</summary>
        internal static ClipButton MenuButton(Transform parent, string label, float size, Action onClick, bool filled = false, bool enabled = true)
        {
            Image fill = Panel(parent, "Button", Surface);
            fill.raycastTarget = true;
            ClipButton clip = fill.gameObject.AddComponent<ClipButton>();
            clip.Fill = fill;
            clip.Frame = Frame(fill.transform, Line, 1.5f);
            clip.Label = Label(fill.transform, label, size, filled ? Window : enabled ? Ink : InkFaint, TextAlignmentOptions.Center, false, true);
            Stretch(clip.Label.rectTransform);
            clip.Normal = filled ? Main : Surface;
            clip.Hover = filled ? Color.Lerp(Main, Ink, 0.25f) : SurfaceHover;
            clip.FrameNormal = filled ? Main : Line;
            clip.FrameHover = Main;

            Button button = fill.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.targetGraphic = fill;
            button.interactable = enabled;
            if (onClick != null) button.onClick.AddListener(() => onClick());
            clip.Enabled = enabled;
            clip.Apply(false);
            return clip;
        }
    }

    /// <summary>The look of one MenuButton: its fill and frame colours, normal and under the pointer.</summary>
    internal sealed class ClipButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        internal Image Fill;
        internal Image[] Frame;
        internal TextMeshProUGUI Label;
        internal Color Normal, Hover, FrameNormal, FrameHover;
        internal bool Enabled = true;

        internal void Apply(bool hovered = false)
        {
            bool lit = hovered && Enabled;
            Color fill = lit ? Hover : Normal;
            if (!Enabled) fill.a *= 0.5f;
            if (Fill != null) Fill.color = fill;
            if (Frame != null) foreach (Image edge in Frame) edge.color = lit ? FrameHover : FrameNormal;
        }

        public void OnPointerEnter(PointerEventData eventData) => Apply(true);
        public void OnPointerExit(PointerEventData eventData) => Apply(false);
    }

    /// <summary>A horizontal bar that reports where along it the pointer presses or drags (0-1), and wheel notches.</summary>
    internal sealed class ScrubBar : MonoBehaviour, IPointerDownHandler, IDragHandler, IScrollHandler
    {
        internal Action<float> OnScrub;
        internal Action<int> OnWheel;

        public void OnPointerDown(PointerEventData eventData) => Scrub(eventData);
        public void OnDrag(PointerEventData eventData) => Scrub(eventData);

        public void OnScroll(PointerEventData eventData)
        {
            if (OnWheel != null && eventData.scrollDelta.y != 0f) OnWheel(eventData.scrollDelta.y > 0f ? 1 : -1);
        }

        private void Scrub(PointerEventData eventData)
        {
            var rect = (RectTransform)transform;
            if (OnScrub == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, eventData.position, eventData.pressEventCamera, out Vector2 local)) return;
            Rect r = rect.rect;
            OnScrub(r.width <= 0f ? 0f : Mathf.Clamp01((local.x - r.xMin) / r.width));
        }
    }

    /// <summary>Scrolls a viewport's content by a fixed step per wheel notch, kept between its top and bottom.</summary>
    internal sealed class GalleryWheel : MonoBehaviour, IScrollHandler
    {
        private const float Step = 90f;
        internal RectTransform Content;

        public void OnScroll(PointerEventData eventData)
        {
            if (Content == null) return;
            float view = ((RectTransform)transform).rect.height;
            float most = Mathf.Max(0f, Content.sizeDelta.y - view);
            float y = Mathf.Clamp(Content.anchoredPosition.y - eventData.scrollDelta.y * Step, 0f, most);
            Content.anchoredPosition = new Vector2(Content.anchoredPosition.x, y);
        }
    }
}
