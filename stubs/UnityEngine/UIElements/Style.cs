// Stand-in for the engine's UI Toolkit: inline style values, kept as set (no USS, no layout).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Holds inline style values as plain structs with value-or-keyword wrappers. InlineStyle
    /// starts every property at StyleKeyword.Null. ResolvedStyle reads those inline values back,
    /// falling to inherited or fixed defaults where none is set. No style sheet or cascade feeds
    /// them. Several value types carry fewer fields than Unity's, so some styles cannot be
    /// expressed here.
    /// </summary>
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum Overflow { Visible, Hidden }
    public enum WhiteSpace { Normal, NoWrap, Pre, PreWrap }
    public enum TextOverflow { Clip, Ellipsis }
    public enum BackgroundSizeType { Length, Cover, Contain }
    public enum BackgroundPositionKeyword { Center, Top, Bottom, Left, Right }
    public enum Repeat { NoRepeat, Space, Round, RepeatX, RepeatY, Repeat }

    public struct Length : IEquatable<Length>
    {
        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; }

        public float value { get; set; }
        public LengthUnit unit { get; set; }

        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);

        public static implicit operator Length(float value) => new Length(value);
        public static bool operator ==(Length a, Length b) => a.Equals(b);
        public static bool operator !=(Length a, Length b) => !a.Equals(b);
        public bool Equals(Length o) => value == o.value && unit == o.unit;
        public override bool Equals(object obj) => obj is Length l && Equals(l);
        public override int GetHashCode() => HashCode.Combine(value, unit);
        public override string ToString() => value.ToString(System.Globalization.CultureInfo.InvariantCulture) + (unit == LengthUnit.Percent ? "%" : "px");
    }

    /// <summary>
    /// Keeps a bare number taken as degrees; Unity's Angle also stores a unit (gradians, radians or
    /// turns), which cannot be expressed with this stub.
    /// </summary>
    public struct Angle : IEquatable<Angle>
    {
        public Angle(float value) { this.value = value; }

        // In degrees.
        public float value { get; set; }

        public static Angle Degrees(float value) => new Angle(value);

        public static implicit operator Angle(float value) => new Angle(value);
        public static bool operator ==(Angle a, Angle b) => a.Equals(b);
        public static bool operator !=(Angle a, Angle b) => !a.Equals(b);
        public bool Equals(Angle o) => value == o.value;
        public override bool Equals(object obj) => obj is Angle a && Equals(a);
        public override int GetHashCode() => value.GetHashCode();
    }

    /// <summary>
    /// Has no z component, unlike Unity's Translate, so only 2D offsets can be given.
    /// </summary>
    public struct Translate : IEquatable<Translate>
    {
        public Translate(Length x, Length y) { this.x = x; this.y = y; }

        public Length x { get; set; }
        public Length y { get; set; }

        public bool Equals(Translate o) => x == o.x && y == o.y;
        public override bool Equals(object obj) => obj is Translate t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(x, y);
    }

    public struct Rotate : IEquatable<Rotate>
    {
        public Rotate(Angle angle) { this.angle = angle; }

        public Angle angle { get; set; }

        public bool Equals(Rotate o) => angle == o.angle;
        public override bool Equals(object obj) => obj is Rotate r && Equals(r);
        public override int GetHashCode() => angle.GetHashCode();
    }

    public struct Scale : IEquatable<Scale>
    {
        public Scale(Vector3 scale) { value = scale; }

        public Vector3 value { get; set; }

        public bool Equals(Scale o) => value == o.value;
        public override bool Equals(object obj) => obj is Scale s && Equals(s);
        public override int GetHashCode() => value.GetHashCode();
    }

    /// <summary>
    /// Has no z component, unlike Unity's TransformOrigin.
    /// </summary>
    public struct TransformOrigin : IEquatable<TransformOrigin>
    {
        public TransformOrigin(Length x, Length y) { this.x = x; this.y = y; }

        public Length x { get; set; }
        public Length y { get; set; }

        public bool Equals(TransformOrigin o) => x == o.x && y == o.y;
        public override bool Equals(object obj) => obj is TransformOrigin t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(x, y);
    }

    /// <summary>
    /// Empty in this stub, while Unity's TextShadow holds an offset, blur radius and color, so no
    /// shadow can be described here.
    /// </summary>
    public struct TextShadow { }

    /// <summary>
    /// Unity's Background can also hold a vector image; this one holds only a texture, sprite or
    /// render texture.
    /// </summary>
    public struct Background : IEquatable<Background>
    {
        public Texture2D texture { get; set; }
        public Sprite sprite { get; set; }
        public RenderTexture renderTexture { get; set; }

        public static Background FromRenderTexture(RenderTexture rt) => new Background { renderTexture = rt };

        public static bool operator ==(Background a, Background b) => a.Equals(b);
        public static bool operator !=(Background a, Background b) => !a.Equals(b);
        public bool Equals(Background o) => texture == o.texture && sprite == o.sprite && renderTexture == o.renderTexture;
        public override bool Equals(object obj) => obj is Background b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(texture, sprite, renderTexture);
    }

    /// <summary>
    /// Keeps only the size type, while Unity's BackgroundSize also carries x and y lengths, so an
    /// explicitly sized background cannot be given here.
    /// </summary>
    public struct BackgroundSize : IEquatable<BackgroundSize>
    {
        public BackgroundSize(BackgroundSizeType sizeType) { this.sizeType = sizeType; }

        public BackgroundSizeType sizeType { get; set; }

        public bool Equals(BackgroundSize o) => sizeType == o.sizeType;
        public override bool Equals(object obj) => obj is BackgroundSize b && Equals(b);
        public override int GetHashCode() => sizeType.GetHashCode();
    }

    /// <summary>
    /// Keeps only the keyword, while Unity's BackgroundPosition also carries an offset length from
    /// that edge.
    /// </summary>
    public struct BackgroundPosition : IEquatable<BackgroundPosition>
    {
        public BackgroundPosition(BackgroundPositionKeyword keyword) { this.keyword = keyword; }

        public BackgroundPositionKeyword keyword { get; set; }

        public bool Equals(BackgroundPosition o) => keyword == o.keyword;
        public override bool Equals(object obj) => obj is BackgroundPosition b && Equals(b);
        public override int GetHashCode() => keyword.GetHashCode();
    }

    public struct BackgroundRepeat : IEquatable<BackgroundRepeat>
    {
        public BackgroundRepeat(Repeat repeatX, Repeat repeatY) { x = repeatX; y = repeatY; }

        public Repeat x { get; set; }
        public Repeat y { get; set; }

        public bool Equals(BackgroundRepeat o) => x == o.x && y == o.y;
        public override bool Equals(object obj) => obj is BackgroundRepeat b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(x, y);
    }

    // A style value is a value or a keyword (Null: no inline value).
    public struct StyleLength : IEquatable<StyleLength>
    {
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
        public static bool operator ==(StyleLength a, StyleLength b) => a.Equals(b);
        public static bool operator !=(StyleLength a, StyleLength b) => !a.Equals(b);
        public bool Equals(StyleLength o) => value == o.value && keyword == o.keyword;
        public override bool Equals(object obj) => obj is StyleLength s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : value.ToString();
    }

    public struct StyleFloat : IEquatable<StyleFloat>
    {
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword keyword) { value = 0f; this.keyword = keyword; }

        public float value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
        public static bool operator ==(StyleFloat a, StyleFloat b) => a.Equals(b);
        public static bool operator !=(StyleFloat a, StyleFloat b) => !a.Equals(b);
        public bool Equals(StyleFloat o) => value == o.value && keyword == o.keyword;
        public override bool Equals(object obj) => obj is StyleFloat s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public struct StyleColor : IEquatable<StyleColor>
    {
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword keyword) { value = Color.clear; this.keyword = keyword; }

        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
        public static bool operator ==(StyleColor a, StyleColor b) => a.Equals(b);
        public static bool operator !=(StyleColor a, StyleColor b) => !a.Equals(b);
        public bool Equals(StyleColor o) => value == o.value && keyword == o.keyword;
        public override bool Equals(object obj) => obj is StyleColor s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public T value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);
        public bool Equals(StyleEnum<T> o) => EqualityComparer<T>.Default.Equals(value, o.value) && keyword == o.keyword;
        public override bool Equals(object obj) => obj is StyleEnum<T> s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : value.ToString();
    }

    public struct StyleBackground : IEquatable<StyleBackground>
    {
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D v) : this(new Background { texture = v }) { }
        public StyleBackground(Sprite v) : this(new Background { sprite = v }) { }
        public StyleBackground(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(Texture2D v) => new StyleBackground(v);
        public static implicit operator StyleBackground(Sprite v) => new StyleBackground(v);
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
        public static bool operator ==(StyleBackground a, StyleBackground b) => a.Equals(b);
        public static bool operator !=(StyleBackground a, StyleBackground b) => !a.Equals(b);
        public bool Equals(StyleBackground o) => value == o.value && keyword == o.keyword;
        public override bool Equals(object obj) => obj is StyleBackground s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    /// <summary>
    /// Unlike Unity's, this wrapper and the style wrappers after it define no Equals override or ==
    /// operator, so == between two of them does not compile and Equals falls back to the default
    /// field-by-field struct comparison.
    /// </summary>
    public struct StyleTranslate
    {
        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public Translate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
        public static implicit operator StyleTranslate(StyleKeyword k) => new StyleTranslate(k);
    }

    public struct StyleRotate
    {
        public StyleRotate(Rotate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleRotate(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public Rotate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
        public static implicit operator StyleRotate(StyleKeyword k) => new StyleRotate(k);
    }

    public struct StyleScale
    {
        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public Scale value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
        public static implicit operator StyleScale(StyleKeyword k) => new StyleScale(k);
    }

    public struct StyleTransformOrigin
    {
        public StyleTransformOrigin(TransformOrigin v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTransformOrigin(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public TransformOrigin value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleTransformOrigin(TransformOrigin v) => new StyleTransformOrigin(v);
        public static implicit operator StyleTransformOrigin(StyleKeyword k) => new StyleTransformOrigin(k);
    }

    public struct StyleTextShadow
    {
        public StyleTextShadow(TextShadow v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTextShadow(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public TextShadow value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleTextShadow(TextShadow v) => new StyleTextShadow(v);
        public static implicit operator StyleTextShadow(StyleKeyword k) => new StyleTextShadow(k);
    }

    public struct StyleBackgroundSize
    {
        public StyleBackgroundSize(BackgroundSize v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundSize(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public BackgroundSize value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleBackgroundSize(BackgroundSize v) => new StyleBackgroundSize(v);
        public static implicit operator StyleBackgroundSize(StyleKeyword k) => new StyleBackgroundSize(k);
    }

    public struct StyleBackgroundPosition
    {
        public StyleBackgroundPosition(BackgroundPosition v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundPosition(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public BackgroundPosition value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleBackgroundPosition(BackgroundPosition v) => new StyleBackgroundPosition(v);
        public static implicit operator StyleBackgroundPosition(StyleKeyword k) => new StyleBackgroundPosition(k);
    }

    public struct StyleBackgroundRepeat
    {
        public StyleBackgroundRepeat(BackgroundRepeat v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundRepeat(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public BackgroundRepeat value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleBackgroundRepeat(BackgroundRepeat v) => new StyleBackgroundRepeat(v);
        public static implicit operator StyleBackgroundRepeat(StyleKeyword k) => new StyleBackgroundRepeat(k);
    }

    /// <summary>
    /// Covers only part of Unity's IStyle, so properties missing here, such as the font and
    /// transition ones, cannot be set through this stub.
    /// </summary>
    public interface IStyle
    {
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleFloat opacity { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength minWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength maxHeight { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleLength flexBasis { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleColor color { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleEnum<ScaleMode> unityBackgroundScaleMode { get; set; }
        StyleBackgroundSize backgroundSize { get; set; }
        StyleBackgroundPosition backgroundPositionX { get; set; }
        StyleBackgroundPosition backgroundPositionY { get; set; }
        StyleBackgroundRepeat backgroundRepeat { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength letterSpacing { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleEnum<TextOverflow> textOverflow { get; set; }
        StyleTextShadow textShadow { get; set; }
        StyleTranslate translate { get; set; }
        StyleRotate rotate { get; set; }
        StyleScale scale { get; set; }
        StyleTransformOrigin transformOrigin { get; set; }
    }

    // The element's inline style: every value as the game set it.
    internal sealed class InlineStyle : IStyle
    {
        public StyleEnum<DisplayStyle> display { get; set; } = StyleKeyword.Null;
        public StyleEnum<Visibility> visibility { get; set; } = StyleKeyword.Null;
        public StyleEnum<Position> position { get; set; } = StyleKeyword.Null;
        public StyleEnum<Overflow> overflow { get; set; } = StyleKeyword.Null;
        public StyleFloat opacity { get; set; } = StyleKeyword.Null;
        public StyleLength left { get; set; } = StyleKeyword.Null;
        public StyleLength top { get; set; } = StyleKeyword.Null;
        public StyleLength right { get; set; } = StyleKeyword.Null;
        public StyleLength bottom { get; set; } = StyleKeyword.Null;
        public StyleLength width { get; set; } = StyleKeyword.Null;
        public StyleLength height { get; set; } = StyleKeyword.Null;
        public StyleLength minWidth { get; set; } = StyleKeyword.Null;
        public StyleLength minHeight { get; set; } = StyleKeyword.Null;
        public StyleLength maxWidth { get; set; } = StyleKeyword.Null;
        public StyleLength maxHeight { get; set; } = StyleKeyword.Null;
        public StyleLength marginLeft { get; set; } = StyleKeyword.Null;
        public StyleLength marginTop { get; set; } = StyleKeyword.Null;
        public StyleLength marginRight { get; set; } = StyleKeyword.Null;
        public StyleLength marginBottom { get; set; } = StyleKeyword.Null;
        public StyleLength paddingLeft { get; set; } = StyleKeyword.Null;
        public StyleLength paddingTop { get; set; } = StyleKeyword.Null;
        public StyleLength paddingRight { get; set; } = StyleKeyword.Null;
        public StyleLength paddingBottom { get; set; } = StyleKeyword.Null;
        public StyleFloat flexGrow { get; set; } = StyleKeyword.Null;
        public StyleFloat flexShrink { get; set; } = StyleKeyword.Null;
        public StyleLength flexBasis { get; set; } = StyleKeyword.Null;
        public StyleEnum<FlexDirection> flexDirection { get; set; } = StyleKeyword.Null;
        public StyleEnum<Wrap> flexWrap { get; set; } = StyleKeyword.Null;
        public StyleEnum<Align> alignItems { get; set; } = StyleKeyword.Null;
        public StyleEnum<Align> alignSelf { get; set; } = StyleKeyword.Null;
        public StyleEnum<Justify> justifyContent { get; set; } = StyleKeyword.Null;
        public StyleColor color { get; set; } = StyleKeyword.Null;
        public StyleColor backgroundColor { get; set; } = StyleKeyword.Null;
        public StyleBackground backgroundImage { get; set; } = StyleKeyword.Null;
        public StyleColor unityBackgroundImageTintColor { get; set; } = StyleKeyword.Null;
        public StyleEnum<ScaleMode> unityBackgroundScaleMode { get; set; } = StyleKeyword.Null;
        public StyleBackgroundSize backgroundSize { get; set; } = StyleKeyword.Null;
        public StyleBackgroundPosition backgroundPositionX { get; set; } = StyleKeyword.Null;
        public StyleBackgroundPosition backgroundPositionY { get; set; } = StyleKeyword.Null;
        public StyleBackgroundRepeat backgroundRepeat { get; set; } = StyleKeyword.Null;
        public StyleColor borderLeftColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderTopColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderRightColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderBottomColor { get; set; } = StyleKeyword.Null;
        public StyleFloat borderLeftWidth { get; set; } = StyleKeyword.Null;
        public StyleFloat borderTopWidth { get; set; } = StyleKeyword.Null;
        public StyleFloat borderRightWidth { get; set; } = StyleKeyword.Null;
        public StyleFloat borderBottomWidth { get; set; } = StyleKeyword.Null;
        public StyleLength borderTopLeftRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderTopRightRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderBottomLeftRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderBottomRightRadius { get; set; } = StyleKeyword.Null;
        public StyleLength fontSize { get; set; } = StyleKeyword.Null;
        public StyleLength letterSpacing { get; set; } = StyleKeyword.Null;
        public StyleEnum<TextAnchor> unityTextAlign { get; set; } = StyleKeyword.Null;
        public StyleEnum<WhiteSpace> whiteSpace { get; set; } = StyleKeyword.Null;
        public StyleEnum<TextOverflow> textOverflow { get; set; } = StyleKeyword.Null;
        public StyleTextShadow textShadow { get; set; } = StyleKeyword.Null;
        public StyleTranslate translate { get; set; } = StyleKeyword.Null;
        public StyleRotate rotate { get; set; } = StyleKeyword.Null;
        public StyleScale scale { get; set; } = StyleKeyword.Null;
        public StyleTransformOrigin transformOrigin { get; set; } = StyleKeyword.Null;
    }

    /// <summary>
    /// Exposes only a handful of Unity's resolved properties.
    /// </summary>
    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
        Visibility visibility { get; }
        Position position { get; }
        float opacity { get; }
        float width { get; }
        float height { get; }
        float paddingTop { get; }
        float paddingBottom { get; }
        float fontSize { get; }
        WhiteSpace whiteSpace { get; }
        Color backgroundColor { get; }
        Background backgroundImage { get; }
    }

    // Resolved values: the inline value where one is set, else the inherited or initial value;
    // sizes fall back to the layout (zero but for the screen and absolutely placed elements).
    internal sealed class ResolvedStyle : IResolvedStyle
    {
        readonly VisualElement owner;
        public ResolvedStyle(VisualElement owner) { this.owner = owner; }
        IStyle s => owner.style;

        static bool Set(StyleKeyword k) => k == StyleKeyword.Undefined;
        static float Pixels(StyleLength l, float fallback) =>
            Set(l.keyword) && l.value.unit == LengthUnit.Pixel ? l.value.value : fallback;

        public DisplayStyle display => Set(s.display.keyword) ? s.display.value : DisplayStyle.Flex;
        public Visibility visibility => Set(s.visibility.keyword) ? s.visibility.value
            : owner.hierarchy.parent != null ? owner.hierarchy.parent.resolvedStyle.visibility : Visibility.Visible;
        public Position position => Set(s.position.keyword) ? s.position.value : Position.Relative;
        public float opacity => Set(s.opacity.keyword) ? s.opacity.value : 1f;
        /// <summary>
        /// A pixel inline width is returned as set, even with no layout, whereas Unity's
        /// resolvedStyle.width reports the laid-out width; a percent or unset width falls back to
        /// layout.
        /// </summary>
        public float width => Pixels(s.width, owner.layout.width);
        public float height => Pixels(s.height, owner.layout.height);
        public float paddingTop => Pixels(s.paddingTop, 0f);
        public float paddingBottom => Pixels(s.paddingBottom, 0f);
        public float fontSize => Pixels(s.fontSize, owner.hierarchy.parent != null ? owner.hierarchy.parent.resolvedStyle.fontSize : 12f);
        public WhiteSpace whiteSpace => Set(s.whiteSpace.keyword) ? s.whiteSpace.value
            : owner.hierarchy.parent != null ? owner.hierarchy.parent.resolvedStyle.whiteSpace : WhiteSpace.Normal;
        public Color backgroundColor => Set(s.backgroundColor.keyword) ? s.backgroundColor.value : Color.clear;
        public Background backgroundImage => Set(s.backgroundImage.keyword) ? s.backgroundImage.value : default;
    }
}
