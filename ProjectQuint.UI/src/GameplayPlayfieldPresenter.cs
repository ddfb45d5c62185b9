/*
 * Builds two cooperating displays under a new child of the owner: a UI Toolkit panel whose
 * background element stacks the image layers and the dim, and a Canvas child that carries
 * GameplayPlayfieldGraphic for notes and lanes. Both start hidden, and SetVisible switches them
 * together by toggling the graphic object and the background's display. While visible, each Update
 * picks which textures show and where, sets the dim, then forwards the note and lane state to the
 * graphic's UpdateFrame. SourceWidth and SourceHeight, taken from the surface or the screen, fix
 * the coordinate space for every rectangle.
 */
using System;
using System.Collections.Generic;
using ProjectQuint.Core.Charts;
using ProjectQuint.Core.Judgement;
using ProjectQuint.Core.Timing;
using ProjectQuint.Settings;
using UnityEngine;
using UnityEngine.UIElements;

namespace ProjectQuint.UI
{
    /// <summary>
    /// Hosts the gameplay playfield: a UI Toolkit panel with the stage image, the BGA layers and
    /// the background dim behind a uGUI canvas that holds GameplayPlayfieldGraphic. Each Update
    /// hands the frame's state to both. Dispose destroys the objects and panel settings this
    /// instance created.
    /// </summary>
    public sealed class GameplayPlayfieldPresenter : IDisposable
    {
        private readonly GameObject _rootObject;
        private readonly GameObject _graphicObject;
        private readonly PanelSettings _panelSettings;
        private readonly UIDocument _document;
        private readonly GameplayPlayfieldGraphic _graphic;
        /// <summary>
        /// Set once from surface.HasValue; it decides whether sizes come from the surface or from
        /// Screen, and whether the background and graphic are pinned to a rectangle or stretched
        /// over the screen.
        /// </summary>
        private readonly bool _hasFixedSurface;
        /// <summary>
        /// Holds the default value when no surface is given and is read only while _hasFixedSurface
        /// is true.
        /// </summary>
        private readonly GameplayPresentationSurface _surface;
        private readonly VisualElement _background;
        private readonly Image _stageImage;
        private readonly Image _bgaBaseImage;
        private readonly Image _bgaLayerImage;
        private readonly Image _bgaPoorImage;
        private readonly VisualElement _dim;
        /// <summary>
        /// Starts false, matching the inactive graphic object and the None display set in the
        /// constructor.
        /// </summary>
        private bool _visible;

        /// <summary>
        /// No surface, so the playfield fills the screen, and the background panel sorts at 900.
        /// </summary>
        public GameplayPlayfieldPresenter(GameObject owner) : this(owner, null, 900) { }

