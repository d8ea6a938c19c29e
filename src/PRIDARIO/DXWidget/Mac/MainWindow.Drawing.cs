/*
 * Draws the window's canvas graphics with Avalonia shapes, borders and text blocks, all placed by
 * absolute Canvas coordinates. DrawStatusCard builds a band map: a framed area showing a bundled
 * image or, failing that, a grid with projected polygons, then condition tiles, a location marker
 * and a footer. DrawCompass builds a square gauge whose rings, beam direction, line weight and
 * colour follow a score. Small helpers (DrawDot, DrawLine, DrawText, OffsetPoint, BuildArc) do the
 * placement and geometry. Score thresholds choose colours and text, and FormatCount and
 * ApplyBrushes read instance state: the language field and the loaded colour settings.
 */
namespace PRIDARIO.DXWidget.Mac;

using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using DxSpots;
using App.Strings;

public partial class MainWindow : Window
{
    /// <summary>
    /// Checks thresholds from the highest down, so the first match wins: a score of 60 fails 75,
    /// passes 50 and returns did(); anything under 25, negatives included, falls through to dib().
    /// </summary>
    private static string PickLevelText(int score)
    {
        if (score >= 75)
            return StringTable.die();
        if (score >= 50)
            return StringTable.did();
        if (score >= 25)
            return StringTable.dic();
        return StringTable.dib();
    }

    private void DrawStatusCard(Canvas canvas, double canvasWidth, double canvasHeight, string band, IReadOnlyList<HfCondition> conditions, string locationKey)
    {
        // Clearing first makes each call a full redraw, so repeated calls never stack old shapes.
        canvas.Children.Clear();
        var left = 12.0;
        var top = 42.0;
        var width = canvasWidth - 24;
        // Space is kept for the title row above the frame (42 px) and for the footer label below
        // it.
        var height = canvasHeight - 66;
        AddLabel(canvas, language == default ? StringTable.dig() + FormatBandLabel(band) : StringTable.dif() + FormatBandLabel(band), 14, 12, 360, 24, StringTable.dgc(), 16,
            FontWeight.Bold);
        var border = new Border();
        border.Width = width;
        border.Height = height;
        border.Background = Avalonia.Media.Brush.Parse(StringTable.dih());
        border.BorderBrush = Avalonia.Media.Brush.Parse(StringTable.dii());
        border.BorderThickness = new Thickness(1);
        border.CornerRadius = new CornerRadius(18);
        var frame = border;
        Canvas.SetLeft(frame, left);
        Canvas.SetTop(frame, top);
        canvas.Children.Add(frame);
        // Children are drawn in insertion order, so the image, or the fallback grid and polygons,
        // sits above the frame background and below the markers added later.
        if (!TryDrawImage(canvas, left, top, width, height))
        {
            DrawGrid(canvas, left, top, width, height);
            foreach (var triangle in EnumeratePolygons())
            {
                // Each vertex is a (longitude, latitude) pair turned into canvas pixels inside the
                // frame by ProjectPoint.
                var points = triangle.Select(p =>
                    ProjectPoint(left, top, width, height, p.Item1, p.Item2)).ToArray();
                var polygon = new Polygon
                {
                    Points = new AvaloniaList<Point>(points),
                    Fill = new SolidColorBrush(Color.FromArgb(88, 17, 63, 58)),
                    Stroke = new SolidColorBrush(Color.FromArgb(150, 70, 242, 189)),
                    StrokeThickness = 1.2
                };
                canvas.Children.Add(polygon);
            }
        }

        // Ascending score order draws higher-scoring tiles last, so they end up on top where tiles
        // overlap.
        foreach (var spot in conditions.OrderBy(s => s.Score))
            DrawStationMarker(canvas, left, top, width, height, spot);
        DrawPointMarker(canvas, left, top, width, height, locationKey);
        AddLabel(canvas, language == default ? StringTable.dik() : StringTable.dij(), left + 4, top + height + 10, width - 8, 18, StringTable.dil(), 9,
            FontWeight.Normal);
    }

