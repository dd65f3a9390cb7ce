// Stands in for the Unity engine: UI Toolkit style values (lengths, keywords, transforms, backgrounds).
using System;

namespace UnityEngine.UIElements
{
    // Null (not set inline) comes first, so a style value never set reads as Null; a value set reads as Undefined.
    public enum StyleKeyword { Null, Undefined, Auto, None }

    public enum LengthUnit { Pixel, Percent }

    public struct Length
    {
        public float value;
        public LengthUnit unit;

        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }

        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);

        // The length in pixels against the size it is a share of.
        internal float Resolve(float of) => unit == LengthUnit.Percent ? of * value / 100f : value;

        public static implicit operator Length(float value) => new Length(value);
    }

    /// <summary>
    /// Holds degrees only, with no readable value or unit; Unity's Angle also keeps a unit, which
    /// may be degrees, gradians, radians or turns.
    /// </summary>
    public struct Angle
    {
        readonly float _degrees;

        public Angle(float degrees) { _degrees = degrees; }

        public static Angle Degrees(float value) => new Angle(value);

        public static implicit operator Angle(float degrees) => new Angle(degrees);
    }

    public struct Translate
    {
        public Length x;
        public Length y;

        public Translate(Length x, Length y) { this.x = x; this.y = y; }
    }

    public struct Scale
    {
        public Vector3 value;

        public Scale(Vector3 scale) { value = scale; }
    }

    public struct Rotate
    {
        public Angle angle;

        public Rotate(Angle angle) { this.angle = angle; }
    }

    public struct TransformOrigin
    {
        public Length x;
        public Length y;

        public TransformOrigin(Length x, Length y) { this.x = x; this.y = y; }
    }

    public struct TextShadow
    {
        public Vector2 offset;
        public float blurRadius;
        public Color color;
    }

    // A vector drawing; only carried by a background here.
    public class VectorImage : Object { }

    public struct Background
    {
        public Texture2D texture;
        public Sprite sprite;
        public RenderTexture renderTexture;
        public VectorImage vectorImage;
    }

    public struct StyleLength
    {
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }

        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
    }

    public struct StyleFloat
    {
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword k) { value = 0f; keyword = k; }

        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
    }

    public struct StyleColor
    {
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { value = default; keyword = k; }

        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
    }

    // Compared by keyword and value, so a value never set (Null) equals no value set in code.
    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }

        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);
        public bool Equals(StyleEnum<T> o) => keyword == o.keyword && value.Equals(o.value);
        public override bool Equals(object obj) => obj is StyleEnum<T> s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    /// <summary>
    /// Unlike Unity, this stub has no conversion from a StyleKeyword or from a Background, so
    /// assigning either to a style property won't compile against it.
    /// </summary>
    public struct StyleBackground
    {
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleBackground(Texture2D v) { value = new Background { texture = v }; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Sprite v) { value = new Background { sprite = v }; keyword = StyleKeyword.Undefined; }
        public StyleBackground(StyleKeyword k) { value = default; keyword = k; }

        public static implicit operator StyleBackground(Texture2D v) => new StyleBackground(v);
    }

    /// <summary>
    /// StyleTranslate, StyleRotate, StyleTransformOrigin, StyleTextShadow and StyleEnum have no
    /// StyleKeyword constructor or conversion here, though Unity gives each of them one.
    /// </summary>
    public struct StyleTranslate
    {
        public Translate value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }

        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
    }

    public struct StyleScale
    {
        public Scale value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(StyleKeyword k) { value = default; keyword = k; }

        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
        public static implicit operator StyleScale(StyleKeyword k) => new StyleScale(k);
    }

    public struct StyleRotate
    {
        public Rotate value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleRotate(Rotate v) { value = v; keyword = StyleKeyword.Undefined; }

        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
    }

    public struct StyleTransformOrigin
    {
        public TransformOrigin value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleTransformOrigin(TransformOrigin v) { value = v; keyword = StyleKeyword.Undefined; }

        public static implicit operator StyleTransformOrigin(TransformOrigin v) => new StyleTransformOrigin(v);
    }

    public struct StyleTextShadow
    {
        public TextShadow value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleTextShadow(TextShadow v) { value = v; keyword = StyleKeyword.Undefined; }

        public static implicit operator StyleTextShadow(TextShadow v) => new StyleTextShadow(v);
    }

    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Relative, Absolute }
    /// <summary>
    /// Align, Justify, FlexDirection and WhiteSpace carry only some of Unity's members: Align lacks
    /// FlexEnd and FlexDirection lacks the reverse directions. As a result, Stretch and Row have
    /// other numeric values than in Unity.
    /// </summary>
    public enum Align { Auto, FlexStart, Center, Stretch }
    public enum Justify { FlexStart, Center }
    public enum FlexDirection { Column, Row }
    public enum Overflow { Visible, Hidden }
    public enum WhiteSpace { Normal }
}