        /// <summary>
        /// With a surface, the playfield is laid out in the surface's source size and placed at
        /// its TargetRect; without one it fills the screen. sortingOrder places the background
        /// panel among the other UI Toolkit panels.
        /// </summary>
        internal GameplayPlayfieldPresenter(GameObject owner, GameplayPresentationSurface? surface, int sortingOrder)
        {
            // The null check runs before any object is created, so a throw leaves nothing to
            // destroy.
            if (owner == null) throw new ArgumentNullException(nameof(owner));
            _hasFixedSurface = surface.HasValue;
            _surface = surface ?? default(GameplayPresentationSurface);

            // Each instance creates its own PanelSettings and destroys it in Dispose; constant
            // pixel size at scale 1 keeps style lengths in pixels of the source space.
            _panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
            _panelSettings.name = "ProjectQuint Gameplay Playfield Panel";
            _panelSettings.scaleMode = PanelScaleMode.ConstantPixelSize;
            _panelSettings.scale = 1f;
            _panelSettings.sortingOrder = sortingOrder;

            _rootObject = new GameObject("ProjectQuint Gameplay Playfield");
            _rootObject.transform.SetParent(owner.transform, false);
            _document = _rootObject.AddComponent<UIDocument>();
            _document.panelSettings = _panelSettings;

            VisualElement panelRoot = _document.rootVisualElement;
            // Ignoring picking on the root and every layer keeps the panel from taking pointer
            // input meant for other UI.
            panelRoot.pickingMode = PickingMode.Ignore;
            _background = new VisualElement { name = "gameplay-playfield-background", pickingMode = PickingMode.Ignore };
            _background.style.position = Position.Absolute;
            if (_hasFixedSurface)
            {
                _background.style.left = _surface.TargetRect.x;
                _background.style.top = _surface.TargetRect.y;
                _background.style.width = _surface.TargetRect.width;
                _background.style.height = _surface.TargetRect.height;
                // Clipping keeps cinema or cropped images inside the target rectangle.
                _background.style.overflow = Overflow.Hidden;
            }
            else
            {
                _background.style.left = 0f;
                _background.style.top = 0f;
                _background.style.right = 0f;
                _background.style.bottom = 0f;
            }
            _background.style.backgroundColor = Color.black;
            _background.style.display = DisplayStyle.None;
            panelRoot.Add(_background);

            // Back to front: stage image, BGA base, BGA layer, the poor image over both, then the
            // dim that darkens all of them.
            _stageImage = CreateLayer("gameplay-stage-image", ScaleMode.ScaleAndCrop);
            _bgaBaseImage = CreateLayer("gameplay-bga-base", ScaleMode.ScaleToFit);
            _bgaLayerImage = CreateLayer("gameplay-bga-layer", ScaleMode.ScaleToFit);
            _bgaPoorImage = CreateLayer("gameplay-bga-poor", ScaleMode.ScaleToFit);
            _dim = new VisualElement { name = "gameplay-background-dim", pickingMode = PickingMode.Ignore };
            // The dim covers the whole source area, so it darkens every layer below it regardless
            // of the BGA rectangle.
            SetRect(_dim, new Rect(0f, 0f, SourceWidth, SourceHeight));
            _dim.style.backgroundColor = Color.black;
            _dim.style.opacity = 0f;
            // UI Toolkit draws later children on top, so the order of the Add calls sets the layer
            // order.
            _background.Add(_dim);

            _graphicObject = new GameObject("ProjectQuint Gameplay Playfield Graphic");
            _graphicObject.transform.SetParent(_rootObject.transform, false);
            // Unity's uGUI graphics render only under a Canvas, so the Canvas is added before the
            // graphic.
            _graphicObject.AddComponent<Canvas>();
            _graphic = _graphicObject.AddComponent<GameplayPlayfieldGraphic>();
            // Turned off so the playfield never catches raycasts.
            _graphic.raycastTarget = false;
            RectTransform rect = _graphic.rectTransform;
            if (_hasFixedSurface)
            {
                // Top-left anchored at source size, shifted so the crop's corner lands on the
                // target's corner.
                rect.anchorMin = new Vector2(0f, 1f);
                rect.anchorMax = new Vector2(0f, 1f);
                rect.pivot = new Vector2(0f, 1f);
                rect.sizeDelta = new Vector2(_surface.SourceWidth, _surface.SourceHeight);
                // Y is negated because anchored positions grow upward from the top anchor while
                // TargetRect grows downward; for example TargetRect (100, 50), SourceCrop (20, 10)
                // and Scale 2 give (100 - 40, -(50 - 20)) = (60, -30).
                rect.anchoredPosition = new Vector2(
                    _surface.TargetRect.x - _surface.SourceCrop.x * _surface.Scale,
                    -(_surface.TargetRect.y - _surface.SourceCrop.y * _surface.Scale));
            }
            else
            {
                // Stretched anchors with zero size delta make the graphic cover its parent canvas.
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.sizeDelta = Vector2.zero;
                rect.anchoredPosition = Vector2.zero;
            }
            // Hidden until SetVisible(true).
            _graphicObject.SetActive(false);
        }

        public bool IsVisible => _visible;

        /// <summary>
        /// Read on each use, so without a surface the full and cinema rectangles follow the current
        /// screen size at every Update.
        /// </summary>
        private float SourceWidth => _hasFixedSurface ? _surface.SourceWidth : Screen.width;
        private float SourceHeight => _hasFixedSurface ? _surface.SourceHeight : Screen.height;

