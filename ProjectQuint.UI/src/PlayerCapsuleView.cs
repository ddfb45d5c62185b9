/*
 * Builds a fixed player capsule under an empty host element and keeps handles to its avatar,
 * monogram, name, level and progress parts. Create builds the tree, applies the fonts and returns
 * a view that holds only the elements that change later. After that, Update rewrites the text and
 * progress width from a profile snapshot, and SetImage switches the avatar between a texture and
 * the monogram. Neither method adds or removes elements, so every later call works on the same
 * tree that Create built.
 */
using System;
using ProjectQuint.Core.Progression;
using UnityEngine;
using UnityEngine.UIElements;

namespace ProjectQuint.UI
{
    /// <summary>
    /// Stable prepared handles for one reusable PLAYER capsule template.
    /// Controllers update the same host tree; they do not instantiate or rebuild this structure.
    /// </summary>
    internal sealed class PlayerCapsuleView
    {
        /// <summary>
        /// Both fonts are stored so that Update can pass them again each time it sets text whose
        /// characters may need the multilingual face.
        /// </summary>
        private readonly Font _multilingualFont;
        private readonly Font _displayFont;
        private readonly VisualElement _avatar;
        private readonly Label _monogram;
        private readonly Label _name;
        private readonly Label _level;
        private readonly VisualElement _progress;

        /// <summary>
        /// Private, so instances come only from Create. Every argument is checked for null, so the
        /// methods can use the fields without null checks.
        /// </summary>
        private PlayerCapsuleView(
            Font multilingualFont,
            Font displayFont,
            VisualElement avatar,
            Label monogram,
            Label name,
            Label level,
            VisualElement progress)
        {
            _multilingualFont = multilingualFont ?? throw new ArgumentNullException(nameof(multilingualFont));
            _displayFont = displayFont ?? throw new ArgumentNullException(nameof(displayFont));
            _avatar = avatar ?? throw new ArgumentNullException(nameof(avatar));
            _monogram = monogram ?? throw new ArgumentNullException(nameof(monogram));
            _name = name ?? throw new ArgumentNullException(nameof(name));
            _level = level ?? throw new ArgumentNullException(nameof(level));
            _progress = progress ?? throw new ArgumentNullException(nameof(progress));
        }

        public static PlayerCapsuleView Create(VisualElement host, Font multilingualFont, Font displayFont)
        {
            if (host == null)
            {
                throw new ArgumentNullException(nameof(host));
            }
            // The capsule must be the host's only content. A host that already has children is
            // rejected rather than added to.
            if (host.childCount != 0)
            {
                throw new InvalidOperationException(
                    $"PLAYER capsule host '{host.name}' must be empty.");
            }

            // Each element's name comes from the host's name, so two capsules under differently
            // named hosts get distinct element names. Every element ignores picking, so pointer
            // events pass through the capsule.
            var card = new VisualElement
            {
                name = host.name + "-card",
                pickingMode = PickingMode.Ignore
            };
            card.AddToClassList("pq-player-capsule");

            var avatar = new VisualElement
            {
                name = host.name + "-avatar",
                pickingMode = PickingMode.Ignore
            };
            avatar.AddToClassList("pq-player-capsule__avatar");
            // "K", "PLAYER" and "PROFILE LV.1" are the texts shown before the first Update call
            // replaces the name and level.
            var monogram = new Label("K")
            {
                name = host.name + "-avatar-monogram",
                pickingMode = PickingMode.Ignore
            };
            monogram.AddToClassList("pq-player-capsule__avatar-label");
            monogram.AddToClassList("pq-font-display");
            avatar.Add(monogram);

            var copy = new VisualElement { pickingMode = PickingMode.Ignore };
            copy.AddToClassList("pq-player-capsule__copy");
            var name = new Label("PLAYER")
            {
                name = host.name + "-name",
                pickingMode = PickingMode.Ignore
            };
            name.AddToClassList("pq-player-capsule__name");
            var level = new Label("PROFILE LV.1")
            {
                name = host.name + "-level",
                pickingMode = PickingMode.Ignore
            };
            level.AddToClassList("pq-player-capsule__level");
            level.AddToClassList("pq-font-display");
            // The track is the container and the inner progress element is the fill. Update sets
            // only the fill's width, as a percentage of the track.
            var track = new VisualElement { pickingMode = PickingMode.Ignore };
            track.AddToClassList("pq-player-capsule__track");
            var progress = new VisualElement
            {
                name = host.name + "-progress",
                pickingMode = PickingMode.Ignore
            };
            progress.AddToClassList("pq-player-capsule__progress");
            track.Add(progress);

            copy.Add(name);
            copy.Add(level);
            copy.Add(track);

            card.Add(avatar);
            card.Add(copy);
            host.Add(card);

            // Fonts are applied only after the whole tree is attached to the host. The name label
            // also gets its current text and both fonts, while the monogram and level get only the
            // display font.
            DaylightPrismFontPolicy.ApplyFont(monogram, displayFont);
            DaylightPrismFontPolicy.ApplyFont(level, displayFont);
            DaylightPrismFontPolicy.ApplyTextFont(
                name,
                name.text,
                multilingualFont,
                displayFont);

            return new PlayerCapsuleView(
                multilingualFont,
                displayFont,
                avatar,
                monogram,
                name,
                level,
                progress);
        }

        /// <summary>
        /// A blank or whitespace-only display name falls back to "PLAYER", and any other name is
        /// trimmed. The level is floored at 1, so a level of 0 shows "PROFILE LV.1". Progress is
        /// clamped to 0..1 and then scaled to a percentage: 0.37 gives a width of 37%, and 1.5
        /// gives 100%.
        /// </summary>
        public void Update(ProfileProgressSnapshot profile)
        {
            DaylightPrismFontPolicy.SetText(
                _name,
                string.IsNullOrWhiteSpace(profile.DisplayName)
                    ? "PLAYER"
                    : profile.DisplayName.Trim(),
                _multilingualFont,
                _displayFont);
            DaylightPrismFontPolicy.SetText(
                _level,
                $"PROFILE LV.{Math.Max(1, profile.Level)}",
                _multilingualFont,
                _displayFont);
            _progress.style.width = new Length(
                Mathf.Clamp01((float)profile.LevelProgress) * 100f,
                LengthUnit.Percent);
        }

        /// <summary>
        /// A null texture clears the background image and shows the monogram. Any other texture
        /// becomes the background and hides the monogram, so exactly one of the two is visible.
        /// </summary>
        public void SetImage(Texture2D texture)
        {
            _avatar.style.backgroundImage = texture == null
                ? new StyleBackground(StyleKeyword.None)
                : new StyleBackground(texture);
            _monogram.style.display = texture == null
                ? DisplayStyle.Flex
                : DisplayStyle.None;
        }
    }
}
