using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Styling;
using System.Globalization;
using App.Strings;
using DxSpots;

namespace PRIDARIO.DXWidget.Mac;

public partial class MainWindow : Window
{
    /// <summary>
    /// Refuses visuals under 80 by 80 logical pixels, then renders at the window's scaling so the
    /// bitmap holds device pixels. At scaling 2 a 400 by 300 window becomes 800 by 600 at 192 DPI.
    /// </summary>
    private CapturedWindow CaptureVisual(string x, Visual y)
    {
        var @as = Math.Max(1, (int)Math.Round(y.Bounds.Width));
        var by = Math.Max(1, (int)Math.Round(y.Bounds.Height));
        if (@as < 80 || by < 80)
        {
            throw new InvalidOperationException(StringTable.LookupString703());
        }

        // A zero or negative scaling falls back to 1 so the pixel size stays positive.
        var @do = RenderScaling <= 0 ? 1d : RenderScaling;
        var @if = Math.Max(80, (int)Math.Round(@as * @do));
        var @in = Math.Max(80, (int)Math.Round(by * @do));
        var @is = new RenderTargetBitmap(new PixelSize(@if, @in), new Vector(96 * @do, 96 * @do));
        @is.Render(y);
        return new CapturedWindow(x, @is, @if, @in);
    }

    /// <summary>
    /// Lays captures out in a grid of at most two columns, each cell 760 wide with a 28-high title
    /// and a 520-high image area, 14 apart, inside a 16 margin.
    /// </summary>
    private static byte[] ComposeGridImage(IReadOnlyList<CapturedWindow> x)
    {
        // A single capture is encoded as is, with no title or frame.
        if (x.Count == 1)
        {
            return EncodeBitmapToPng(x[0].Bitmap);
        }

        var y = x.Count == 1 ? 1 : 2;
        // Rows round up, so three captures give two rows with the last cell empty.
        var @as = (int)Math.Ceiling(x.Count / (double)y);
        // With two columns: 32 + 1520 + 14 = 1566 pixels wide; two rows give 32 + 1096 + 14 = 1142
        // high.
        var by = 32 + (y * 760) + ((y - 1) * 14);
        var @do = 32 + (@as * 548) + ((@as - 1) * 14);
        var @if = new Canvas { Width = by, Height = @do, Background = Brush.Parse(StringTable.LookupString170()) };

        for (var @is = 0; @is < x.Count; @is++)
        {
            var ok = x[@is];
            var on = @is % y;
            var @or = @is / y;
            // 774 and 562 are the cell size plus the 14 gap.
            var @add = 16 + (on * 774);
            var @and = 16 + (@or * 562);
            var app = new TextBlock { Text = ok.Title, Width = 760, Height = 28, Foreground = Brush.Parse(StringTable.LookupString140()), FontSize = 14, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.NoWrap };
            Canvas.SetLeft(app, @add);
            Canvas.SetTop(app, @and);
            @if.Children.Add(app);

            // Fits the capture into 760 by 520 keeping its aspect ratio. The factor is capped at
            // 1, so small captures are never enlarged, and floored at 0.1. A 1520 by 800 capture
            // scales by 0.5 to 760 by 400 and is centred vertically 60 below the title.
            var @for = Math.Min(760d / ok.PixelWidth, 520d / ok.PixelHeight);
            @for = Math.Min(1, Math.Max(0.1, @for));
            var @get = Math.Max(1, Math.Round(ok.PixelWidth*@for));
            var hgh = Math.Max(1, Math.Round(ok.PixelHeight * @for));
            var hgi = @add + ((760 - @get) / 2);
            var hgj = @and + 28 + ((520 - hgh) / 2);
            var hgk = new Image { Source = ok.Bitmap, Width = @get, Height = hgh, Stretch = Stretch.Fill };
            var hgr = new Border { Width = @get, Height = hgh, BorderBrush = Brush.Parse(StringTable.LookupString180()), BorderThickness = new Thickness(1), Child = hgk };
            Canvas.SetLeft(hgr, hgi);
            Canvas.SetTop(hgr, hgj);
            @if.Children.Add(hgr);
        }

        // The canvas is never shown on screen, so it must be measured and arranged by hand before
        // it can render.
        @if.Measure(new Size(by, @do));
        @if.Arrange(new Rect(0, 0, by, @do));
        using var hgo = new RenderTargetBitmap(new PixelSize(by, @do), new Vector(96, 96));
        hgo.Render(@if);
        return EncodeBitmapToPng(hgo);
    }

