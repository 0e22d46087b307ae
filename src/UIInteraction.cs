using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Brivizo;

/// <summary>Small visual responses shared by the window's pages.</summary>
public static class UIInteraction
{
    static readonly Duration FadeDuration = new(TimeSpan.FromMilliseconds(160));

    /// <summary>Fades an element in from the given opacity to fully opaque.</summary>
    public static void FadeIn(UIElement element, double from) =>
        element.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(from, 1, FadeDuration) { EasingFunction = new QuadraticEase() });

    /// <summary>Shows that the pointer is over an element that responds to it.</summary>
    public static void SetFeedback(FrameworkElement element, InteractionFeedback feedback)
    {
        if (feedback == InteractionFeedback.None) return;
        element.MouseEnter += (_, _) => element.Opacity = 0.88;
        element.MouseLeave += (_, _) => element.Opacity = 1;
    }

    /// <summary>Outlines a field's frame in the accent colour while the field has keyboard focus.</summary>
    public static void TrackField(Border border, Control field)
    {
        field.IsKeyboardFocusWithinChanged += (_, args) =>
            border.SetResourceReference(Border.BorderBrushProperty, args.NewValue is true ? "Accent" : "FieldBorder");
    }
}
