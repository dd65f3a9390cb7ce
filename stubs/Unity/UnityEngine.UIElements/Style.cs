// Stands in for the Unity engine: an element's inline style, and the values resolved from it.
namespace UnityEngine.UIElements
{
    // What code sets on an element (the engine's IStyle); every value starts as not set (keyword Null).
    public sealed class InlineStyle
    {
        public StyleEnum<Align> alignItems { get; set; }
        public StyleEnum<Align> alignSelf { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleBackground backgroundImage { get; set; }
        public StyleColor borderBottomColor { get; set; }
        public StyleLength borderBottomLeftRadius { get; set; }
        public StyleLength borderBottomRightRadius { get; set; }
        public StyleFloat borderBottomWidth { get; set; }
        public StyleColor borderLeftColor { get; set; }
        public StyleFloat borderLeftWidth { get; set; }
        public StyleColor borderRightColor { get; set; }
        public StyleFloat borderRightWidth { get; set; }
        public StyleColor borderTopColor { get; set; }
        public StyleLength borderTopLeftRadius { get; set; }
        public StyleLength borderTopRightRadius { get; set; }
        public StyleFloat borderTopWidth { get; set; }
        public StyleLength bottom { get; set; }
        public StyleColor color { get; set; }
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleEnum<FlexDirection> flexDirection { get; set; }
        public StyleFloat flexGrow { get; set; }
        public StyleFloat flexShrink { get; set; }
        public StyleLength fontSize { get; set; }
        public StyleLength height { get; set; }
        public StyleEnum<Justify> justifyContent { get; set; }
        public StyleLength left { get; set; }
        public StyleLength letterSpacing { get; set; }
        public StyleLength marginBottom { get; set; }
        public StyleLength marginLeft { get; set; }
        public StyleLength marginRight { get; set; }
        public StyleLength marginTop { get; set; }
        public StyleLength maxHeight { get; set; }
        public StyleLength maxWidth { get; set; }
        public StyleLength minHeight { get; set; }
        public StyleLength minWidth { get; set; }
        public StyleFloat opacity { get; set; }
        public StyleEnum<Overflow> overflow { get; set; }
        public StyleLength paddingBottom { get; set; }
        public StyleLength paddingLeft { get; set; }
        public StyleLength paddingRight { get; set; }
        public StyleLength paddingTop { get; set; }
        public StyleEnum<Position> position { get; set; }
        public StyleLength right { get; set; }
        public StyleRotate rotate { get; set; }
        public StyleScale scale { get; set; }
        public StyleTextShadow textShadow { get; set; }
        public StyleLength top { get; set; }
        public StyleTransformOrigin transformOrigin { get; set; }
        public StyleTranslate translate { get; set; }
        public StyleColor unityBackgroundImageTintColor { get; set; }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        public StyleEnum<TextAnchor> unityTextAlign { get; set; }
        public StyleEnum<Visibility> visibility { get; set; }
        public StyleEnum<WhiteSpace> whiteSpace { get; set; }
        public StyleLength width { get; set; }
    }

    public interface IResolvedStyle
    {
        Color backgroundColor { get; }
        Background backgroundImage { get; }
        DisplayStyle display { get; }
        float fontSize { get; }
        float height { get; }
        float opacity { get; }
        Visibility visibility { get; }
        float width { get; }
    }

    // The values in effect: what was set inline, else the inherited value or the default.
    sealed class ResolvedStyle : IResolvedStyle
    {
        internal const float DefaultFontSize = 12f;
        readonly VisualElement _owner;

        internal ResolvedStyle(VisualElement owner) { _owner = owner; }

        /// <summary>
        /// Only the inline style feeds these values. Unity also applies the matching USS rules from
        /// style sheets when it resolves a style.
        /// </summary>
        InlineStyle Inline => _owner.style;

        public Color backgroundColor => Inline.backgroundColor.keyword == StyleKeyword.Undefined ? Inline.backgroundColor.value : Color.clear;
        public Background backgroundImage => Inline.backgroundImage.keyword == StyleKeyword.Undefined ? Inline.backgroundImage.value : default;
        public DisplayStyle display => Inline.display.keyword == StyleKeyword.Undefined ? Inline.display.value : DisplayStyle.Flex;
        public float opacity => Inline.opacity.keyword == StyleKeyword.Undefined ? Inline.opacity.value : 1f;
        public float width => _owner.layout.width;
        public float height => _owner.layout.height;

        public float fontSize
        {
            get
            {
                for (VisualElement e = _owner; e != null; e = e.parent)
                    if (e.style.fontSize.keyword == StyleKeyword.Undefined)
                        return e.style.fontSize.value.Resolve(e.parent != null ? e.parent.resolvedStyle.fontSize : DefaultFontSize);
                return DefaultFontSize;
            }
        }

        public Visibility visibility
        {
            get
            {
                for (VisualElement e = _owner; e != null; e = e.parent)
                    if (e.style.visibility.keyword == StyleKeyword.Undefined) return e.style.visibility.value;
                return Visibility.Visible;
            }
        }
    }
}