    private int CountOtherWindows(Window x) =>
        this.ListOtherWindows(x).Count;

    private List<Window> ListOtherWindows(Window x)
    {
        var y = new WindowFilterContext { Owner = this, Window9 = x };
        // Returns at most 10 other windows, and an empty list when not running under a classic
        // desktop lifetime.
        return Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime @as ? @as.Windows.Where(y.IsOtherWindow).Take(10).ToList() : [];
    }

    private static bool IsWindowUsable(Window x) =>
        x.IsVisible && x.WindowState != WindowState.Minimized && x.Bounds.Width >= 80 && x.Bounds.Height >= 80;

    private static byte[] EncodeBitmapToPng(RenderTargetBitmap x)
    {
        using var y = new MemoryStream();
        x.Save(y);
        return y.ToArray();
    }

    /// <summary>
    /// Returns the first failing rule's message in the current language, so only one problem is
    /// reported at a time. The email check only requires an '@' and a '.' somewhere.
    /// </summary>
    private string ValidateSubmission(SubmissionForm x)
    {
        // Callsigns must be 3 to 20 characters and contain none of the characters the separator
        // test rejects.
        if (x.Callsign.Length is < 3 or > 20 || x.Callsign.Any(DelegateCache.Instance.IsSeparatorChar))
        {
            return language == DisplayLanguage.de ? StringTable.LookupString704() : StringTable.LookupString705();
        }

        if (x.Email.Length is < 6 or > 120 || !x.Email.Contains('@', StringComparison.Ordinal) || !x.Email.Contains('.', StringComparison.Ordinal))
        {
            return language == DisplayLanguage.de ? StringTable.LookupString706() : StringTable.LookupString707();
        }

        if (x.Message.Length < 10)
        {
            return language == DisplayLanguage.de ? StringTable.LookupString708() : StringTable.LookupString709();
        }

        if (x.Message.Length > 4000)
        {
            return language == DisplayLanguage.de ? StringTable.LookupString710() : StringTable.LookupString711();
        }

        return StringTable.LookupString35();
    }

    private Task CloseWindowWithResult(Window x, int y)
    {
        // Saves the value and then reads it back, so the main window shows what the settings
        // actually kept.
        OpacityStore.SaveZoomPercent(y);
        Opacity = OpacityStore.LoadZoomFactor();
        x.Close();
        return Task.CompletedTask;
    }

    private IReadOnlyList<(string Title, string Status, string Detail)> BuildSummaryRows(DxSpots.BandInfo x)
    {
        var y = TakeMostFrequent(x.Worked.Values.SelectMany(DelegateCache.Instance.GetBands), 5);
        var @as = TakeMostFrequent(x.Worked.Values.SelectMany(DelegateCache.Instance.GetModes), 5);
        return [(language == DisplayLanguage.de ? StringTable.LookupString712() : StringTable.LookupString713(), Path.GetFileName(x.Source), x.Source), (StringTable.LookupString714(), x.QsoCount.ToString(CultureInfo.InvariantCulture), language == DisplayLanguage.de ? StringTable.LookupString715() : StringTable.LookupString716()), (StringTable.LookupString717(), x.DxccCount.ToString(CultureInfo.InvariantCulture), language == DisplayLanguage.de ? StringTable.LookupString718() : StringTable.LookupString719()), (language == DisplayLanguage.de ? StringTable.LookupString720() : StringTable.LookupString721(), y.Length == 0 ? StringTable.LookupString123() : string.Join(StringTable.LookupString150(), y), language == DisplayLanguage.de ? StringTable.LookupString722() : StringTable.LookupString723()), (StringTable.LookupString724(), @as.Length == 0 ? StringTable.LookupString123() : string.Join(StringTable.LookupString150(), @as), language == DisplayLanguage.de ? StringTable.LookupString725() : StringTable.LookupString726()), (language == DisplayLanguage.de ? StringTable.LookupString727() : StringTable.LookupString728(), StringTable.LookupString729(), language == DisplayLanguage.de ? StringTable.LookupString730() : StringTable.LookupString731())];
    }

