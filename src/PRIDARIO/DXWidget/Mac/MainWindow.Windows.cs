/*
 * Captures on-screen visuals into bitmaps, lays several captures out as a titled two-column grid,
 * and encodes the result as image bytes. It also validates a submission form and builds summary
 * rows from a worked-station profile by counting the most frequent bands and modes. It pulls
 * length-prefixed tagged values out of text. Dialogs are built as borderless, transparent windows
 * wrapped in a card frame with its own header. Each dialog can be dragged, can have its position
 * saved under a key, and can be placed beside this window and clamped to the screen.
 */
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
    private CapturedWindow CaptureVisual(string title, Visual visual)
    {
        // Bounds are in device-independent units, and each side is floored at 1. Anything under 80
        // units on either side is rejected before a bitmap is allocated.
        var width = Math.Max(1, (int)Math.Round(visual.Bounds.Width));
        var height = Math.Max(1, (int)Math.Round(visual.Bounds.Height));
        if (width < 80 || height < 80)
        {
            throw new InvalidOperationException(StringTable.LookupString703());
        }

        // A non-positive render scaling falls back to 1. For example, a 400x300 visual at scaling
        // 2 gives an 800x600 bitmap at 192 DPI, so the capture keeps full screen sharpness.
        var scaling = RenderScaling <= 0 ? 1d : RenderScaling;
        var pixelWidth = Math.Max(80, (int)Math.Round(width * scaling));
        var pixelHeight = Math.Max(80, (int)Math.Round(height * scaling));
        var bitmap = new RenderTargetBitmap(new PixelSize(pixelWidth, pixelHeight), new Vector(96 * scaling, 96 * scaling));
        bitmap.Render(visual);
        return new CapturedWindow(title, bitmap, pixelWidth, pixelHeight);
    }

    private static byte[] ComposeGridImage(IReadOnlyList<CapturedWindow> captures)
    {
        // A single capture is encoded as it is, with no title or frame.
        if (captures.Count == 1)
        {
            return EncodeBitmapToPng(captures[0].Bitmap);
        }

        // With more than one capture, the grid always uses two columns.
        var columns = captures.Count == 1 ? 1 : 2;
        var rows = (int)Math.Ceiling(captures.Count / (double)columns);
        // Each cell is 760 wide and 548 tall (a 28-high title plus a 520-high image area). Cells
        // sit 14 apart inside a 16 margin. For example, 3 captures give 2 rows and a 1566x1142
        // canvas.
        var canvasWidth = 32 + (columns * 760) + ((columns - 1) * 14);
        var canvasHeight = 32 + (rows * 548) + ((rows - 1) * 14);
        var canvas = new Canvas { Width = canvasWidth, Height = canvasHeight, Background = Brush.Parse(StringTable.LookupString170()) };

        for (var index = 0; index < captures.Count; index++)
        {
            var capture = captures[index];
            var column = index % columns;
            var row = index / columns;
            var cellLeft = 16 + (column * 774);
            var cellTop = 16 + (row * 562);
            var title = new TextBlock { Text = capture.Title, Width = 760, Height = 28, Foreground = Brush.Parse(StringTable.LookupString140()), FontSize = 14, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.NoWrap };
            Canvas.SetLeft(title, cellLeft);
            Canvas.SetTop(title, cellTop);
            canvas.Children.Add(title);

            // The image is fitted into the 760x520 area, never enlarged, and never shrunk below a
            // tenth. For example, a 1000x400 capture uses scale min(0.76, 1.3) = 0.76, giving
            // 760x304, which is centered 108 below the title.
            var scale = Math.Min(760d / capture.PixelWidth, 520d / capture.PixelHeight);
            scale = Math.Min(1, Math.Max(0.1, scale));
            var imageWidth = Math.Max(1, Math.Round(capture.PixelWidth*scale));
            var imageHeight = Math.Max(1, Math.Round(capture.PixelHeight * scale));
            var imageLeft = cellLeft + ((760 - imageWidth) / 2);
            var imageTop = cellTop + 28 + ((520 - imageHeight) / 2);
            var image = new Image { Source = capture.Bitmap, Width = imageWidth, Height = imageHeight, Stretch = Stretch.Fill };
            var frame = new Border { Width = imageWidth, Height = imageHeight, BorderBrush = Brush.Parse(StringTable.LookupString180()), BorderThickness = new Thickness(1), Child = image };
            Canvas.SetLeft(frame, imageLeft);
            Canvas.SetTop(frame, imageTop);
            canvas.Children.Add(frame);
        }

        // The canvas is never shown in a window, so it is measured and arranged by hand before
        // Render; otherwise its children would have no layout.
        canvas.Measure(new Size(canvasWidth, canvasHeight));
        canvas.Arrange(new Rect(0, 0, canvasWidth, canvasHeight));
        using var bitmap = new RenderTargetBitmap(new PixelSize(canvasWidth, canvasHeight), new Vector(96, 96));
        bitmap.Render(canvas);
        return EncodeBitmapToPng(bitmap);
    }

    private int CountOtherWindows(Window window) =>
        this.ListOtherWindows(window).Count;

    private List<Window> ListOtherWindows(Window window)
    {
        var filter = new WindowFilterContext { Owner = this, Excluded = window };
        // Outside a classic desktop lifetime the result is an empty list. Otherwise it holds at
        // most 10 windows, in the lifetime's order, that pass the filter for this owner and the
        // excluded window.
        return Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop ? desktop.Windows.Where(filter.IsOtherWindow).Take(10).ToList() : [];
    }

    private static bool IsWindowUsable(Window window) =>
        window.IsVisible && window.WindowState != WindowState.Minimized && window.Bounds.Width >= 80 && window.Bounds.Height >= 80;

    private static byte[] EncodeBitmapToPng(RenderTargetBitmap bitmap)
    {
        using var stream = new MemoryStream();
        // Save writes the encoded image into the memory stream, and ToArray copies the bytes out
        // before the stream is disposed.
        bitmap.Save(stream);
        return stream.ToArray();
    }

    private string ValidateSubmission(SubmissionForm form)
    {
        // The checks run in order and the first failure wins, so a two-character callsign is
        // reported even when the email and message are also invalid. Each failure message is
        // chosen by the current display language.
        if (form.Callsign.Length is < 3 or > 20 || form.Callsign.Any(DelegateCache.Instance.IsSeparatorChar))
        {
            return language == DisplayLanguage.de ? StringTable.LookupString704() : StringTable.LookupString705();
        }

        // The email check is only a shape test: a length of 6 to 120 characters containing both
        // '@' and '.' anywhere.
        if (form.Email.Length is < 6 or > 120 || !form.Email.Contains('@', StringComparison.Ordinal) || !form.Email.Contains('.', StringComparison.Ordinal))
        {
            return language == DisplayLanguage.de ? StringTable.LookupString706() : StringTable.LookupString707();
        }

        if (form.Message.Length < 10)
        {
            return language == DisplayLanguage.de ? StringTable.LookupString708() : StringTable.LookupString709();
        }

        if (form.Message.Length > 4000)
        {
            return language == DisplayLanguage.de ? StringTable.LookupString710() : StringTable.LookupString711();
        }

        // Reached only when every check passes; the caller tells success apart by this returned
        // value.
        return StringTable.LookupString35();
    }

    private Task CloseWindowWithResult(Window window, int percent)
    {
        // The percent is stored before the factor is loaded, so this window's opacity is set from
        // the updated store and then the dialog closes.
        OpacityStore.SaveZoomPercent(percent);
        Opacity = OpacityStore.LoadZoomFactor();
        window.Close();
        return Task.CompletedTask;
    }

    private IReadOnlyList<(string Title, string Status, string Detail)> BuildSummaryRows(DxSpots.BandInfo profile)
    {
        // Only the five most frequent bands and modes across all worked entries are kept, each
        // ranked by TakeMostFrequent.
        var bands = TakeMostFrequent(profile.Worked.Values.SelectMany(DelegateCache.Instance.GetBands), 5);
        var modes = TakeMostFrequent(profile.Worked.Values.SelectMany(DelegateCache.Instance.GetModes), 5);
        // Six rows are built: the source file name with its full path as the detail, the QSO
        // count, the DXCC count, the top bands, the top modes, and a fixed last row. Counts use
        // invariant formatting, and empty band or mode lists show a placeholder instead of an
        // empty join.
        return [(language == DisplayLanguage.de ? StringTable.LookupString712() : StringTable.LookupString713(), Path.GetFileName(profile.Source), profile.Source), (StringTable.LookupString714(), profile.QsoCount.ToString(CultureInfo.InvariantCulture), language == DisplayLanguage.de ? StringTable.LookupString715() : StringTable.LookupString716()), (StringTable.LookupString717(), profile.DxccCount.ToString(CultureInfo.InvariantCulture), language == DisplayLanguage.de ? StringTable.LookupString718() : StringTable.LookupString719()), (language == DisplayLanguage.de ? StringTable.LookupString720() : StringTable.LookupString721(), bands.Length == 0 ? StringTable.LookupString123() : string.Join(StringTable.LookupString150(), bands), language == DisplayLanguage.de ? StringTable.LookupString722() : StringTable.LookupString723()), (StringTable.LookupString724(), modes.Length == 0 ? StringTable.LookupString123() : string.Join(StringTable.LookupString150(), modes), language == DisplayLanguage.de ? StringTable.LookupString725() : StringTable.LookupString726()), (language == DisplayLanguage.de ? StringTable.LookupString727() : StringTable.LookupString728(), StringTable.LookupString729(), language == DisplayLanguage.de ? StringTable.LookupString730() : StringTable.LookupString731())];
    }

    /// <summary>
    /// Blank values are dropped and the rest are grouped by a normalized key. Groups are ordered by
    /// size, largest first, with ties broken by key ignoring case, so equal counts always come out
    /// in the same order.
    /// </summary>
    private static string[] TakeMostFrequent(IEnumerable<string> values, int count) =>values.Where(DelegateCache.Instance.IsNonBlankValue).GroupBy(DelegateCache.Instance.NormalizeKey).OrderByDescending(DelegateCache.Instance.CountGroup).ThenBy(DelegateCache.Instance.GetGroupKey, StringComparer.OrdinalIgnoreCase).Take(count).Select(DelegateCache.Instance.FormatGroup).ToArray();

    /// <summary>
    /// Runs the same ranking as TakeMostFrequent, but over values extracted for one tag from raw
    /// text.
    /// </summary>
    private static string[] GetTopFrequentTags(string text, string tag, int count) =>
        ExtractTaggedValues(text, tag).Where(DelegateCache.Instance.HasNonBlankInput).GroupBy(DelegateCache.Instance.NormalizeInput).OrderByDescending(DelegateCache.Instance.CountGroupItems).ThenBy(DelegateCache.Instance.ReadGroupKey, StringComparer.OrdinalIgnoreCase).Take(count).Select(DelegateCache.Instance.FormatGroupLabel).ToArray();

    /// <summary>
    /// Scans for each occurrence of the opening marker built around the tag, reads the digits after
    /// it (anything before a ':' is the length), and takes exactly that many characters after the
    /// closing '&gt;'. Matching ignores case.
    /// </summary>
    private static List<string> ExtractTaggedValues(string text, string tag)
    {
        var values = new List<string>();
        var marker = StringTable.LookupString732() + tag + StringTable.LookupString733();
        var position = 0;
        while ((position = text.IndexOf(marker, position, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            var lengthStart = position + marker.Length;
            var close = text.IndexOf('>', lengthStart);
            // This covers two cases: a missing '>' (IndexOf returns -1) and a '>' right after the
            // marker. In both, the search resumes just past the marker.
            if (close <= lengthStart)
            {
                position = lengthStart;
                continue;
            }

            // Only the part before any ':' is the length, so "5:S" reads as 5.
            var lengthText = text.Substring(lengthStart, close - lengthStart).Split(':')[0];
            if (!int.TryParse(lengthText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var length) || length < 0)
            {
                position = close + 1;
                continue;
            }

            var valueStart = close + 1;
            // A value that would run past the end of the text is dropped, but the search still
            // moves on.
            if (valueStart + length <= text.Length)
            {
                values.Add(text.Substring(valueStart, length));
            }

            // The step is at least 1, so a zero-length value cannot make the loop find the same
            // marker again. For example, a length of 3 followed by "abcX" yields "abc", and
            // scanning resumes at 'X'.
            position = valueStart + Math.Max(1, length);
        }

        return values;
    }

    private static int CountOccurrences(string text, string value)
    {
        var count = 0;
        var position = 0;
        // Matches never overlap: after a hit the search jumps by the full length of the value, so "aaa"
        // holds "aa" once.
        while ((position = text.IndexOf(value, position, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            count++;
            position += value.Length;
        }

        return count;
    }

    private Window CreateDialogWindow(string title, double width, double height, string? placementKey = null)
    {
        var resizer = new ContentResizer { Title = title };
        var hasPlacement = !string.IsNullOrWhiteSpace(placementKey);
        resizer.ContentWidth = width;
        resizer.ContentHeight = height;
        resizer.IsCompact = false;
        // The window is 38 taller than the content to leave room for the card header. With a
        // placement key, it starts at a manual position; without one, it is centered on this
        // window. It also copies this window's Topmost setting.
        var window = new Window { Title = resizer.Title, Width = width, Height = height + 38, CanResize = false, Topmost = Topmost, WindowStartupLocation = hasPlacement ? WindowStartupLocation.Manual : WindowStartupLocation.CenterOwner, WindowDecorations = WindowDecorations.None, Background = Brushes.Transparent, TransparencyLevelHint = [WindowTransparencyLevel.Transparent] };
        resizer.Dialog = window;
        resizer.Dialog.PropertyChanged += resizer.OnContentChanged;
        AttachPointerDrag(resizer.Dialog);
        if (hasPlacement)
        {
            // Only keyed dialogs get position tracking.
            this.SubscribeWindowEvents(resizer.Dialog, placementKey!);
        }

        return resizer.Dialog;
    }

    private static bool IsCardControl(Control control) =>
        control.Name == StringTable.LookupString734();

    internal static Border BuildCardFrame(Window window, string title, Control content, double width, double height)
    {
        var card = new CardContext { window = window };
        // An explicit size on the content is kept; only an unset (NaN) width or height takes the
        // body's size.
        if (double.IsNaN(content.Width))
        {
            content.Width = width;
        }

        if (double.IsNaN(content.Height))
        {
            content.Height = height;
        }

        var frameHeight = height + 38;
        var frame = new Border { Name = StringTable.LookupString734(), Width = width, Height = frameHeight, Background = Brush.Parse(StringTable.LookupString170()), CornerRadius = new CornerRadius(14), ClipToBounds = true };
        var grid = new Grid { Width = width, Height = frameHeight, RowDefinitions = new RowDefinitions($"{38d}{StringTable.LookupString735()}") };
        frame.Child = grid;
        var header = new Canvas { Width = width, Height = 38, Background = Brush.Parse(StringTable.LookupString115()) };
        header.PointerPressed += card.OnClicked;
        Grid.SetRow(header, 0);
        grid.Children.Add(header);
        // The title is at least 120 wide. For example, at width 400 it spans 14 to 352, which
        // stays clear of the close button placed at 366.
        AddLabel(header, title, 14, 8, Math.Max(120, width - 62), 22, StringTable.LookupString140(), 12, FontWeight.Bold);
        var closeButton = new Button { Content = StringTable.LookupString165(), Width = 24, Height = 22, Background = Brush.Parse(StringTable.LookupString179()), Foreground = Brush.Parse(StringTable.LookupString173()), BorderBrush = Brush.Parse(StringTable.LookupString180()), BorderThickness = new Thickness(1), FontSize = 7, FontWeight = FontWeight.Bold, Padding = new Thickness(0) };
        Canvas.SetLeft(closeButton, width - 34);
        Canvas.SetTop(closeButton, 8);
        // Pressing the header and clicking the close button both go to the same card handler bound
        // to the window.
        closeButton.Click += card.OnClicked;
        header.Children.Add(closeButton);
        var body = new Border { Width = width, Height = height, Background = Brush.Parse(StringTable.LookupString170()), Child = content };
        Grid.SetRow(body, 1);
        grid.Children.Add(body);
        return frame;
    }

    private void SubscribeWindowEvents(Window window, string key)
    {
        var sync = new PositionSync { window = window, key = key, owner = this };
        // Opened and Closing are hooked on the same PositionSync instance, which carries the
        // window, the key and the owner between the two events.
        sync.window.Opened += sync.OnLayoutChanged;
        sync.window.Closing += sync.SavePosition;
    }

    private PixelPoint ComputeWindowPosition(Window window)
    {
        var width = GetWindowWidth(window);
        var height = GetWindowHeight(window);
        var ownerWidth = (int)Math.Ceiling(double.IsNaN(Width) || Width <= 0 ? 470d : Width);
        // The dialog is placed 12 to the left of this window, aligned to its top edge.
        var left = Position.X - width - 12;
        var top = Position.Y;
        var workingArea = Screens.Primary?.WorkingArea;
        // If the left edge would fall within 8 of the primary working area's left side, the dialog
        // flips to 12 past this window's right edge. For example, with X=100, a 480-wide dialog
        // and a 470 owner, left goes from -392 to 582.
        if (workingArea.HasValue && left < workingArea.Value.X + 8)
        {
            left = Position.X + ownerWidth + 12;
        }

        return this.ClampToScreen(new PixelPoint(left, top), width, height);
    }

    private static int GetWindowWidth(Window window) =>
        Math.Max(1, (int)Math.Ceiling(double.IsNaN(window.Width) || window.Width <= 0 ? 480d : window.Width));

    private static int GetWindowHeight(Window window) =>
        Math.Max(1, (int)Math.Ceiling(double.IsNaN(window.Height) || window.Height <= 0 ? 360d : window.Height));

    private static void AttachPointerDrag(Window window)
    {
        var drag = new DragContext { window = window };
        drag.window.PointerPressed += drag.OnHeaderPressed;
    }

    private static void AddButton(Canvas canvas, double left, double top, double width, string text, Func<Task> onClick)
    {
        var clickHandler = new AsyncClickHandler { handler = onClick };
        // Buttons placed at top 380 or lower down are 24 high instead of 32.
        var button = new Button { Content = text, Width = width, Height = top >= 380 ? 24 : 32, FontSize = 10, FontWeight = FontWeight.Bold };
        Canvas.SetLeft(button, left);
        Canvas.SetTop(button, top);
        button.Click += clickHandler.OnClick;
        canvas.Children.Add(button);
    }
}
