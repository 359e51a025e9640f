using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace JalviFen.App.Controls;

/// <summary>
/// A dotted world map. Where it <i>is</i> land comes from a half-degree grid shipped as a
/// bit-packed, base64-encoded resource (<c>Assets/land.b64</c>).
///
/// <para>A fixed world mask is honest about being a backdrop: a dot is "land, roughly, at this
/// zoom".</para>
/// </summary>
public sealed class DottedMap : FrameworkElement
{
    // The grid the mask is rasterised into.
    private const int Columns = 720;   // one per 0.5 degree of west to east across the -180..180 span
    private const int Rows = 290;      // one per 0.5 degree of north to south from 85N down to 60S
    private const double CellDegrees = 0.5;
    private const double West = -180;
    private const double North = 85;
    private const double South = -60;

    // Shared across every DottedMap and read once from the embedded resource rather than worked
    // out per dot.
    private static readonly Lazy<byte[]> Land = new(LoadLand);

    private static readonly Brush ServerBrush = Freeze(new SolidColorBrush(Color.FromArgb(179, 63, 199, 188)));
    private static readonly Brush HaloBrush = Freeze(new SolidColorBrush(Color.FromArgb(63, 63, 199, 188)));
    private static readonly Brush RingBrush = Freeze(new SolidColorBrush(Color.FromArgb(102, 63, 199, 188)));
    private static readonly Brush PinBrush = Freeze(new SolidColorBrush(Color.FromRgb(63, 199, 188)));
    private static readonly Pen PinOutline = Freeze(new Pen(Brushes.White, 2.4));

    public static readonly DependencyProperty DotBrushProperty = Register(
        nameof(DotBrush), typeof(Brush), Brushes.Gray);

    /// <summary>Where the pin goes - <c>NaN</c> means there is no usable place yet; leaving the
    /// pin off is honest, a guess is not.</summary>
    public static readonly DependencyProperty PinLongitudeProperty = Register(
        nameof(PinLongitude), typeof(double), double.NaN);

    public static readonly DependencyProperty PinLatitudeProperty = Register(
        nameof(PinLatitude), typeof(double), double.NaN);

    /// <summary>The place the map is centred on.</summary>
    public static readonly DependencyProperty CenterLongitudeProperty = Register(
        nameof(CenterLongitude), typeof(double), 10.0);

    public static readonly DependencyProperty CenterLatitudeProperty = Register(
        nameof(CenterLatitude), typeof(double), 30.0);

    /// <summary>Degrees of longitude across the control; latitude scales to keep the map's
    /// proportions, so the same number works for any region.</summary>
    public static readonly DependencyProperty SpanLongitudeProperty = Register(
        nameof(SpanLongitude), typeof(double), 120.0);

    /// <summary>Other servers' places (X is longitude, Y latitude), drawn under the pin.</summary>
    public static readonly DependencyProperty ServerPointsProperty = Register(
        nameof(ServerPoints), typeof(IEnumerable<Point>), null);

    public Brush DotBrush
    {
        get => (Brush)GetValue(DotBrushProperty);
        set => SetValue(DotBrushProperty, value);
    }

    public double PinLongitude
    {
        get => (double)GetValue(PinLongitudeProperty);
        set => SetValue(PinLongitudeProperty, value);
    }

    public double PinLatitude
    {
        get => (double)GetValue(PinLatitudeProperty);
        set => SetValue(PinLatitudeProperty, value);
    }

    public double CenterLongitude
    {
        get => (double)GetValue(CenterLongitudeProperty);
        set => SetValue(CenterLongitudeProperty, value);
    }

    public double CenterLatitude
    {
        get => (double)GetValue(CenterLatitudeProperty);
        set => SetValue(CenterLatitudeProperty, value);
    }

    public double SpanLongitude
    {
        get => (double)GetValue(SpanLongitudeProperty);
        set => SetValue(SpanLongitudeProperty, value);
    }

