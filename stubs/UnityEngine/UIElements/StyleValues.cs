// Stands in for Unity's UI Toolkit style values (UnityEngine.UIElements): the inline style of an element
// (IStyle), its resolved values (IResolvedStyle), the style value types and the style enums. Values are kept
// and read back; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword
    {
        Undefined,
        Null,
        Auto,
        None,
        Initial
    }

    public enum LengthUnit
    {
        Pixel,
        Percent
    }

    public enum DisplayStyle
    {
        Flex,
        None
    }

    public enum Visibility
    {
        Visible,
        Hidden
    }

    public enum Position
    {
        Relative,
        Absolute
    }

    public enum FlexDirection
    {
        Column,
        ColumnReverse,
        Row,
        RowReverse
    }

    public enum Align
    {
        Auto,
        FlexStart,
        Center,
        FlexEnd,
        Stretch
    }

    public enum Justify
    {
        FlexStart,
        Center,
        FlexEnd,
        SpaceBetween,
        SpaceAround
    }

    public enum Overflow
    {
        Visible,
        Hidden
    }

    public enum WhiteSpace
    {
        Normal,
        NoWrap
    }

    public struct Length
    {
        public Length(float value)
            : this(value, LengthUnit.Pixel)
        {
        }

        public Length(float value, LengthUnit unit)
        {
            this.value = value;
            this.unit = unit;
        }

        public float value { get; set; }

        public LengthUnit unit { get; set; }

        public static implicit operator Length(float value)
        {
            return new Length(value);
        }

        public override string ToString()
        {
            return unit == LengthUnit.Percent ? value + "%" : value + "px";
        }
    }

    public struct StyleLength
    {
        public StyleLength(float value)
            : this(new Length(value))
        {
        }

        public StyleLength(Length value)
        {
            this.value = value;
            keyword = StyleKeyword.Undefined;
        }

        public StyleLength(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public Length value { get; set; }

        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleLength(float value)
        {
            return new StyleLength(value);
        }

        public static implicit operator StyleLength(Length value)
        {
            return new StyleLength(value);
        }

        public static implicit operator StyleLength(StyleKeyword keyword)
        {
            return new StyleLength(keyword);
        }
    }

    public struct StyleFloat
    {
        public StyleFloat(float value)
        {
            this.value = value;
            keyword = StyleKeyword.Undefined;
        }

        public StyleFloat(StyleKeyword keyword)
        {
            value = 0f;
            this.keyword = keyword;
        }

        public float value { get; set; }

        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleFloat(float value)
        {
            return new StyleFloat(value);
        }

        public static implicit operator StyleFloat(StyleKeyword keyword)
        {
            return new StyleFloat(keyword);
        }
    }

    public struct StyleColor
    {
        public StyleColor(Color value)
        {
            this.value = value;
            keyword = StyleKeyword.Undefined;
        }

        public StyleColor(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public Color value { get; set; }

        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleColor(Color value)
        {
            return new StyleColor(value);
        }

        public static implicit operator StyleColor(StyleKeyword keyword)
        {
            return new StyleColor(keyword);
        }
    }

    public struct StyleEnum<T> where T : struct, System.IConvertible
    {
        public StyleEnum(T value)
        {
            this.value = value;
            keyword = StyleKeyword.Undefined;
        }

        public StyleEnum(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public T value { get; set; }

        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleEnum<T>(T value)
        {
            return new StyleEnum<T>(value);
        }

        public static implicit operator StyleEnum<T>(StyleKeyword keyword)
        {
            return new StyleEnum<T>(keyword);
        }
    }

    public struct Background
    {
        public Texture2D texture { get; set; }

        public static Background FromTexture2D(Texture2D texture)
        {
            return new Background { texture = texture };
        }
    }

    public struct StyleBackground
    {
        public StyleBackground(Texture2D value)
            : this(Background.FromTexture2D(value))
        {
        }

        public StyleBackground(Background value)
        {
            this.value = value;
            keyword = value.texture == null ? StyleKeyword.None : StyleKeyword.Undefined;
        }

        public StyleBackground(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public Background value { get; set; }

        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleBackground(Background value)
        {
            return new StyleBackground(value);
        }

        public static implicit operator StyleBackground(Texture2D value)
        {
            return new StyleBackground(value);
        }

        public static implicit operator StyleBackground(StyleKeyword keyword)
        {
            return new StyleBackground(keyword);
        }
    }

    public struct Scale
    {
        public Scale(Vector3 scale)
        {
            value = scale;
        }

        public Vector3 value { get; set; }

        public static Scale None()
        {
            return new Scale(new Vector3(1f, 1f, 1f));
        }
    }

    public struct StyleScale
    {
        public StyleScale(Scale value)
        {
            this.value = value;
            keyword = StyleKeyword.Undefined;
        }

        public StyleScale(StyleKeyword keyword)
        {
            value = Scale.None();
            this.keyword = keyword;
        }

        public Scale value { get; set; }

        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleScale(Scale value)
        {
            return new StyleScale(value);
        }

        public static implicit operator StyleScale(StyleKeyword keyword)
        {
            return new StyleScale(keyword);
        }
    }

    public struct TransformOrigin
    {
        public TransformOrigin(Length x, Length y, float z = 0f)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public Length x { get; set; }

        public Length y { get; set; }

        public float z { get; set; }
    }

    public struct StyleTransformOrigin
    {
        public StyleTransformOrigin(TransformOrigin value)
        {
            this.value = value;
            keyword = StyleKeyword.Undefined;
        }

        public StyleTransformOrigin(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public TransformOrigin value { get; set; }

        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleTransformOrigin(TransformOrigin value)
        {
            return new StyleTransformOrigin(value);
        }

        public static implicit operator StyleTransformOrigin(StyleKeyword keyword)
        {
            return new StyleTransformOrigin(keyword);
        }
    }

    public struct StyleFont
    {
        public StyleFont(Font value)
        {
            this.value = value;
            keyword = value == null ? StyleKeyword.None : StyleKeyword.Undefined;
        }

        public StyleFont(StyleKeyword keyword)
        {
            value = null;
            this.keyword = keyword;
        }

        public Font value { get; set; }

        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleFont(Font value)
        {
            return new StyleFont(value);
        }

        public static implicit operator StyleFont(StyleKeyword keyword)
        {
            return new StyleFont(keyword);
        }
    }

    public struct FontDefinition
    {
        public Font font { get; set; }

        public static FontDefinition FromFont(Font f)
        {
            return new FontDefinition { font = f };
        }
    }

    public struct StyleFontDefinition
    {
        public StyleFontDefinition(FontDefinition value)
        {
            this.value = value;
            keyword = StyleKeyword.Undefined;
        }

        public StyleFontDefinition(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public FontDefinition value { get; set; }

        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleFontDefinition(FontDefinition value)
        {
            return new StyleFontDefinition(value);
        }

        public static implicit operator StyleFontDefinition(StyleKeyword keyword)
        {
            return new StyleFontDefinition(keyword);
        }
    }

    /// <summary>The inline style of an element: the values set in code or in a UXML style attribute.</summary>
    public interface IStyle
    {
        StyleEnum<Align> alignItems { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleLength bottom { get; set; }
        StyleColor color { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength height { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleLength left { get; set; }
        StyleLength marginTop { get; set; }
        StyleFloat opacity { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleLength right { get; set; }
        StyleScale scale { get; set; }
        StyleLength top { get; set; }
        StyleTransformOrigin transformOrigin { get; set; }
        StyleFont unityFont { get; set; }
        StyleFontDefinition unityFontDefinition { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleColor unityTextOutlineColor { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleLength width { get; set; }
    }

    /// <summary>The values an element ends up with after layout.</summary>
    public interface IResolvedStyle
    {
        /// <summary>
        /// Only width and height are resolved here. Unity's IResolvedStyle also exposes resolved
        /// positions, margins, colors and other computed values.
        /// </summary>
        float width { get; }
        float height { get; }
    }

    internal sealed class InlineStyle : IStyle
    {
        public StyleEnum<Align> alignItems { get; set; } = StyleKeyword.Null;
        public StyleColor backgroundColor { get; set; } = StyleKeyword.Null;
        public StyleBackground backgroundImage { get; set; } = StyleKeyword.Null;
        public StyleColor borderLeftColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderRightColor { get; set; } = StyleKeyword.Null;
        public StyleLength bottom { get; set; } = StyleKeyword.Null;
        public StyleColor color { get; set; } = StyleKeyword.Null;
        public StyleEnum<DisplayStyle> display { get; set; } = StyleKeyword.Null;
        public StyleEnum<FlexDirection> flexDirection { get; set; } = StyleKeyword.Null;
        public StyleFloat flexGrow { get; set; } = StyleKeyword.Null;
        public StyleLength fontSize { get; set; } = StyleKeyword.Null;
        public StyleLength height { get; set; } = StyleKeyword.Null;
        public StyleEnum<Justify> justifyContent { get; set; } = StyleKeyword.Null;
        public StyleLength left { get; set; } = StyleKeyword.Null;
        public StyleLength marginTop { get; set; } = StyleKeyword.Null;
        public StyleFloat opacity { get; set; } = StyleKeyword.Null;
        public StyleEnum<Overflow> overflow { get; set; } = StyleKeyword.Null;
        public StyleEnum<Position> position { get; set; } = StyleKeyword.Null;
        public StyleLength right { get; set; } = StyleKeyword.Null;
        public StyleScale scale { get; set; } = StyleKeyword.Null;
        public StyleLength top { get; set; } = StyleKeyword.Null;
        public StyleTransformOrigin transformOrigin { get; set; } = StyleKeyword.Null;
        public StyleFont unityFont { get; set; } = StyleKeyword.Null;
        public StyleFontDefinition unityFontDefinition { get; set; } = StyleKeyword.Null;
        public StyleEnum<TextAnchor> unityTextAlign { get; set; } = StyleKeyword.Null;
        public StyleColor unityTextOutlineColor { get; set; } = StyleKeyword.Null;
        public StyleEnum<Visibility> visibility { get; set; } = StyleKeyword.Null;
        public StyleEnum<WhiteSpace> whiteSpace { get; set; } = StyleKeyword.Null;
        public StyleLength width { get; set; } = StyleKeyword.Null;

        internal bool IsDisplayNone => display.keyword == StyleKeyword.Undefined && display.value == DisplayStyle.None;

        internal bool IsHidden => visibility.keyword == StyleKeyword.Undefined && visibility.value == Visibility.Hidden;

        // Reads a UXML style attribute ("display: none; width: 120px; ...") into the inline values the
        // stand-in keeps. Properties it does not keep are skipped.
        internal void Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            foreach (string declaration in text.Split(';'))
            {
                int colon = declaration.IndexOf(':');
                if (colon <= 0)
                {
                    continue;
                }
                string property = declaration.Substring(0, colon).Trim().ToLowerInvariant();
                string value = declaration.Substring(colon + 1).Trim();
                string lower = value.ToLowerInvariant();
                switch (property)
                {
                    case "display":
                        // Any display value other than none, even an unrecognised word, becomes
                        // Flex. Visibility, position and flex-direction fall back the same way.
                        // Unity's USS parser does not turn an unknown keyword into a valid value.
                        display = lower == "none" ? DisplayStyle.None : DisplayStyle.Flex;
                        break;
                    case "visibility":
                        visibility = lower == "hidden" ? Visibility.Hidden : Visibility.Visible;
                        break;
                    case "position":
                        position = lower == "absolute" ? Position.Absolute : Position.Relative;
                        break;
                    case "flex-direction":
                        flexDirection = lower == "row" ? FlexDirection.Row
                            : lower == "row-reverse" ? FlexDirection.RowReverse
                            : lower == "column-reverse" ? FlexDirection.ColumnReverse
                            : FlexDirection.Column;
                        break;
                    case "opacity":
                        if (TryParseFloat(lower, out float opacityValue)) opacity = opacityValue;
                        break;
                    case "flex-grow":
                        if (TryParseFloat(lower, out float grow)) flexGrow = grow;
                        break;
                    case "width":
                        width = ParseLength(lower);
                        break;
                    case "height":
                        height = ParseLength(lower);
                        break;
                    case "left":
                        left = ParseLength(lower);
                        break;
                    case "top":
                        top = ParseLength(lower);
                        break;
                    case "right":
                        right = ParseLength(lower);
                        break;
                    case "bottom":
                        bottom = ParseLength(lower);
                        break;
                    case "margin-top":
                        marginTop = ParseLength(lower);
                        break;
                    case "font-size":
                        fontSize = ParseLength(lower);
                        break;
                }
            }
        }

        private static StyleLength ParseLength(string text)
        {
            if (text == "auto")
            {
                return StyleKeyword.Auto;
            }
            if (text.EndsWith("%") && TryParseFloat(text.Substring(0, text.Length - 1), out float percent))
            {
                return new Length(percent, LengthUnit.Percent);
            }
            if (text.EndsWith("px"))
            {
                text = text.Substring(0, text.Length - 2);
            }
            return TryParseFloat(text, out float pixels) ? new StyleLength(pixels) : new StyleLength(StyleKeyword.Null);
        }

        private static bool TryParseFloat(string text, out float value)
        {
            return float.TryParse(text.Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value);
        }
    }

    // The stand-in's layout is plain: a size set in pixels is used as it is, a percentage of the parent's
    // size is worked out, and anything else stretches to the parent (the panel's root has the panel's
    // reference resolution).
    internal sealed class ResolvedStyle : IResolvedStyle
    {
        private readonly VisualElement _owner;

        internal ResolvedStyle(VisualElement owner)
        {
            _owner = owner;
        }

        public float width => Resolve(_owner, true);

        public float height => Resolve(_owner, false);

        /// <summary>
        /// Unlike Unity's flex layout, margins, padding, borders, flex-grow, min and max sizes and
        /// content size play no part here. For example, an element 50% wide inside a parent set to
        /// 300px resolves to 300 * 50 / 100 = 150. A root with no size of its own gets the panel's
        /// reference resolution, 1200 by 800 for a new PanelSettings, rather than the screen size.
        /// </summary>
        private static float Resolve(VisualElement element, bool horizontal)
        {
            var seen = new HashSet<VisualElement>();
            return Resolve(element, horizontal, seen);
        }

        private static float Resolve(VisualElement element, bool horizontal, HashSet<VisualElement> seen)
        {
            if (element == null || !seen.Add(element))
            {
                return float.NaN;
            }
            // Only the element's own inline style is read. Style sheets added through styleSheets
            // never feed these values, whereas Unity's resolved values include USS rules and
            // inherited properties.
            InlineStyle style = element.inlineStyle;
            if (style.IsDisplayNone)
            {
                return 0f;
            }
            StyleLength size = horizontal ? style.width : style.height;
            if (size.keyword == StyleKeyword.Undefined)
            {
                Length length = size.value;
                if (length.unit == LengthUnit.Pixel)
                {
                    return length.value;
                }
                float parentSize = Resolve(element.parent, horizontal, seen);
                return float.IsNaN(parentSize) ? float.NaN : parentSize * length.value / 100f;
            }
            if (element.parent == null)
            {
                Vector2Int reference = element.document?.panelSettings != null
                    ? element.document.panelSettings.referenceResolution
                    : new Vector2Int(0, 0);
                if (reference.x <= 0 || reference.y <= 0)
                {
                    return float.NaN;
                }
                return horizontal ? reference.x : reference.y;
            }
            return Resolve(element.parent, horizontal, seen);
        }
    }
}
