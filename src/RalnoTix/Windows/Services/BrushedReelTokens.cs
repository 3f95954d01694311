/*
 * Groups the interface's design values into compile-time integer and double constants, plus one
 * immutable colour record type with a light and a dark instance. Nothing here holds mutable state
 * or runs logic: callers read the constants directly and pick one of the two shared static
 * palettes. Every member is const or static readonly, so values are fixed at build or
 * type-initialisation time. Several constants carry equal values but stay independent, so editing
 * one changes only that name.
 */
namespace RalnoTix.Windows.Services;

using System.Windows.Media;

/// <summary>
/// 「Brushed Reel」 design tokens — engraved-plate aesthetic. Numeric constants are
/// px values; the two palettes (light and dark) are parallel Color records.
/// </summary>
internal static class BrushedReelTokens
{
    // Spacing
    internal const int Margin          = 22;
    /// <summary>
    /// Equal to Margin and PageMargin only by value, so changing one of the three leaves the other
    /// two at 22.
    /// </summary>
    internal const int StripPadding    = 22;
    internal const int Knob            = 44;
    internal const int KnobGap         = 30;
    internal const int RowHeight       = 68;
    internal const int SectionGap      = 28;
    internal const int Hairline        = 1;
    internal const int RowGap          = 10;
    internal const int RowPadding      = 14;
    internal const int CardPadding     = 16;
    internal const int SearchHeight    = 44;
    internal const int ChipHeight      = 44;
    internal const int DockHeight      = 72;

    // Type scale
    internal const int TimecodeHeroSize    = 64;
    internal const int TimecodeSize        = 34;
    internal const int PageTitleSize       = 30;
    internal const int RowTitleSize        = 18;
    internal const int BodySize            = 16;
    internal const int StripLabelSize      = 13;
    internal const int EngravedLabelSize   = 12;
    internal const int ChipDigitsSize      = 13;
    internal const int MicroSize           = 10;
    /// <summary>
    /// The largest size in the type scale, yet still equal to Knob and TouchSize at 44 only by
    /// coincidence of value.
    /// </summary>
    internal const int EngravedWordmarkSize = 44;

    // Radii / borders
    internal const int ChipRadius     = 6;
    internal const int PlateRadius    = 12;
    /// <summary>
    /// Zero yields square corners, as does DockRadius below, unlike the rounded chip, plate, card
    /// and panel radii.
    /// </summary>
    internal const int StripRadius    = 0;
    internal const int CardRadius     = 14;
    internal const int PanelRadius    = 14;
    internal const int DockRadius     = 0;
    internal const int PageMargin     = 22;

    // Voice-app type scale
    internal const int PromptSize         = 18;
    internal const int UserSize           = 16;
    internal const int ReplySize          = 16;
    internal const int ListSize           = 16;
    internal const int CompactSize        = 44;

    // Minimum touch target
    internal const int TouchSize          = 44;

    // Press-spring visual feedback
    internal const double PressScale = 0.99;

    // Deck dimensions
    internal const int IdleWidth       = 152;
    /// <summary>
    /// ActiveWidth exceeds IdleWidth by 32 px, while CapsuleHeight is one shared value rather than
    /// one per width.
    /// </summary>
    internal const int ActiveWidth     = 184;
    internal const int CapsuleHeight   = 36;
    internal const int WorkbenchWidth  = 400;
    internal const int WorkbenchHeight = 554;
    /// <summary>
    /// ExpandedHeight is 126 px taller than WorkbenchHeight, and both share the single
    /// WorkbenchWidth of 400.
    /// </summary>
    internal const int ExpandedHeight  = 680;
    internal const int SnapDistance    = 48;
    /// <summary>
    /// The Ms suffix marks milliseconds, so ScreenMs is 0.14 s and LaunchMs is 1.8 s.
    /// </summary>
    internal const int ScreenMs        = 140;
    internal const int RackCollapseDelayMs = 600;
    internal const int LaunchMs = 1800;

    // Island spin-wheel dimensions
    internal const int IslandSpacing             = 52;
    internal const int IslandDepth               = 66;
    /// <summary>
    /// Counted in seconds, unlike the Ms constants around it, so it needs a factor of 1000 before
    /// being mixed with them.
    /// </summary>
    internal const int IslandIdleSeconds         = 4;
    /// <summary>
    /// Each Stiffness constant has a Damping partner with the same prefix, eight pairs in all. They
    /// are plain integers with no unit attached here.
    /// </summary>
    internal const int IslandButtonStiffness     = 260;
    internal const int IslandButtonDamping       = 21;
    internal const int IslandRevealStiffness     = 290;
    internal const int IslandRevealDamping       = 17;
    internal const int IslandMagnetStiffness     = 320;
    internal const int IslandMagnetDamping       = 26;
    internal const int IslandSheetStiffness      = 170;
    internal const int IslandSheetDamping        = 22;
    internal const int IslandAlertStiffness      = 380;
    internal const int IslandAlertDamping        = 26;
    internal const int IslandContactStiffness    = 500;
    internal const int IslandContactDamping      = 42;
    internal const int IslandPressStiffness      = 600;
    internal const int IslandPressDamping        = 36;
    internal const int IslandGlowStiffness       = 300;
    internal const int IslandGlowDamping         = 30;
    internal const int IslandAlertDelayMs        = 600;
    internal const int IslandRippleMs            = 550;
    internal const int IslandRowHeight           = 58;
    internal const int IslandRowGap              = 10;
    internal const int IslandReleaseDistance     = 150;
    /// <summary>
    /// 240 Hz corresponds to a step of 1/240 s, about 4.17 ms.
    /// </summary>
    internal const int IslandStepHz              = 240;

