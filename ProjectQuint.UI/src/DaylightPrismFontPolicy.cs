/*
 * Chooses between a multilingual font and a display font for UI Toolkit elements and writes the
 * choice as inline style. Apply sets fonts across a whole tree by class, giving the display font
 * to elements under the display class. SetText and ApplyTextFont choose by content instead, using
 * the multilingual font whenever the shared presentation check says the text needs it.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace ProjectQuint.UI
{
    internal static class DaylightPrismFontPolicy
    {
        internal const string DisplayClassName = "pq-font-display";

        public static void Apply(VisualElement root, Font multilingualFont, Font displayFont)
        {
            if (root == null)
            {
                throw new ArgumentNullException(nameof(root));
            }

            if (multilingualFont == null)
            {
                throw new ArgumentNullException(nameof(multilingualFont));
            }

            if (displayFont == null)
            {
                throw new ArgumentNullException(nameof(displayFont));
            }

            // The root gets the multilingual font first; then each element the query finds is set
            // according to the ancestor walk in UsesDisplayFont.
            ApplyFont(root, multilingualFont);
            root.Query<VisualElement>().ForEach(element =>
            {
                ApplyFont(
                    element,
                    UsesDisplayFont(element, root) ? displayFont : multilingualFont);
            });
        }

        public static void ApplyFont(VisualElement element, Font font)
        {
            if (element == null)
            {
                throw new ArgumentNullException(nameof(element));
            }

            if (font == null)
            {
                throw new ArgumentNullException(nameof(font));
            }

            // Both style properties are set to the same font so they never disagree.
            element.style.unityFont = new StyleFont(font);
            element.style.unityFontDefinition = new StyleFontDefinition(
                FontDefinition.FromFont(font));
        }

        public static void ApplyTextFont(
            VisualElement element,
            string text,
            Font multilingualFont,
            Font displayFont)
        {
            if (element == null)
            {
                throw new ArgumentNullException(nameof(element));
            }

            Font font = SelectFontForText(text, multilingualFont, displayFont);
            // Skips the write when both style values already reference the chosen font, so
            // repeated SetText calls leave the style untouched.
            if (ReferenceEquals(element.style.unityFont.value, font) &&
                ReferenceEquals(element.style.unityFontDefinition.value.font, font))
            {
                return;
            }

            ApplyFont(element, font);
        }

        public static void SetText(
            Label label,
            string text,
            Font multilingualFont,
            Font displayFont)
        {
            if (label == null)
            {
                throw new ArgumentNullException(nameof(label));
            }

            text ??= string.Empty;
            // Text is only assigned when it differs, but the font is checked again on every call.
            if (!string.Equals(label.text, text, StringComparison.Ordinal))
            {
                label.text = text;
            }

            ApplyTextFont(label, text, multilingualFont, displayFont);
        }

        internal static Font SelectFontForText(
            string text,
            Font multilingualFont,
            Font displayFont)
        {
            if (multilingualFont == null)
            {
                throw new ArgumentNullException(nameof(multilingualFont));
            }

            if (displayFont == null)
            {
                throw new ArgumentNullException(nameof(displayFont));
            }

            return ProjectQuintPresentation.RequiresMultilingualFont(text)
                ? multilingualFont
                : displayFont;
        }

        /// <summary>
        /// Walks from the element up through its parents and stops after checking root, so a
        /// display class above root has no effect. Example: a label inside a child of root that
        /// carries the class returns true.
        /// </summary>
        private static bool UsesDisplayFont(
            VisualElement element,
            VisualElement root)
        {
            for (VisualElement current = element; current != null; current = current.parent)
            {
                if (current.ClassListContains(DisplayClassName))
                {
                    return true;
                }

                if (current == root)
                {
                    break;
                }
            }

            return false;
        }
    }
}
