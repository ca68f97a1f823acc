namespace ui.common
{
    /// <summary>The colour schemes of the iGUI elements: for a gray, white or black background.</summary>
    public enum ColorSchemeEnum { None, OnGray, OnWhite, OnBlack }

    /// <summary>The font schemes of the iGUI elements (face and size).</summary>
    public enum FontSchemeEnum { None, FontLight14, FontRegular14, FontMedium13, FontMedium14 }
}