    /// <summary>
    /// Positional record whose constructor takes all eighteen colours with no defaults, so adding a
    /// parameter forces both Light and Dark to supply it. Value equality means two palettes holding
    /// the same colours compare equal.
    /// </summary>
    internal sealed record Palette(
        // Plate — body / surfaces
        Color PlateTop,
        Color PlateBottom,
        Color PlateMid,
        Color EngraveDark,
        Color EngraveLight,
        // Strips / LCD readouts / monochrome text
        Color Strip,
        Color StripRaised,
        Color StripDim,
        Color Readout,
        Color ReadoutDim,
        Color Ink,
        Color Label,
        Color Secondary,
        Color Tertiary,
        // Status
        Color LedOff,
        Color Signal,
        // Controls
        Color KnobLow,
        Color Sleeve);

    /// <summary>
    /// Arguments are named, so their order need not follow the record's. Every colour has alpha
    /// 0xff, making the palette fully opaque. Tertiary repeats ReadoutDim and LedOff repeats
    /// StripDim.
    /// </summary>
    internal static readonly Palette Light = new(
        // Plate - body (cool near-white, faint blue glint)
        PlateTop:     Color.FromArgb(0xff, 0xf6, 0xf8, 0xfb),
        PlateBottom:  Color.FromArgb(0xff, 0xed, 0xf1, 0xf6),
        PlateMid:     Color.FromArgb(0xff, 0xf4, 0xf6, 0xf9),
        EngraveDark:  Color.FromArgb(0xff, 0xdc, 0xe2, 0xec),
        EngraveLight: Color.FromArgb(0xff, 0xff, 0xff, 0xff),
        // Strips - cool blue-gray glass, monochrome readouts
        Strip:        Color.FromArgb(0xff, 0x11, 0x18, 0x27),
        StripRaised:  Color.FromArgb(0xff, 0x1f, 0x29, 0x37),
        StripDim:     Color.FromArgb(0xff, 0x33, 0x41, 0x55),
        Readout:      Color.FromArgb(0xff, 0xf8, 0xfa, 0xfc),
        ReadoutDim:   Color.FromArgb(0xff, 0x94, 0xa3, 0xb8),
        // Monochrome text on plate
        Ink:          Color.FromArgb(0xff, 0x0f, 0x17, 0x2a),
        Label:        Color.FromArgb(0xff, 0x47, 0x55, 0x69),
        Secondary:    Color.FromArgb(0xff, 0x64, 0x74, 0x8b),
        Tertiary:     Color.FromArgb(0xff, 0x94, 0xa3, 0xb8),
        // LED states
        LedOff:       Color.FromArgb(0xff, 0x33, 0x41, 0x55),
        Signal:       Color.FromArgb(0xff, 0xef, 0x44, 0x44),
        // Chassis / controls
        KnobLow:      Color.FromArgb(0xff, 0xe2, 0xe8, 0xf0),
        Sleeve:       Color.FromArgb(0xff, 0xcb, 0xd5, 0xe1));

    /// <summary>
    /// Readout is identical to the Light palette's, while Ink moves from near-black to near-white.
    /// Sleeve here reuses Light's StripDim value.
    /// </summary>
    internal static readonly Palette Dark = new(
        // Plate - body (deep navy, faint blue glint)
        PlateTop:     Color.FromArgb(0xff, 0x11, 0x16, 0x20),
        PlateBottom:  Color.FromArgb(0xff, 0x09, 0x0c, 0x11),
        PlateMid:     Color.FromArgb(0xff, 0x0d, 0x11, 0x17),
        EngraveDark:  Color.FromArgb(0xff, 0x24, 0x2c, 0x3b),
        EngraveLight: Color.FromArgb(0xff, 0x1b, 0x22, 0x30),
        // Strips - deep navy glass, monochrome readouts
        Strip:        Color.FromArgb(0xff, 0x0b, 0x0f, 0x17),
        StripRaised:  Color.FromArgb(0xff, 0x16, 0x1b, 0x26),
        StripDim:     Color.FromArgb(0xff, 0x25, 0x2e, 0x3f),
        Readout:      Color.FromArgb(0xff, 0xf8, 0xfa, 0xfc),
        ReadoutDim:   Color.FromArgb(0xff, 0x8b, 0x97, 0xad),
        // Monochrome text on plate
        Ink:          Color.FromArgb(0xff, 0xf1, 0xf5, 0xf9),
        Label:        Color.FromArgb(0xff, 0x94, 0xa3, 0xb8),
        Secondary:    Color.FromArgb(0xff, 0x7b, 0x87, 0x9b),
        Tertiary:     Color.FromArgb(0xff, 0x55, 0x61, 0x75),
        // LED states
        LedOff:       Color.FromArgb(0xff, 0x23, 0x2b, 0x3a),
        Signal:       Color.FromArgb(0xff, 0xf8, 0x71, 0x71),
        // Chassis / controls
        KnobLow:      Color.FromArgb(0xff, 0x1e, 0x25, 0x34),
        Sleeve:       Color.FromArgb(0xff, 0x33, 0x41, 0x55));
}
