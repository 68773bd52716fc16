using System;
using System.Windows;
using System.Windows.Controls;

namespace PresenceGateway.Client.Controls;

/// <summary>
/// Two children at or above Breakpoint width sit side by side, the second fixed at SidebarWidth on
/// the right; otherwise all children stack full width, Gap apart.
/// </summary>
public sealed class AdaptiveColumnsPanel : Panel
{
    /// <summary>
    /// AffectsMeasure makes a change to this or the two properties below re-run layout.
    /// </summary>
    public static readonly DependencyProperty BreakpointProperty = DependencyProperty.Register(
        nameof(Breakpoint), typeof(double), typeof(AdaptiveColumnsPanel),
        new FrameworkPropertyMetadata(1060d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty SidebarWidthProperty = DependencyProperty.Register(
        nameof(SidebarWidth), typeof(double), typeof(AdaptiveColumnsPanel),
        new FrameworkPropertyMetadata(360d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty GapProperty = DependencyProperty.Register(
        nameof(Gap), typeof(double), typeof(AdaptiveColumnsPanel),
        new FrameworkPropertyMetadata(24d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double Breakpoint
    {
        get => (double)GetValue(BreakpointProperty);
        set => SetValue(BreakpointProperty, value);
    }

    public double SidebarWidth
    {
        get => (double)GetValue(SidebarWidthProperty);
        set => SetValue(SidebarWidthProperty, value);
    }

    public double Gap
    {
        get => (double)GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // An unbounded width, as inside a horizontal scroller, falls back to Breakpoint, so two
        // children then measure as columns.
        var width = double.IsInfinity(availableSize.Width) ? Breakpoint : Math.Max(0, availableSize.Width);
        var columns = width >= Breakpoint && InternalChildren.Count == 2;
        var height = 0d;
        for (var i = 0; i < InternalChildren.Count; i++)
        {
            var child = InternalChildren[i];
            // With the defaults and width 1200, the first child gets 1200 - 360 - 24 = 816.
            var childWidth = columns
                ? i == 0 ? Math.Max(0, width - SidebarWidth - Gap) : SidebarWidth
                : width;
            // Unbounded height lets each child report its natural height.
            child.Measure(new Size(childWidth, double.PositiveInfinity));
            // Columns take the taller child; stacked children sum with a Gap between each, so
            // heights 100 and 200 give 324.
            height = columns
                ? Math.Max(height, child.DesiredSize.Height)
                : height + child.DesiredSize.Height + (i > 0 ? Gap : 0);
        }

        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // The mode is chosen again from the final width rather than carried over from measure.
        var columns = finalSize.Width >= Breakpoint && InternalChildren.Count == 2;
        var y = 0d;
        for (var i = 0; i < InternalChildren.Count; i++)
        {
            var child = InternalChildren[i];
            var width = columns
                ? i == 0 ? Math.Max(0, finalSize.Width - SidebarWidth - Gap) : SidebarWidth
                : finalSize.Width;
            // Right-aligning the sidebar leaves exactly Gap between it and the first column.
            var x = columns && i == 1 ? finalSize.Width - SidebarWidth : 0;
            child.Arrange(new Rect(x, columns ? 0 : y, width, child.DesiredSize.Height));
            // y advances in both modes but is read only when stacked.
            y += child.DesiredSize.Height + Gap;
        }

        return finalSize;
    }
}
