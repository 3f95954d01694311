/*
 * Registers a bool attached property that styles and triggers can set on any element, read and
 * written through the two static accessors below.
 */
using System.Windows;

namespace RalnoTix.Windows.UI.Styles;

/// <summary>
/// 给控件暴露一个表示激活状态的附加属性，变更时触发重绘。
/// </summary>
public static class FluidAttachedProps
{
    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.RegisterAttached(
            "IsActive",
            typeof(bool),
            typeof(FluidAttachedProps),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The unchecked cast holds because the registration fixes the type as bool with a default of
    /// false.
    /// </summary>
    public static bool GetIsActive(DependencyObject obj) => (bool)obj.GetValue(IsActiveProperty);
    public static void SetIsActive(DependencyObject obj, bool value) => obj.SetValue(IsActiveProperty, value);
}
