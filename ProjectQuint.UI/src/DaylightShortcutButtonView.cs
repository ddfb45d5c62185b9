/*
 * Renders a shortcut key and its action as one upper-case label inside a host, replacing whatever
 * the host held; SetContent can be called again to relabel it.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace ProjectQuint.UI
{
    internal sealed class DaylightShortcutButtonView
    {
        private readonly Font _multilingualFont;
        private readonly Font _displayFont;

        public DaylightShortcutButtonView(
            VisualElement host,
            string shortcut,
            string action,
            Font multilingualFont,
            Font displayFont,
            string labelName = null)
        {
            Host = host ?? throw new ArgumentNullException(nameof(host));
            _multilingualFont = multilingualFont ??
                throw new ArgumentNullException(nameof(multilingualFont));
            _displayFont = displayFont ??
                throw new ArgumentNullException(nameof(displayFont));

            Host.Clear();
            Host.AddToClassList("pq-shortcut-button");
            Label = new Label
            {
                name = labelName,
                pickingMode = PickingMode.Ignore,
            };
            Label.AddToClassList("pq-shortcut-button__text");
            // The display class marks the label, but SetText still picks its font from the text.
            Label.AddToClassList("pq-font-display");
            Host.Add(Label);
            SetContent(shortcut, action);
        }

        public VisualElement Host { get; }
        public Label Label { get; }

        public void SetContent(string shortcut, string action)
        {
            // Example: " enter " and "start" become "ENTER  START", joined by two spaces. When
            // either part is empty only the other is shown, and when both are empty the label is
            // empty.
            string normalizedShortcut = (shortcut ?? string.Empty).Trim().ToUpperInvariant();
            string normalizedAction = (action ?? string.Empty).Trim().ToUpperInvariant();
            string content = string.IsNullOrEmpty(normalizedShortcut)
                ? normalizedAction
                : string.IsNullOrEmpty(normalizedAction)
                    ? normalizedShortcut
                    : normalizedShortcut + "  " + normalizedAction;
            DaylightPrismFontPolicy.SetText(
                Label,
                content,
                _multilingualFont,
                _displayFont);
        }
    }
}