    /// <summary>
    /// Returns true only when the image file exists next to the application and was loaded and
    /// added; a missing file or any exception returns false, so the caller draws the grid instead.
    /// </summary>
    private static bool TryDrawImage(Canvas canvas, double left, double top, double width, double height)
    {
        try
        {
            var path = System.IO.Path.Combine(AppContext.BaseDirectory, StringTable.dim());
            if (!File.Exists(path)) return false;
            var image = new Avalonia.Controls.Image
            {
                Source = new Bitmap(path),
                Width = width,
                Height = height,
                Stretch = Stretch.UniformToFill
            };
            // The image stretches with UniformToFill, which can spill past the frame, so a
            // clipping Border with the same corner radius as the status frame trims it to the
            // rounded shape.
            var frame = new Border
            {
                Width = width,
                Height = height,
                CornerRadius = new CornerRadius(18),
                ClipToBounds = true,
                Child = image
            };
            Canvas.SetLeft(frame, left);
            Canvas.SetTop(frame, top);
            canvas.Children.Add(frame);
            return true;
        }
        catch (Exception exception)
        {
            ErrorLog.LogError(exception);
            return false;
        }
    }

    private static void DrawGrid(Canvas canvas, double left, double top, double width, double height)
    {
        // Five vertical lines at each sixth of the width and, below, three horizontal lines at
        // each quarter of the height; all are inset 8 px from the frame edges.
        for (var i = 1; i < 6; i++)
        {
            var offset = left + (width * i / 6.0);
            canvas.Children.Add(new Avalonia.Controls.Shapes.Line
            {
                StartPoint = new Point(offset, top + 8),
                EndPoint = new Point(offset, top + height - 8),
                Stroke = new SolidColorBrush(Color.FromArgb(82, 0, 217, 255)),
                StrokeThickness = 1
            });
        }

        for (var i = 1; i < 4; i++)
        {
            var offset = top + (height * i / 4.0);
            canvas.Children.Add(new Avalonia.Controls.Shapes.Line
            {
                StartPoint = new Point(left + 8, offset),
                EndPoint = new Point(left + width - 8, offset),
                Stroke = new SolidColorBrush(Color.FromArgb(82, 0, 217, 255)),
                StrokeThickness = 1
            });
        }
    }

    /// <summary>
    /// X, Y, Width and Height on the condition are fractions of the map area: X = 0.5 on a 600 px
    /// wide map puts the tile's left edge 300 px right of mapLeft.
    /// </summary>
    private static void DrawStationMarker(Canvas canvas, double mapLeft, double mapTop, double mapWidth, double mapHeight, HfCondition condition)
    {
        var color = Color.Parse(GetLevelCode(condition.Score));
        var left = mapLeft + (condition.X * mapWidth);
        var top = mapTop + (condition.Y * mapHeight);
        var width = condition.Width * mapWidth;
        var height = condition.Height * mapHeight;
        var tile = new Border
        {
            Width = width,
            Height = height,
            Background = new SolidColorBrush(Color.FromArgb(112, color.R, color.G, color.B)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(230, color.R, color.G, color.B)),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(14)
        };
        Canvas.SetLeft(tile, left);
        Canvas.SetTop(tile, top);
        // The inner canvas lets the two labels use coordinates relative to the tile instead of the
        // outer canvas.
        var body = new Canvas();
        tile.Child = body;
        canvas.Children.Add(tile);
        AddLabel(body, condition.Name, 4, 8, width - 8, 18, StringTable.din(), 8.5, FontWeight.Bold);
        // The score label sits roughly at the tile's vertical middle, half the height less 6 px.
        AddLabel(body, $"{condition.Score}{StringTable.dio()}", 4, (height / 2) - 6, width - 8, 24, StringTable.din(), 11,
            FontWeight.Bold);
    }

