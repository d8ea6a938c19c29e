/*
 * Supplies static drawing data for the main window: ten hand-set polygons given as (X, Y) point
 * arrays, and nine factories that each return a new solid-color brush. EnumeratePolygons is an
 * iterator, so each array is created only when enumeration reaches it. Enumerating again builds
 * fresh arrays, so a caller may change one without affecting later passes. The order in which
 * polygons are yielded is fixed.
 */
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace PRIDARIO.DXWidget.Mac;

public partial class MainWindow : Window
{
    /// <summary>
    /// No array repeats its first point at the end, so closing each outline is left to whoever
    /// consumes it.
    /// </summary>
    private static IEnumerable<(double X, double Y)[]> EnumeratePolygons()
    {
        // Point counts range from 4 to 18: this first array has 12 pairs, the next one 18.
        yield return new[]
        {
            (-168.0,72.0),(-142.0,70.0),(-124.0,58.0),(-111.0,52.0),(-98.0,50.0),(-82.0,48.0),(-64.0,46.0),
            (-54.0,56.0),(-58.0,66.0),(-76.0,74.0),(-104.0,76.0),(-132.0,74.0)
        };

        yield return new[]
        {
            (-168.0,58.0),(-145.0,61.0),(-125.0,50.0),(-124.0,42.0),(-116.0,32.0),(-105.0,24.0),(-98.0,17.0),
            (-88.0,16.0),(-82.0,10.0),(-76.0,8.0),(-70.0,18.0),(-78.0,28.0),(-81.0,36.0),(-72.0,44.0),(-64.0,50.0),
            (-76.0,58.0),(-96.0,62.0),(-128.0,60.0)
        };

        yield return new[]
        {
            (-82.0,12.0),(-70.0,8.0),(-56.0,3.0),(-47.0,-8.0),(-39.0,-20.0),(-47.0,-34.0),(-58.0,-50.0),
            (-68.0,-55.0),(-76.0,-42.0),(-81.0,-25.0),(-78.0,-8.0)
        };

        yield return new[]
        {
            (-52.0,83.0),(-28.0,76.0),(-20.0,66.0),(-34.0,60.0),(-50.0,60.0),(-62.0,68.0),(-66.0,78.0)
        };

        yield return new[]
        {
            (-10.0,36.0),(5.0,47.0),(20.0,58.0),(36.0,55.0),(44.0,45.0),(36.0,36.0),(18.0,34.0),(7.0,38.0)
        };

        yield return new[]
        {
            (-18.0,35.0),(6.0,36.0),(28.0,32.0),(40.0,16.0),(52.0,4.0),(48.0,-18.0),(34.0,-34.0),
            (19.0,-35.0),(8.0,-22.0),(-5.0,-5.0),(-16.0,13.0)
        };

        // Widest outline here: X runs from 22 to 164 across 15 points.
        yield return new[]
        {
            (28.0,68.0),(58.0,70.0),(92.0,64.0),(124.0,58.0),(150.0,50.0),(164.0,38.0),(150.0,24.0),
            (122.0,20.0),(104.0,10.0),(86.0,18.0),(70.0,8.0),(58.0,22.0),(42.0,30.0),(34.0,44.0),(22.0,54.0)
        };

        yield return new[]
        {
            (96.0,20.0),(108.0,12.0),(112.0,2.0),(104.0,-8.0),(96.0,2.0),(92.0,12.0)
        };

        yield return new[]
        {
            (112.0,-10.0),(130.0,-12.0),(154.0,-24.0),(150.0,-38.0),(132.0,-43.0),(116.0,-32.0)
        };

        // Smallest shape, with four points, all with X at or above 160 and Y negative.
        yield return new[]
        {
            (166.0,-34.0),(178.0,-42.0),(172.0,-47.0),(160.0,-42.0)
        };
    }

    /// <summary>
    /// Every literal has FF as its top byte, which Color.FromUInt32 reads as alpha in ARGB order,
    /// so all nine brushes are fully opaque.
    /// </summary>
    private static class ColorBrushes
    {
        /// <summary>
        /// Each call builds a new SolidColorBrush, so changing a brush returned by one call never
        /// alters one returned earlier.
        /// </summary>
        public static object CreatePrimaryBrush(IServiceProvider serviceProvider) =>
            new SolidColorBrush { Color = Color.FromUInt32(0xFF050F0Du) };

        public static object CreateSecondaryBrush(IServiceProvider serviceProvider) =>
            new SolidColorBrush { Color = Color.FromUInt32(0xFF08201Bu) };

        public static object CreateTertiaryBrush(IServiceProvider serviceProvider) =>
            new SolidColorBrush { Color = Color.FromUInt32(0xFF092A23u) };

        public static object CreateQuaternaryBrush(IServiceProvider serviceProvider) =>
            new SolidColorBrush { Color = Color.FromUInt32(0xFF0C372Cu) };

        public static object CreateHighlightBrush(IServiceProvider serviceProvider) =>
            new SolidColorBrush { Color = Color.FromUInt32(0xFFE9FFF6u) };

        public static object CreateMutedBrush(IServiceProvider serviceProvider) =>
            new SolidColorBrush { Color = Color.FromUInt32(0xFF97C2B5u) };

        public static object CreateShadowBrush(IServiceProvider serviceProvider) =>
            new SolidColorBrush { Color = Color.FromUInt32(0xFF46F2BDu) };

        public static object CreateWarningBrush(IServiceProvider serviceProvider) =>
            new SolidColorBrush { Color = Color.FromUInt32(0xFFFFD252u) };

        /// <summary>
        /// Despite its name, this colour's low three bytes are lower than those of the highlight,
        /// muted, shadow and warning brushes above.
        /// </summary>
        public static object CreateAlertBrush(IServiceProvider serviceProvider) =>
            new SolidColorBrush { Color = Color.FromUInt32(0xFF315F52u) };
    }
}