    /// <summary>
    /// Counts non-blank values, grouped by normalised key, most frequent first; ties sort by key
    /// ignoring case, so the order is stable from run to run.
    /// </summary>
    private static string[] TakeMostFrequent(IEnumerable<string> x, int y) =>x.Where(DelegateCache.Instance.IsNonBlankValue).GroupBy(DelegateCache.Instance.NormalizeKey).OrderByDescending(DelegateCache.Instance.CountGroup).ThenBy(DelegateCache.Instance.GetGroupKey, StringComparer.OrdinalIgnoreCase).Take(y).Select(DelegateCache.Instance.FormatGroup).ToArray();

    private static string[] GetTopFrequentTags(string x, string y, int @as) =>
        ExtractTaggedValues(x, y).Where(DelegateCache.Instance.HasNonBlankInput).GroupBy(DelegateCache.Instance.NormalizeInput).OrderByDescending(DelegateCache.Instance.CountGroupItems).ThenBy(DelegateCache.Instance.ReadGroupKey, StringComparer.OrdinalIgnoreCase).Take(@as).Select(DelegateCache.Instance.FormatGroupLabel).ToArray();

    /// <summary>
    /// Scans for each occurrence of the opening marker built around tag y, reads the digits after
    /// it (anything before a ':' is the length), and takes exactly that many characters after the
    /// closing '&gt;'. Matching ignores case.
    /// </summary>
    private static List<string> ExtractTaggedValues(string x, string y)
    {
        var @as = new List<string>();
        var by = StringTable.LookupString732() + y + StringTable.LookupString733();
        var @do = 0;
        while ((@do = x.IndexOf(by, @do, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            var @if = @do + by.Length;
            var @in = x.IndexOf('>', @if);
            // No '>' after the marker, or nothing between: skip past the marker so the scan always
            // moves forward.
            if (@in <= @if)
            {
                @do = @if;
                continue;
            }

            var @is = x.Substring(@if, @in - @if).Split(':')[0];
            // A non-numeric or negative length skips this tag; the scan resumes just after its
            // '>'.
            if (!int.TryParse(@is, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ok) || ok < 0)
            {
                @do = @in + 1;
                continue;
            }

            var on = @in + 1;
            // A value whose declared length runs past the end of the text is dropped, but the scan
            // still advances past where it would end.
            if (on + ok <= x.Length)
            {
                @as.Add(x.Substring(on, ok));
            }

            // Advances by at least one so a zero-length value cannot make the loop find the same
            // marker again. With "5>hello", the next search starts after the 'o'.
            @do = on + Math.Max(1, ok);
        }

        return @as;
    }

    private static int CountOccurrences(string x, string y)
    {
        var @as = 0;
        var by = 0;
        // Matches never overlap: after a hit the search jumps by the full length of y, so "aaa"
        // holds "aa" once.
        while ((by = x.IndexOf(y, by, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            @as++;
            by += y.Length;
        }

        return @as;
    }

    /// <summary>
    /// The window is 38 taller than the requested content to leave room for the card header. With a
    /// placement key it starts at a manual position and its position is tracked; otherwise it
    /// centres on the owner.
    /// </summary>
    private Window CreateDialogWindow(string x, double y, double @as, string? placementKey = null)
    {
        var by = new ContentResizer { Title2 = x };
        var @do = !string.IsNullOrWhiteSpace(placementKey);
        by.Width2 = y;
        by.Height2 = @as;
        by.IsCompact = false;
        // No system decorations and a transparent background, so the rounded card border is the
        // visible edge.
        var @if = new Window { Title = by.Title2, Width = y, Height = @as + 38, CanResize = false, Topmost = Topmost, WindowStartupLocation = @do ? WindowStartupLocation.Manual : WindowStartupLocation.CenterOwner, WindowDecorations = WindowDecorations.None, Background = Brushes.Transparent, TransparencyLevelHint = [WindowTransparencyLevel.Transparent] };
        by.Window15 = @if;
        by.Window15.PropertyChanged += by.OnContentChanged;
        AttachPointerDrag(by.Window15);
        if (@do)
        {
            this.SubscribeWindowEvents(by.Window15, placementKey!);
        }

        return by.Window15;
    }

    private static bool IsCardControl(Control x) =>
        x.Name == StringTable.LookupString734();

    /// <summary>
    /// Content without an explicit size is stretched to fill the body area. The header is 38 high,
    /// so the frame is the body height plus 38.
    /// </summary>
    internal static Border BuildCardFrame(Window x, string y, Control @as, double by, double @do)
    {
        var card = new CardContext { window = x };
        if (double.IsNaN(@as.Width))
        {
            @as.Width = by;
        }

        if (double.IsNaN(@as.Height))
        {
            @as.Height = @do;
        }

        var @if = @do + 38;
        var @in = new Border { Name = StringTable.LookupString734(), Width = by, Height = @if, Background = Brush.Parse(StringTable.LookupString170()), CornerRadius = new CornerRadius(14), ClipToBounds = true };
        var @is = new Grid { Width = by, Height = @if, RowDefinitions = new RowDefinitions($"{38d}{StringTable.LookupString735()}") };
        @in.Child = @is;
        var ok = new Canvas { Width = by, Height = 38, Background = Brush.Parse(StringTable.LookupString115()) };
        ok.PointerPressed += card.OnClicked;
        Grid.SetRow(ok, 0);
        @is.Children.Add(ok);
        // The title width leaves room for the close button at the right and never drops below 120.
        AddLabel2(ok, y, 14, 8, Math.Max(120, by - 62), 22, StringTable.LookupString140(), 12, FontWeight.Bold);
        var on = new Button { Content = StringTable.LookupString165(), Width = 24, Height = 22, Background = Brush.Parse(StringTable.LookupString179()), Foreground = Brush.Parse(StringTable.LookupString173()), BorderBrush = Brush.Parse(StringTable.LookupString180()), BorderThickness = new Thickness(1), FontSize = 7, FontWeight = FontWeight.Bold, Padding = new Thickness(0) };
        Canvas.SetLeft(on, by - 34);
        Canvas.SetTop(on, 8);
        on.Click += card.OnClicked;
        ok.Children.Add(on);
        var @or = new Border { Width = by, Height = @do, Background = Brush.Parse(StringTable.LookupString170()), Child = @as };
        Grid.SetRow(@or, 1);
        @is.Children.Add(@or);
        return @in;
    }

    private void SubscribeWindowEvents(Window x, string y)
    {
        var @as = new PositionSync { window = x, key = y, owner = this };
        @as.window.Opened += @as.OnLayoutChanged;
        @as.window.Closing += @as.SavePosition;
    }

    private PixelPoint ComputeWindowPosition(Window x)
    {
        var y = GetWindowWidth(x);
        var @as = GetWindowHeight(x);
        // With an unset width the main window is taken to be 470 wide.
        var by = (int)Math.Ceiling(double.IsNaN(Width) || Width <= 0 ? 470d : Width);
        // The dialog goes to the left of the main window with a 12 gap. If that would start within
        // 8 of the primary working area's left edge, it goes to the right instead, and the result
        // is then clamped to the screen.
        var @do = Position.X - y - 12;
        var @if = Position.Y;
        var @in = Screens.Primary?.WorkingArea;
        if (@in.HasValue && @do < @in.Value.X + 8)
        {
            @do = Position.X + by + 12;
        }

        return this.ClampToScreen(new PixelPoint(@do, @if), y, @as);
    }

    private static int GetWindowWidth(Window x) =>
        Math.Max(1, (int)Math.Ceiling(double.IsNaN(x.Width) || x.Width <= 0 ? 480d : x.Width));

    private static int GetWindowHeight(Window x) =>
        Math.Max(1, (int)Math.Ceiling(double.IsNaN(x.Height) || x.Height <= 0 ? 360d : x.Height));

    private static void AttachPointerDrag(Window x)
    {
        var y = new DragContext { window = x };
        y.window.PointerPressed += y.OnHeaderPressed;
    }

    private static void AddLabel2(Canvas x, string y, double @as, double by, double @do, double @if, string @in, double @is, FontWeight ok)
    {
        var on = new TextBlock { Text = y, Width = @do, Height = @if, Foreground = Brush.Parse(@in), FontSize = @is, FontWeight = ok, TextWrapping = TextWrapping.Wrap };
        Canvas.SetLeft(on, @as);
        Canvas.SetTop(on, by);
        x.Children.Add(on);
    }

    private static void AddButton(Canvas x, double y, double @as, double by, string @do, Func<Task> @if)
    {
        var clickHandler = new AsyncClickHandler { handler = @if };
        // Buttons placed at a top of 380 or lower on the canvas are 24 high; higher ones are 32.
        var @in = new Button { Content = @do, Width = by, Height = @as >= 380 ? 24 : 32, FontSize = 10, FontWeight = FontWeight.Bold };
        Canvas.SetLeft(@in, y);
        Canvas.SetTop(@in, @as);
        @in.Click += clickHandler.OnClick;
        x.Children.Add(@in);
    }
}