    public IEnumerable<Point> ServerPoints
    {
        get => (IEnumerable<Point>)GetValue(ServerPointsProperty);
        set => SetValue(ServerPointsProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var width = ActualWidth;
        var height = ActualHeight;

        if (width < 1 || height < 1 || SpanLongitude < 1)
        {
            return;
        }

        // Latitude is stretched by cos(center) rather than cos(latitude): one change of scale per
        // redraw instead of one per point.
        var centerLat = Math.Max(-55, Math.Min(70, CenterLatitude));
        var cos = Math.Cos(centerLat * Math.PI / 180);

        var pxPerDegreeX = width / SpanLongitude;
        // Dividing by cos stretches latitude: at 60 degrees cos is 0.5, so a degree north is twice
        // as tall as a degree east.
        var pxPerDegreeY = pxPerDegreeX / cos;

        double X(double lon) => (lon - CenterLongitude) * pxPerDegreeX + width / 2;
        double Y(double lat) => (centerLat - lat) * pxPerDegreeY + height / 2;

        // Sampling below one cell apart would only re-find the same cells; widening the
        // step with the scale keeps the dot count roughly constant however far in or out
        // the map is zoomed, so a zoomed-out map does not turn into a solid blob.
        var cellDegrees = Math.Max(CellDegrees, Math.Round(SpanLongitude / 70 / CellDegrees) * CellDegrees);
        // The latitude step shrinks by the same cos, so dots sit on an evenly spaced screen grid.
        var latCell = cellDegrees * cos;
        var dotRadius = cellDegrees * pxPerDegreeX * 0.36; // a touch of air between neighbours

        // One step of overscan on every side, so dots at the edges are not cut off.
        var westEdge = CenterLongitude - SpanLongitude / 2 - cellDegrees;
        var eastEdge = CenterLongitude + SpanLongitude / 2 + cellDegrees;
        var latSpanDeg = height / pxPerDegreeY;

        var southEdge = centerLat - latSpanDeg / 2 - latCell;
        var northEdge = centerLat + latSpanDeg / 2 + latCell;

        // Snapping the start to a multiple of the step keeps dots at fixed places on the map as
        // the centre moves, instead of sliding with it.
        double start = Math.Ceiling(westEdge / cellDegrees) * cellDegrees;
        for (var lon = start; lon <= eastEdge; lon += cellDegrees)
        {
            // Recomputed for every column so each column starts on the same latitude multiple.
            var colStart = Math.Ceiling(southEdge / latCell) * latCell;
            for (var lat = colStart; lat <= northEdge; lat += latCell)
            {
                if (!IsLand(lon, lat))
                {
                    continue;
                }

                dc.DrawEllipse(DotBrush, null, new Point(X(lon), Y(lat)), dotRadius, dotRadius);
            }
        }

        if (ServerPoints is { } servers)
        {
            foreach (var server in servers)
            {
                // Server dots use a fixed 3 pixel radius, independent of zoom.
                dc.DrawEllipse(ServerBrush, null, new Point(X(server.X), Y(server.Y)), 3.0, 3.0);
            }
        }

        // Both coordinates must be set; either one left at NaN hides the pin.
        if (!double.IsNaN(PinLongitude) && !double.IsNaN(PinLatitude))
        {
            var center = new Point(X(PinLongitude), Y(PinLatitude));
            dc.DrawEllipse(HaloBrush, null, center, 30, 30);
            dc.DrawEllipse(RingBrush, null, center, 17, 17);
            dc.DrawEllipse(PinBrush, PinOutline, center, 7, 7);
        }
    }

    /// <summary>
    /// Whether the cell containing this point is land, reading the bit-packed grid. A point
    /// outside the grid is never land.
    /// </summary>
    private static bool IsLand(double lon, double lat)
    {
        // The grid covers 85N down to 60S only, so anything outside it is ocean by construction.
        if (lat > North || lat <= South || lon < West || lon >= 180)
        {
            return false;
        }

        var col = (int)Math.Floor((lon - West) / CellDegrees);
        var row = (int)Math.Floor((North - lat) / CellDegrees);
        // Guards rounding at the edges that the range test above could still let through.
        if (col < 0 || col >= Columns || row < 0 || row >= Rows)
        {
            return false;
        }

        // Row-major, one bit per cell, least significant bit first within each byte: cell 9 is bit
        // 1 of byte 1.
        var bit = row * Columns + col;
        return ((Land.Value[bit >> 3] >> (bit & 7)) & 1) == 1;
    }

    private static byte[] LoadLand()
    {
        // The grid is expected to hold at least 720 x 290 bits, 26100 bytes; a shorter file throws
        // on cells past its end.
        const string uri = "pack://application:,,,/JalviFen.App;component/Assets/land.b64";
        using var reader = new System.IO.StreamReader(
            System.Windows.Application.GetResourceStream(new Uri(uri)).Stream);

        // Trim drops a trailing newline that would otherwise break base64 decoding.
        return Convert.FromBase64String(reader.ReadToEnd().Trim());
    }

    private static DependencyProperty Register(string name, Type type, object defaultValue) =>
        DependencyProperty.Register(name, type, typeof(DottedMap),
            new FrameworkPropertyMetadata(defaultValue, FrameworkPropertyMetadataOptions.AffectsRender));

    private static T Freeze<T>(T freezable) where T : Freezable
    {
        // Frozen brushes and pens cannot change and can be shared by every instance and across
        // threads.
        freezable.Freeze();
        return freezable;
    }
}
