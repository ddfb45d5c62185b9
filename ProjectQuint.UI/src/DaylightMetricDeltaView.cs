/*
 * Shows a metric value with an optional delta beside it, bound to two labels that must already
 * exist under a given root. The delta gets a tone class chosen by the caller plus a sign class
 * read from its own text. DaylightMetricDeltaContent bundles the three inputs, with null text
 * turned into empty strings, for the overload that takes it.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace ProjectQuint.UI
{
    internal readonly struct DaylightMetricDeltaContent
    {
        public DaylightMetricDeltaContent(
            string value,
            string delta,
            DaylightMetricDeltaTone tone)
        {
            Value = value ?? string.Empty;
            Delta = delta ?? string.Empty;
            Tone = tone;
        }

        public string Value { get; }
        public string Delta { get; }
        public DaylightMetricDeltaTone Tone { get; }
    }

    internal sealed class DaylightMetricDeltaView
    {
        private const string ImprovementClass = "is-improvement";
        private const string RegressionClass = "is-regression";
        private const string NeutralClass = "is-neutral";
        private const string PositiveClass = "is-positive";
        private const string NegativeClass = "is-negative";

        private readonly Font _multilingualFont;
        private readonly Font _displayFont;

        /// <summary>
        /// Nothing is created here: both labels are looked up by name, and a missing one throws
        /// before any classes are added.
        /// </summary>
        public DaylightMetricDeltaView(
            VisualElement root,
            string valueName,
            string deltaName,
            Font multilingualFont,
            Font displayFont)
        {
            Root = root ?? throw new ArgumentNullException(nameof(root));
            _multilingualFont = multilingualFont ??
                throw new ArgumentNullException(nameof(multilingualFont));
            _displayFont = displayFont ??
                throw new ArgumentNullException(nameof(displayFont));
            Value = RequireLabel(valueName);
            Delta = RequireLabel(deltaName);

            Root.AddToClassList("pq-metric-delta");
            Value.AddToClassList("pq-metric-delta__value");
            Delta.AddToClassList("pq-metric-delta__delta");
        }

        public VisualElement Root { get; }
        public Label Value { get; }
        public Label Delta { get; }

        public void SetContent(
            string value,
            string delta,
            DaylightMetricDeltaTone tone)
        {
            // Each label gets a font chosen from its own text.
            DaylightPrismFontPolicy.SetText(
                Value,
                value ?? string.Empty,
                _multilingualFont,
                _displayFont);
            DaylightPrismFontPolicy.SetText(
                Delta,
                delta ?? string.Empty,
                _multilingualFont,
                _displayFont);
            // At most one tone class is on at a time. The Hidden tone sets none of them.
            Delta.EnableInClassList(
                ImprovementClass,
                tone == DaylightMetricDeltaTone.Improvement);
            Delta.EnableInClassList(
                RegressionClass,
                tone == DaylightMetricDeltaTone.Regression);
            Delta.EnableInClassList(
                NeutralClass,
                tone == DaylightMetricDeltaTone.Neutral);

            // Sign classes follow the text, not the tone: " +3" gets the positive class after
            // trimming, "-2" the negative one. Text that starts with anything else, such as "±" or
            // a digit, gets neither.
            string trimmedDelta = (delta ?? string.Empty).TrimStart();
            Delta.EnableInClassList(
                PositiveClass,
                trimmedDelta.StartsWith("+", StringComparison.Ordinal));
            Delta.EnableInClassList(
                NegativeClass,
                trimmedDelta.StartsWith("-", StringComparison.Ordinal));
            // The delta is hidden for the Hidden tone or blank text, but its classes are still
            // updated. The value label is always shown.
            Delta.style.display =
                tone == DaylightMetricDeltaTone.Hidden ||
                    string.IsNullOrWhiteSpace(delta)
                    ? DisplayStyle.None
                    : DisplayStyle.Flex;
        }

        public void SetContent(DaylightMetricDeltaContent content)
        {
            SetContent(content.Value, content.Delta, content.Tone);
        }

        /// <summary>
        /// Takes the first Label with this name under Root; the exception message names the missing
        /// label.
        /// </summary>
        private Label RequireLabel(string name)
        {
            return Root.Q<Label>(name) ??
                throw new InvalidOperationException(
                    "Daylight metric delta label '" + name + "' is missing.");
        }
    }
}