    private static void DrawPointMarker(Canvas canvas, double mapLeft, double mapTop, double mapWidth, double mapHeight, string locationKey)
    {
        // Each known location key maps to a fixed fractional position on the map; an unmatched key
        // falls back to the same spot as dir().
        var (ax2, ay2) = locationKey switch
        {
            _ when locationKey == StringTable.dip() => (0.23, 0.34),
            _ when locationKey == StringTable.diq() => (0.33, 0.68),
            _ when locationKey == StringTable.dir() => (0.53, 0.35),
            _ when locationKey == StringTable.dis() => (0.55, 0.62),
            _ when locationKey == StringTable.dit() => (0.74, 0.41),
            _ when locationKey == StringTable.diu() => (0.84, 0.77),
            _ => (0.53, 0.35)
        };
        var left = mapLeft + (ax2 * mapWidth);
        var top = mapTop + (ay2 * mapHeight);
        var marker = new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 10, Height = 10,
            Fill = Avalonia.Media.Brush.Parse(StringTable.div()),
            Stroke = Avalonia.Media.Brush.Parse(StringTable.dhy()),
            StrokeThickness = 2
        };
        // Shifting by half the 10 px size centres the ellipse on the computed point.
        Canvas.SetLeft(marker, left - 5);
        Canvas.SetTop(marker, top - 5);
        canvas.Children.Add(marker);
        AddLabel(canvas, StringTable.diw(), left + 7, top - 8, 42, 16, StringTable.div(), 9, FontWeight.Bold);
    }

    private static Point ProjectPoint(double left, double top, double width, double height, double longitude, double latitude)
    {
        // Maps longitude -180..180 across the full width: longitude 0 lands at left + width/2, and
        // longitude 180 at the right edge.
        var px = left + ((longitude + 180) / 360.0 * width);
        // Latitude 85 maps to the top edge and -60 to the bottom, a 145 degree span; latitude 12.5
        // gives (85 - 12.5) / 145 = 0.5, the vertical middle.
        var py = top + ((85.0 - latitude) / 145.0 * height);
        return new Point(px, py);
    }

    private static void DrawCompass(Canvas canvas, double left, double top, double gaugeSize, int score, GeoLocation location,
        bool peak)
    {
        var frame = new Border
        {
            Width = gaugeSize,
            Height = gaugeSize,
            Background = Avalonia.Media.Brush.Parse(StringTable.dhr()),
            BorderBrush = Avalonia.Media.Brush.Parse(StringTable.dht()),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true
        };
        Canvas.SetLeft(frame, left);
        Canvas.SetTop(frame, top);
        var shell = new Canvas { Width = gaugeSize, Height = gaugeSize, ClipToBounds = true };
        frame.Child = shell;
        canvas.Children.Add(frame);
        // The drawing area is inset 10 px on every side; size, center and radius all derive from
        // that inner square.
        const double margin = 10;
        var size = gaugeSize - (margin * 2);
        var center = new Point(margin + (size / 2), margin + (size / 2));
        var radius = size / 2;
        var color = ColorForScore(score);
        var strongColor = new SolidColorBrush(color, 1);
        var text = Avalonia.Media.Brush.Parse(StringTable.dix());
        DrawDot(shell, margin, margin, size, size, Avalonia.Media.Brush.Parse(StringTable.diy()),
            new SolidColorBrush(Color.FromRgb(42, 110, 102), 1), 1);
        // Three concentric rings at a quarter, half and three quarters of the radius; the half
        // ring gets the brighter colour.
        foreach (var ring in new[] { 0.25, 0.5, 0.75 })
        {
            var ringRadius = radius * ring;
            var isMiddle = ring == 0.5;
            DrawDot(shell, center.X - ringRadius, center.Y - ringRadius, ringRadius * 2, ringRadius * 2, null,
                new SolidColorBrush(Color.FromRgb((byte)(isMiddle ? 42 : 24), (byte)(isMiddle ? 110 : 72), (byte)(isMiddle ? 102 : 66)), 1), 1);
        }

        // Twelve spokes, one every 30 degrees, using OffsetPoint so 0 points up; the four at
        // multiples of 90 are brighter.
        for (var angle = 0; angle < 360; angle += 30)
        {
            var end = OffsetPoint(center, angle, radius);
            var isMain = angle % 90 == 0;
            DrawLine(shell, center, end,
                new SolidColorBrush(Color.FromRgb((byte)(isMain ? 42 : 24), (byte)(isMain ? 110 : 72), (byte)(isMain ? 102 : 66)), 1), 1);
        }

        // BuildArc uses OffsetPointAlt, where 270 degrees points up, so 248 to 292 gives a 44
        // degree wedge centred straight up.
        var arc = BuildArc(center, radius, 248, 292);
        var polygon = new Polygon { Points = new AvaloniaList<Point>(arc), Fill = new SolidColorBrush(Color.FromArgb(42, color.R, color.G, color.B), 1) };
        shell.Children.Add(polygon);
        var bandLeft = margin + (size * 0.18);
        var bandTop = margin + (size * 0.08);
        var bandWidth = size * 0.64;
        var bandHeight = size * 0.22;
        DrawDot(shell, bandLeft, bandTop, bandWidth, bandHeight,
            new SolidColorBrush(Color.FromArgb(120, color.R, color.G, color.B), 1), strongColor, 3);
        // The outer ring is drawn again after the wedge and band ellipse so its outline stays
        // visible on top of them.
        DrawDot(shell, margin, margin, size, size, null, new SolidColorBrush(Color.FromRgb(42, 110, 102), 1), 1);
        // Six labels are placed at fixed spots: top centre, upper right, upper left, bottom
        // centre, left middle and right middle.
        DrawText(shell, StringTable.diz(), center.X - 12, margin + 4, 24, 18, text, 9, FontWeight.Bold,
            TextAlignment.Center);
        DrawText(shell, StringTable.dja(), margin + size - 50, margin + 28, 42, 18, text, 9,
            FontWeight.Bold, TextAlignment.Center);
        DrawText(shell, StringTable.djb(), margin + 8, margin + 28, 42, 18, text, 9, FontWeight.Bold,
            TextAlignment.Center);
        DrawText(shell, StringTable.djc(), center.X - 12, margin + size - 22, 24, 18, text, 9, FontWeight.Bold,
            TextAlignment.Center);
        DrawText(shell, StringTable.djd(), margin + 2, center.Y - 9, 24, 18, text, 9, FontWeight.Bold,
            TextAlignment.Center);
        DrawText(shell, StringTable.dje(), margin + size - 26, center.Y - 9, 24, 18, text, 9, FontWeight.Bold,
            TextAlignment.Center);
        DrawText(shell, peak ? StringTable.djg() : StringTable.djf(), bandLeft, bandTop + (bandHeight / 2) - 9, bandWidth, 18,
            Avalonia.Media.Brush.Parse(StringTable.dhs()), 9, FontWeight.Bold, TextAlignment.Center);
        // The beam starts 23% of the inner size above the bottom of the drawing area, centred
        // horizontally.
        var dot = new Point(center.X, margin + size - (size * 0.23));
        // The beam angle, in degrees clockwise from straight up, grows with the score: 70 or more
        // gives 20, 40 to 69 gives 5, lower gives 0.
        var visibility = score >= 70 ? 20.0 : (score >= 40 ? 5.0 : 0.0);
        var receiver = OffsetPoint(dot, visibility, size * 0.44);
        // Line weight rises with the score but never drops below 3: a score of 90 gives 5, any
        // score under 54 gives 3.
        DrawLine(shell, dot, receiver, strongColor, Math.Max(3, score / 18.0));
        // The two short strokes at the beam angle plus and minus 160 degrees point back toward the
        // dot, forming an arrowhead at the receiver end.
        DrawLine(shell, receiver, OffsetPoint(receiver, visibility + 160, 12), strongColor, 2);
        DrawLine(shell, receiver, OffsetPoint(receiver, visibility - 160, 12), strongColor, 2);
        DrawDot(shell, dot.X - 13, dot.Y - 13, 26, 26, new SolidColorBrush(Color.FromArgb(70, 255, 176, 0), 1), null, 0);
        DrawDot(shell, dot.X - 8, dot.Y - 8, 16, 16, Avalonia.Media.Brush.Parse(StringTable.ddr()), Avalonia.Media.Brush.Parse(StringTable.ddr()), 2);
        DrawText(shell, location is null ? StringTable.diw() : ShortenCity(location.City), dot.X + 10, dot.Y - 8, 64, 18,
            Avalonia.Media.Brush.Parse(StringTable.ddr()), 9, FontWeight.Bold, TextAlignment.Left);
        DrawText(shell, peak ? StringTable.dji() : StringTable.djh(), receiver.X + 6, receiver.Y - 8, 72, 18,
            Avalonia.Media.Brush.Parse(StringTable.dhs()), 9, FontWeight.Bold, TextAlignment.Left);
        // The score text is added last so it lies above the rings, spokes and beam at the centre.
        DrawText(shell, $"{score}{StringTable.djj()}", center.X - 30, center.Y - 13, 60, 26,
            Avalonia.Media.Brush.Parse(StringTable.dhs()), 13, FontWeight.Bold, TextAlignment.Center);
    }

    /// <summary>
    /// Cards have a fixed 236 by 44 size regardless of text length; the title row sits above the
    /// larger value row, which uses the caller's colour string.
    /// </summary>
    private static void DrawInfoCard(Canvas canvas, double left, double top, string title, string value, string valueColor)
    {
        var card = new Border
        {
            Width = 236,
            Height = 44,
            Background = Avalonia.Media.Brush.Parse(StringTable.dhi())
        };
        Canvas.SetLeft(card, left);
        Canvas.SetTop(card, top);
        var text = new Canvas();
        card.Child = text;
        canvas.Children.Add(card);
        AddLabel(text, title, 10, 5, 210, 15, StringTable.dfh(), 9, FontWeight.Bold);
        AddLabel(text, value, 10, 20, 210, 20, valueColor, 13, FontWeight.Bold);
    }

    /// <summary>
    /// Fill or stroke may be null, as callers pass for outline-only rings or filled halos; left and
    /// top are the top-left of the ellipse's bounding box, not its centre.
    /// </summary>
    private static void DrawDot(Canvas canvas, double left, double top, double width, double height, Avalonia.Media.IBrush fill,
        Avalonia.Media.IBrush stroke, double thickness)
    {
        var ellipse = new Avalonia.Controls.Shapes.Ellipse
        {
            Width = width,
            Height = height,
            Fill = fill,
            Stroke = stroke,
            StrokeThickness = thickness
        };
        Canvas.SetLeft(ellipse, left);
        Canvas.SetTop(ellipse, top);
        canvas.Children.Add(ellipse);
    }

    private static void DrawLine(Canvas canvas, Point start, Point end, Avalonia.Media.IBrush stroke, double thickness)
    {
        canvas.Children.Add(new Avalonia.Controls.Shapes.Line
        {
            StartPoint = start,
            EndPoint = end,
            Stroke = stroke,
            StrokeThickness = thickness
        });
    }

    /// <summary>
    /// NoWrap plus the fixed width keeps each label on one line, so long text is cut at the box
    /// edge instead of growing downward.
    /// </summary>
    private static void DrawText(Canvas canvas, string value, double left, double top, double width, double height,
        Avalonia.Media.IBrush foreground, double fontSize, Avalonia.Media.FontWeight fontWeight,
        Avalonia.Media.TextAlignment alignment)
    {
        var text = new TextBlock
        {
            Text = value,
            Width = width,
            Height = height,
            Foreground = foreground,
            FontSize = fontSize,
            FontWeight = fontWeight,
            TextAlignment = alignment,
            TextWrapping = TextWrapping.NoWrap
        };
        Canvas.SetLeft(text, left);
        Canvas.SetTop(text, top);
        canvas.Children.Add(text);
    }

    /// <summary>
    /// The centre is the first point, so the polygon forms a closed pie wedge; points are taken
    /// every 3 degrees and the end angle is added explicitly so the arc always reaches it. For 248
    /// to 292 the loop stops at 290 and then 292 is appended.
    /// </summary>
    private static IReadOnlyList<Point> BuildArc(Point center, double radius, double startAngle, double endAngle)
    {
        var result = new List<Point> { center };
        for (var degree = startAngle; degree <= endAngle; degree += 3)
            result.Add(OffsetPointAlt(center, degree, radius));
        result.Add(OffsetPointAlt(center, endAngle, radius));
        return result;
    }

    /// <summary>
    /// Compass convention: 0 degrees points up and angles increase clockwise, because screen y
    /// grows downward; 90 degrees moves the point right by distance.
    /// </summary>
    private static Point OffsetPoint(Point origin, double angle, double distance)
    {
        var radians = angle * Math.PI / 180.0;
        return new Point(origin.X + (Math.Sin(radians) * distance), origin.Y - (Math.Cos(radians) * distance));
    }

    /// <summary>
    /// Maths convention on a y-down screen: 0 degrees points right and angles run clockwise, so 270
    /// points up; arcs built with this must use those angles.
    /// </summary>
    private static Point OffsetPointAlt(Point origin, double angle, double distance)
    {
        var radians = angle * Math.PI / 180.0;
        return new Point(origin.X + (Math.Cos(radians) * distance), origin.Y + (Math.Sin(radians) * distance));
    }

    private static string ShortenCity(string city)
    {
        // Blank or whitespace-only names fall back to diw(), the same text used when no location
        // is known.
        if (string.IsNullOrWhiteSpace(city)) return StringTable.diw();
        var normalized = city.Trim();
        // Names are cut to nine characters after trimming: "Copenhagen" becomes "Copenhage", while
        // "  Oslo " becomes "Oslo".
        return normalized.Length <= 9 ? normalized : normalized[..9];
    }

    private static Color ColorForScore(int score)
    {
        // Same 70 and 40 thresholds as the beam angle in DrawCompass, so colour and direction
        // change together.
        if (score >= 70) return Color.FromRgb(255, 107, 95);
        if (score >= 40) return Color.FromRgb(255, 176, 0);
        return Color.FromRgb(70, 242, 189);
    }

    private static string FormatScoreColor(int score)
    {
        var color = ColorForScore(score);
        // Each channel is formatted with the djl() format string and appended after the djk()
        // prefix, in R, G, B order.
        return StringTable.djk() + color.R.ToString(StringTable.djl()) + color.G.ToString(StringTable.djl()) +
               color.B.ToString(StringTable.djl());
    }

    private void ApplyBrushes()
    {
        // Colours are reloaded on every call, so calling this again picks up changed settings for
        // the UTC and callsign text.
        var current = ColorSettingsSource.LoadColors();
        UtcText.Foreground = Avalonia.Media.Brush.Parse(current.UtcColor);
        CallsignText.Foreground = Avalonia.Media.Brush.Parse(current.CallsignColor);
    }

    private string FormatCount(int count)
    {
        // Zero and negative counts both take the empty-case text instead of showing a number.
        if (count <= 0) return language == default ? StringTable.djn() : StringTable.djm();
        return language == default ? $"{count}{StringTable.djp()}" : $"{count}{StringTable.djo()}";
    }
}
