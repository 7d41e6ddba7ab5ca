/*
 * Strokes a fixed table of Material icon kinds from SVG-style path strings, which are parsed into
 * geometries once, when the type is first initialised, and shared by every instance. Changing Kind
 * or Foreground invalidates rendering. Render then looks the kind up, fits the 24-unit grid
 * uniformly into the current bounds, centres it and strokes it with the foreground brush.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Material.Icons;

namespace VelteLin.UI.Controls;

/// <summary>
/// A draw-it-yourself icon: a 24px grid, a single rounded stroke in the
/// foreground colour, no fills. Kinds without geometry here draw nothing.
/// </summary>
public class OutlineIcon : TemplatedControl
{
    public static readonly StyledProperty<MaterialIconKind> KindProperty =
        AvaloniaProperty.Register<OutlineIcon, MaterialIconKind>(nameof(Kind));

    public MaterialIconKind Kind
    {
        get => GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    static OutlineIcon()
    {
        // Without this registration a new Kind or Foreground would not invalidate the visual, and
        // the old drawing would stay until some other change forced a redraw.
        AffectsRender<OutlineIcon>(KindProperty, ForegroundProperty);
    }

    /// <summary>
    /// Several kinds map to identical paths, such as CheckboxMarkedCircleOutline and
    /// CheckboxMarkedCircle, or Calendar and CalendarMonth, so each pair draws the same shape. The
    /// paths use absolute commands on the 0–24 grid that Render scales.
    /// </summary>
    private static readonly IReadOnlyDictionary<MaterialIconKind, Geometry> Symbols =
        new Dictionary<MaterialIconKind, string>
        {
            [MaterialIconKind.Calendar] =
                "M7 2 V6 M17 2 V6 M3 9 H21 M5 4 H19 Q21 4 21 6 V20 Q21 22 19 22 H5 Q3 22 3 20 V6 Q3 4 5 4 Z",
            [MaterialIconKind.CalendarCheck] =
                "M7 2 V6 M17 2 V6 M3 9 H21 M5 4 H19 Q21 4 21 6 V20 Q21 22 19 22 H5 Q3 22 3 20 V6 Q3 4 5 4 Z " +
                "M8 15 L11 18 L16 13",
            [MaterialIconKind.AccountPlus] =
                "M14 7 A4 4 0 1 1 6 7 A4 4 0 1 1 14 7 M2 21 V18 Q2 14 6 14 H12 Q16 14 16 18 V21 " +
                "M19 8 V14 M16 11 H22",
            [MaterialIconKind.Email] =
                "M4 4 H20 Q22 4 22 6 V18 Q22 20 20 20 H4 Q2 20 2 18 V6 Q2 4 4 4 Z M3 6 L12 13 L21 6",
            [MaterialIconKind.Trophy] =
                "M7 3 H17 V10 Q17 15 12 15 Q7 15 7 10 Z M7 5 H3 V8 Q3 12 8 12 " +
                "M17 5 H21 V8 Q21 12 16 12 M12 15 V20 M8 22 H16 M9 20 H15",
            [MaterialIconKind.CheckboxMarkedCircleOutline] = "M21 12 A9 9 0 1 1 3 12 A9 9 0 1 1 21 12 Z M7 12 L10 15 L17 8",
            [MaterialIconKind.CheckboxMarkedCircle] = "M21 12 A9 9 0 1 1 3 12 A9 9 0 1 1 21 12 Z M7 12 L10 15 L17 8",
            [MaterialIconKind.AlertCircle] = "M21 12 A9 9 0 1 1 3 12 A9 9 0 1 1 21 12 Z M12 6 V13 M12 16 V17",
            [MaterialIconKind.ClockTimeThreeOutline] = "M21 12 A9 9 0 1 1 3 12 A9 9 0 1 1 21 12 Z M12 6 V12 L16 14",
            [MaterialIconKind.CalendarMonth] = "M7 2 V6 M17 2 V6 M3 9 H21 M5 4 H19 Q21 4 21 6 V20 Q21 22 19 22 H5 Q3 22 3 20 V6 Q3 4 5 4 Z",
            [MaterialIconKind.ViewModule] = "M3 4 H21 V20 H3 Z M3 9 H21 M3 14 H21 M8 4 V20",
            [MaterialIconKind.AccountGroup] =
                "M15 7 A3 3 0 1 1 9 7 A3 3 0 1 1 15 7 M5 21 V18 Q5 13 12 13 Q19 13 19 18 V21 " +
                "M19 5 A3 3 0 0 1 19 11 M21 14 Q23 15 23 19 M5 5 A3 3 0 0 0 5 11 M3 14 Q1 15 1 19",
            [MaterialIconKind.FileDocumentCheckOutline] =
                "M14 2 H5 V22 H19 V7 Z M14 2 V7 H19 M8 11 H15 M8 16 L11 19 L16 14",
            [MaterialIconKind.History] = "M3 10 A9 9 0 1 1 5 18 M3 4 V10 H9 M12 7 V12 L15 14",
            [MaterialIconKind.BullhornOutline] =
                "M3 9 H8 L20 4 V20 L8 15 H3 Z M8 15 L10 22 H6 L4 15 M23 9 V15",
            [MaterialIconKind.BellOutline] =
                "M6 9 A6 6 0 0 1 18 9 V15 L20 18 H4 L6 15 Z M10 21 Q12 23 14 21 M12 1 V3",
            [MaterialIconKind.ChatOutline] = "M21 11 A9 8 0 0 1 12 19 Q9 19 7 18 L3 21 L4 16 A9 8 0 1 1 21 11 Z",
            [MaterialIconKind.ChevronRight] = "M9 5 L16 12 L9 19",
            [MaterialIconKind.Refresh] = "M20 7 A9 9 0 1 0 21 14 M20 2 V7 H15",
            [MaterialIconKind.Check] = "M4 12 L9 17 L20 6",
            [MaterialIconKind.CheckboxBlankCircleOutline] = "M21 12 A9 9 0 1 1 3 12 A9 9 0 1 1 21 12 Z",
            [MaterialIconKind.ClipboardCheckOutline] = "M8 4 H5 V22 H19 V4 H16 M8 2 H16 V6 H8 Z M7 14 L10 17 L17 10",
            [MaterialIconKind.CommentQuestionOutline] = "M3 3 H21 V18 H8 L3 22 Z M9 8 Q9 5 12 5 Q16 5 15 9 L12 12 M12 14 V15",
            [MaterialIconKind.AlertOutline] = "M12 2 L23 21 H1 Z M12 8 V14 M12 17 V18",
            [MaterialIconKind.FileDocumentOutline] = "M14 2 H4 V22 H20 V8 Z M14 2 V8 H20 M8 12 H16 M8 16 H16",
            [MaterialIconKind.FileDocumentEditOutline] = "M14 2 H4 V22 H12 M14 2 V8 H20 V11 M8 12 H12 M14 18 L20 12 L23 15 L17 21 L13 22 Z",
            [MaterialIconKind.TimerSand] = "M5 2 H19 M5 22 H19 M7 2 V7 L17 17 V22 M17 2 V7 L7 17 V22",
            [MaterialIconKind.ChartBar] = "M3 21 V13 H7 V21 M10 21 V7 H14 V21 M17 21 V2 H21 V21",
            [MaterialIconKind.PlayBoxOutline] = "M3 3 H21 V21 H3 Z M9 7 L17 12 L9 17 Z",
            [MaterialIconKind.PlayCircleOutline] = "M21 12 A9 9 0 1 1 3 12 A9 9 0 1 1 21 12 Z M9 7 L17 12 L9 17 Z",
        }.ToDictionary(pair => pair.Key, pair => (Geometry)StreamGeometry.Parse(pair.Value));

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // The lookup comes after base rendering, so kinds missing from the table return here
        // without drawing any icon stroke.
        if (!Symbols.TryGetValue(Kind, out var data))
            return;

        // Scaling uniformly to the shorter side keeps the icon square: bounds of 48×32 give 32/24
        // ≈ 1.33, so the grid becomes 32×32. A zero width or height gives a scale of 0.
        var scale = Math.Min(Bounds.Width, Bounds.Height) / 24;
        // Avalonia multiplies matrices so that the left one applies first: points are scaled, then
        // shifted by half the unused space. For 48×32 the shift is ((48 − 32)/2, (32 − 32)/2) =
        // (8, 0). Disposing the pushed state at the end of the using block restores the previous
        // transform.
        using (context.PushTransform(Matrix.CreateScale(scale, scale) *
               Matrix.CreateTranslation((Bounds.Width - 24 * scale) / 2, (Bounds.Height - 24 * scale) / 2)))
        {
            // The null brush leaves shapes unfilled. The 1.7 thickness is in grid units and is
            // scaled with the path, so at scale 1.33 the stroke is about 2.3 units wide.
            context.DrawGeometry(null,
                new Pen(Foreground, 1.7, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round), data);
        }
    }
}
