/*
 * Builds a title-and-subtitle header inside a host element. The constructor empties the host, adds
 * variant and tone classes, and creates an accent bar and two labels. SetContent can be called
 * again later to change the text; it picks a font per string through the shared font policy and
 * hides the subtitle when it is blank.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace ProjectQuint.UI
{
    internal sealed class DaylightHeaderView
    {
        private readonly Font _multilingualFont;
        private readonly Font _displayFont;

        public DaylightHeaderView(
            VisualElement host,
            string title,
            string subtitle,
            DaylightHeaderVariant variant,
            DaylightHeaderTone tone,
            Font multilingualFont,
            Font displayFont,
            string titleName = null,
            string subtitleName = null)
        {
            // All three arguments are required; the fonts are kept for every later SetContent.
            Host = host ?? throw new ArgumentNullException(nameof(host));
            _multilingualFont = multilingualFont ??
                throw new ArgumentNullException(nameof(multilingualFont));
            _displayFont = displayFont ??
                throw new ArgumentNullException(nameof(displayFont));

            // Existing children of the host are removed, so the header takes over its host's
            // content.
            Host.Clear();
            Host.AddToClassList("pq-daylight-header");
            // Only Compact and Light are tested: any other variant gets the screen class, and any
            // other tone gets the dark class.
            Host.AddToClassList(variant == DaylightHeaderVariant.Compact
                ? "pq-daylight-header--compact"
                : "pq-daylight-header--screen");
            Host.AddToClassList(tone == DaylightHeaderTone.Light
                ? "pq-daylight-header--light"
                : "pq-daylight-header--dark");

            var accent = new VisualElement
            {
                name = string.IsNullOrWhiteSpace(titleName) ? null : titleName + "-accent",
                pickingMode = PickingMode.Ignore,
            };
            accent.AddToClassList("pq-daylight-header__accent");

            var copy = new VisualElement { pickingMode = PickingMode.Ignore };
            copy.AddToClassList("pq-daylight-header__copy");

            Title = new Label
            {
                name = titleName,
                pickingMode = PickingMode.Ignore,
            };
            Title.AddToClassList("pq-daylight-header__title");
            Title.AddToClassList("pq-font-display");

            Subtitle = new Label
            {
                name = subtitleName,
                pickingMode = PickingMode.Ignore,
            };
            Subtitle.AddToClassList("pq-daylight-header__subtitle");
            Subtitle.AddToClassList("pq-font-display");

            copy.Add(Title);
            copy.Add(Subtitle);
            Host.Add(accent);
            Host.Add(copy);
            SetContent(title, subtitle);
        }

        public VisualElement Host { get; }
        public Label Title { get; }
        public Label Subtitle { get; }

        public void SetContent(string title, string subtitle)
        {
            DaylightPrismFontPolicy.SetText(
                Title,
                title ?? string.Empty,
                _multilingualFont,
                _displayFont);
            DaylightPrismFontPolicy.SetText(
                Subtitle,
                subtitle ?? string.Empty,
                _multilingualFont,
                _displayFont);
            // Tested on the raw argument, so a null, empty or whitespace-only subtitle is hidden
            // while the label still receives empty or blank text.
            Subtitle.style.display = string.IsNullOrWhiteSpace(subtitle)
                ? DisplayStyle.None
                : DisplayStyle.Flex;
        }
    }
}