        public void SetVisible(bool visible)
        {
            // Repeated calls with the same value change nothing; a first SetVisible(false) is a
            // no-op because everything already starts hidden.
            if (_visible == visible) return;
            _visible = visible;
            _graphicObject.SetActive(visible);
            _background.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        internal void SetTelemetryEnabled(bool enabled)
        {
            _graphic.SetTelemetryEnabled(enabled);
        }

        /// <summary>
        /// Passes the graphic's telemetry through unchanged.
        /// </summary>
        internal bool TryConsumeMeshTelemetry(out double elapsedMilliseconds, out int vertexCount)
        {
            return _graphic.TryConsumeMeshTelemetry(out elapsedMilliseconds, out vertexCount);
        }

        /// <summary>
        /// A hidden playfield ignores the frame. The stage image shows whenever it is given; the
        /// BGA layers show only in Full or Cinema mode, Cinema fitting them beside the gear. The
        /// poor image, when given, replaces the base and layer images.
        /// </summary>
        public void Update(
            IReadOnlyList<PlayableNote> visibleNotes,
            RhythmJudgementEngine judgement,
            double songTime,
            IReadOnlyList<bool> laneHeld,
            IReadOnlyList<double> laneFlashTimes,
            Texture stageTexture,
            Texture baseTexture,
            Texture layerTexture,
            Texture poorTexture,
            float backgroundDim,
            float noteSpeed,
            GameplayGearPosition gearPosition,
            GameplayNoteSkin noteSkin,
            LongNoteVisualStyle longNoteStyle,
            BgaDisplayMode bgaMode,
            GameplaySkin skin,
            bool laneSeparatorsEnabled,
            bool hasScratch,
            ScrollMap scrollMap = null,
            double initialTempo = 150d,
            bool autoScratch = false)
        {
            if (!_visible) return;

            // Any mode other than Full or Cinema hands null to every BGA layer, which hides it.
            bool showBga = bgaMode == BgaDisplayMode.Full || bgaMode == BgaDisplayMode.Cinema;
            Rect full = new Rect(0f, 0f, SourceWidth, SourceHeight);
            // Recomputed each frame, so a change of gear position moves the cinema images at once.
            Rect bgaRect = bgaMode == BgaDisplayMode.Cinema ? CalculateCinemaRect(gearPosition) : full;
            // A poor texture counts only while BGA is shown; in other modes it is ignored.
            bool poor = showBga && poorTexture != null;
            SetLayer(_stageImage, stageTexture, full);
            SetLayer(_bgaBaseImage, showBga && !poor ? baseTexture : null, bgaRect);
            SetLayer(_bgaLayerImage, showBga && !poor ? layerTexture : null, bgaRect);
            SetLayer(_bgaPoorImage, poor ? poorTexture : null, bgaRect);
            // Out-of-range dims are pinned, so 1.4 gives a fully black dim and -0.2 none.
            _dim.style.opacity = Mathf.Clamp01(backgroundDim);

            _graphic.UpdateFrame(
                visibleNotes, judgement, songTime, laneHeld, laneFlashTimes, noteSpeed,
                gearPosition, noteSkin, longNoteStyle, skin, laneSeparatorsEnabled, hasScratch,
                scrollMap, initialTempo, autoScratch);
        }

        public void Dispose()
        {
            // Destroying the root also takes its components and the graphic child, which were
            // created under it.
            if (_rootObject != null) DestroyOwnedObject(_rootObject);
            // PanelSettings has no parent object, so it needs its own destroy.
            if (_panelSettings != null) DestroyOwnedObject(_panelSettings);
        }

        /// <summary>
        /// The wider side beside the gear and its 5px frame, less a 24px margin; the image keeps
        /// its aspect inside it.
        /// </summary>
        private Rect CalculateCinemaRect(GameplayGearPosition gearPosition)
        {
            GameplayHudLayout layout = GameplayHudLayout.Calculate(SourceWidth, SourceHeight, gearPosition);
            // Example: source width 1920 with the gear at x 640 to 1040 gives left 635, rightStart
            // 1045 and right 875; the right side wins, as it does on a tie, giving x 1069, y 24
            // and width 827.
            float leftWidth = Mathf.Max(0f, layout.Gear.x - 5f);
            float rightStart = layout.Gear.xMax + 5f;
            float rightWidth = Mathf.Max(0f, SourceWidth - rightStart);
            Rect side = rightWidth >= leftWidth
                ? new Rect(rightStart, 0f, rightWidth, SourceHeight)
                : new Rect(0f, 0f, leftWidth, SourceHeight);
            const float Margin = 24f;
            return new Rect(
                side.x + Margin,
                side.y + Margin,
                Mathf.Max(0f, side.width - Margin * 2f),
                Mathf.Max(0f, side.height - Margin * 2f));
        }

        private Image CreateLayer(string name, ScaleMode scaleMode)
        {
            var image = new Image { name = name, pickingMode = PickingMode.Ignore, scaleMode = scaleMode };
            image.style.display = DisplayStyle.None;
            _background.Add(image);
            return image;
        }

        /// <summary>
        /// Hides the element and clears its image on null; otherwise shows the texture at rect.
        /// </summary>
        private static void SetLayer(Image image, Texture texture, Rect rect)
        {
            if (texture == null)
            {
                // Assigns only when an image is set, so a layer that stays empty is not rewritten
                // each frame.
                if (image.image != null) image.image = null;
                image.style.display = DisplayStyle.None;
                return;
            }

            // ReferenceEquals compares identity, so the same texture is not reassigned every
            // frame.
            if (!ReferenceEquals(image.image, texture)) image.image = texture;
            SetRect(image, rect);
            image.style.display = DisplayStyle.Flex;
        }

        /// <summary>
        /// Coordinates are relative to _background, which is the source area in both layouts.
        /// </summary>
        private static void SetRect(VisualElement element, Rect rect)
        {
            element.style.position = Position.Absolute;
            element.style.left = rect.x;
            element.style.top = rect.y;
            element.style.width = rect.width;
            element.style.height = rect.height;
        }

        private static void DestroyOwnedObject(UnityEngine.Object value)
        {
            // Destroy is deferred and needs play mode, so edit mode uses DestroyImmediate.
            if (UnityEngine.Application.isPlaying) UnityEngine.Object.Destroy(value);
            else UnityEngine.Object.DestroyImmediate(value);
        }
    }
}
