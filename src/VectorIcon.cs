/*
 * Draws named line icons as WPF elements. The constructor picks a pre-parsed geometry from a
 * static table drawn on a 24-unit grid. OnRender scales that geometry to the element's smaller
 * side and strokes it with a round-capped pen in the Foreground brush. Foreground is shared with
 * TextElement and inherits, so an icon inside a button or panel takes the surrounding text colour
 * without a binding.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Brivizo;

public sealed class VectorIcon : FrameworkElement
{
  private readonly Geometry geometry;

  public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

  public VectorIcon(string name, double size = 16)
  {
    // An unknown name throws KeyNotFoundException from the dictionary indexer, so a bad name fails
    // at construction.
    geometry = Shapes[name];
    Width = Height = size;
    // The icon is decorative, so hit testing is off and clicks reach the parent; the fixed flow
    // direction stops right-to-left layouts from mirroring the drawing.
    IsHitTestVisible = false;
    FlowDirection = FlowDirection.LeftToRight;
  }

  protected override void OnRender(DrawingContext drawingContext)
  {
    // For example, a 16-unit icon gives scale 16/24 ≈ 0.667; an element with no size yet gives 0
    // and draws nothing.
    double scale = Math.Min(ActualWidth, ActualHeight) / 24;
    if (scale <= 0) return;
    // The width is divided by scale because the transform below scales the stroke too. At 16
    // units, 1.5/0.667 = 2.25 grid units renders as 1.5 pixels. Icons wider than 32 get a 2-pixel
    // line.
    Pen pen = new(Foreground, (ActualWidth > 32 ? 2 : 1.5) / scale)
    {
      StartLineCap = PenLineCap.Round,
      EndLineCap = PenLineCap.Round,
      LineJoin = PenLineJoin.Round
    };
    // Push and Pop must stay paired so the scale doesn't leak into later drawing in this context.
    drawingContext.PushTransform(new ScaleTransform(scale, scale));
    drawingContext.DrawGeometry(null, pen, geometry);
    drawingContext.Pop();
  }

  /// <summary>
  /// AffectsRender makes a brush change redraw the icon, and Inherits lets the value flow down from
  /// ancestors.
  /// </summary>
  public static readonly DependencyProperty ForegroundProperty =
    TextElement.ForegroundProperty.AddOwner(typeof(VectorIcon),
      new FrameworkPropertyMetadata(Brushes.Black,
        FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));

  /// <summary>
  /// The path strings are parsed once when the type is initialised, so each constructor only does a
  /// dictionary lookup.
  /// </summary>
  private static readonly IReadOnlyDictionary<string, Geometry> Shapes =
    new Dictionary<string, string>
    {
      ["home"] = "M3,8 L3,5 Q3,3 5,3 L8,3 M16,3 L19,3 Q21,3 21,5 L21,8 M21,16 L21,19 Q21,21 19,21 L16,21 M8,21 L5,21 Q3,21 3,19 L3,16 M7,8 L17,8 L17,16 L7,16 Z",
      ["history"] = "M4,7 C6,3 12,2 16,4 C21,6 23,13 19,18 C15,23 7,22 4,17 M3,3 L3,8 L8,8 M12,7 L12,12 L16,14",
      ["card"] = "M4,4 L20,4 Q22,4 22,6 L22,18 Q22,20 20,20 L4,20 Q2,20 2,18 L2,6 Q2,4 4,4 Z M2,9 L22,9 M6,15 L10,15",
      ["person"] = "M16,7 C16,12 8,12 8,7 C8,2 16,2 16,7 Z M4,21 C4,12 20,12 20,21",
      ["gear"] = "M9,3 L15,3 L16,6 L19,7 L21,11 L19,14 L19,17 L15,20 L12,19 L9,20 L5,17 L5,14 L3,11 L5,7 L8,6 Z M16,12 C16,17 8,17 8,12 C8,7 16,7 16,12 Z",
      ["sidebar"] = "M4,3 L20,3 Q22,3 22,5 L22,19 Q22,21 20,21 L4,21 Q2,21 2,19 L2,5 Q2,3 4,3 Z M8,3 L8,21 M4.5,7 L5.5,7 M4.5,11 L5.5,11",
      ["photos"] = "M7,3 L21,3 L21,18 L7,18 Z M3,7 L3,22 L17,22 M7,14 L11,10 L14,13 L17,9 L21,13 M12,7 C12,8.3 10,8.3 10,7 C10,5.7 12,5.7 12,7 Z",
      ["plus"] = "M12,4 L12,20 M4,12 L20,12",
      ["upgrade"] = "M10,4 L12.5,10.5 L19,13 L12.5,15.5 L10,22 L7.5,15.5 L1,13 L7.5,10.5 Z M19,1 L20,4 L23,5 L20,6 L19,9 L18,6 L15,5 L18,4 Z",
      ["trash"] = "M4,6 L20,6 M9,6 L9,3 L15,3 L15,6 M6,6 L7,21 L17,21 L18,6 M10,10 L10,17 M14,10 L14,17",
      ["download"] = "M12,3 L12,16 M7,11 L12,16 L17,11 M4,16 L4,21 L20,21 L20,16",
      ["play"] = "M8,4 L20,12 L8,20 Z",
      ["retry"] = "M4,8 C7,1 18,2 21,9 C24,18 13,25 6,19 M3,3 L3,9 L9,9",
      ["folder"] = "M3,6 L9,6 L11,9 L21,9 L21,20 L3,20 Z M3,9 L3,4 L10,4 L12,6 L20,6",
      ["close"] = "M5,5 L19,19 M19,5 L5,19",
      ["search"] = "M17,10 C17,19 3,19 3,10 C3,1 17,1 17,10 Z M15,15 L22,22",
      ["check"] = "M4,12 L9,17 L20,6",
      ["help"] = "M21,12 C21,24 3,24 3,12 C3,0 21,0 21,12 Z M9,8 C9,4 16,5 15,9 C15,11 12,11 12,14 M12,17 L12,17.2"
    }.ToDictionary(pair => pair.Key, pair => Geometry.Parse(pair.Value));
}
