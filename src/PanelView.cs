using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Linq;
using TorveRia.Services;
using WpfControl = System.Windows.Controls.Control;

namespace TorveRia;

/// <summary>
/// Interactive rendering of the CDU / MCDU panel SVGs. Each decoded control is overlaid as a
/// transparent, clickable region plus a highlight ring for feedback.
/// </summary>
public sealed class PanelView : UserControl
{
    private readonly Dictionary<string, Spot> _spots = new();
    // Per-device transfer arrows (left/right encoder changes) — own Canvas so
    // they can layer over the knobs and be removed independently.
    private readonly Dictionary<string, (Canvas host, DispatcherTimer timer)> _arrows = new();
    private readonly Canvas _arrowLayer;
    private readonly TextBlock _roleText;
    private readonly TextBlock _subText;
    private readonly List<Rectangle> _keyFaces;
    // Device chrome (outer panel + CDU screen), recoloured per theme.
    private readonly Border _face, _bezel, _screen;
    private readonly Polygon _gloss;
    private readonly Path _fillPath, _artPath;
    private readonly List<Ellipse> _discs;
    private readonly List<Ellipse> _innerDiscs;
    private readonly List<Ellipse> _screws;
    private readonly List<TextBlock> _labels;
    private readonly List<Polygon> _xferArrows;
    private bool _light;
    private string? _selectedId;

    public event System.Action<PanelControl>? ControlClicked;

    /// <summary>
    /// Builds the panel in layout millimetres (0..Width × 0..Height) on one Canvas, scaled to fit
    /// by a Viewbox. art is the stroke geometry and fill the filled engraving from DxfPanelArt.
    /// </summary>
    public PanelView(PanelLayout layout, Geometry art, Geometry fill)
    {
        var canvas = new Canvas { Width = layout.Width, Height = layout.Height };
        void Put(UIElement e, double x, double y)
        {
            Canvas.SetLeft(e, x);
            Canvas.SetTop(e, y);
            canvas.Children.Add(e);
        }
        // Short caption: the leading upper-case words of the translated label ("E02 NAV 外圈 MHz" →
        // "NAV", "COM XFER Swap" → "COM XFER"); the control id when none is found.
        static string Caption(PanelControl c)
        {
            var words = Loc.Tr(c.Label).Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .SkipWhile(w => w == "AFCS" || (w.Length > 1 && w[0] == 'E' && w.Skip(1).All(char.IsAsciiDigit)))
                .TakeWhile(w => w.All(ch => char.IsAsciiLetterUpper(ch) || char.IsAsciiDigit(ch)) && w.Any(char.IsAsciiLetterUpper))
                .Take(2)
                .ToList();
            return words.Count > 0 ? string.Join(" ", words) : c.Id;
        }

        // Device chrome: face, bezel ~4 mm around the screen, the screen and its gloss.
        var (sx, sy, sw, sh) = layout.Screen;
        _face = new Border { Width = layout.Width, Height = layout.Height, CornerRadius = new CornerRadius(5) };
        Put(_face, 0, 0);
        _bezel = new Border { Width = sw + 8, Height = sh + 8, CornerRadius = new CornerRadius(2.5), BorderThickness = new Thickness(0.6) };
        Put(_bezel, sx - 4, sy - 4);
        _screen = new Border { Width = sw, Height = sh, CornerRadius = new CornerRadius(0.8) };
        Put(_screen, sx, sy);
        _gloss = new Polygon
        {
            Points = new PointCollection
            {
                new Point(sx, sy), new Point(sx + sw, sy),
                new Point(sx + sw, sy + sh * 0.18), new Point(sx, sy + sh * 0.42)
            },
            IsHitTestVisible = false
        };
        canvas.Children.Add(_gloss);
        _roleText = new TextBlock { Text = "PFD", FontSize = 6, FontWeight = FontWeights.Bold, IsHitTestVisible = false };
        Put(_roleText, sx + 4, sy + 3);
        _subText = new TextBlock
        {
            Text = Loc.L("操作面板上的控件即可验证该控件", "Operate a control on the panel to verify it"),
            FontSize = 3.2,
            IsHitTestVisible = false
        };
        Put(_subText, sx + 4, sy + 11);

        // Screws near the four corners.
        _screws = new List<Ellipse>();
        foreach (var (x, y) in new[] { (5.0, 5.0), (layout.Width - 5, 5.0), (5.0, layout.Height - 5), (layout.Width - 5, layout.Height - 5) })
        {
            var sc = new Ellipse { Width = 3.2, Height = 3.2, StrokeThickness = 0.3 };
            _screws.Add(sc);
            Put(sc, x - 1.6, y - 1.6);
        }

        // Knob discs and key faces.
        _discs = new List<Ellipse>();
        _innerDiscs = new List<Ellipse>();
        _keyFaces = new List<Rectangle>();
        foreach (var c in layout.Controls)
        {
            if (c.Kind == "knob")
            {
                var d = new Ellipse { Width = c.R * 2, Height = c.R * 2, StrokeThickness = 0.4 };
                _discs.Add(d);
                Put(d, c.Cx - c.R, c.Cy - c.R);
                if (c.Devices.Any(dv => dv.Ring == "inner"))
                {
                    var ir = c.R * 0.58;
                    var id = new Ellipse { Width = ir * 2, Height = ir * 2, StrokeThickness = 0.4 };
                    _innerDiscs.Add(id);
                    Put(id, c.Cx - ir, c.Cy - ir);
                }
            }
            else
            {
                var k = new Rectangle { Width = c.W, Height = c.H, RadiusX = 1, RadiusY = 1, StrokeThickness = 0.3 };
                _keyFaces.Add(k);
                Put(k, c.Cx - c.W / 2, c.Cy - c.H / 2);
            }
        }

        // DXF art over the chrome; it never takes clicks.
        _fillPath = new Path { Data = fill, IsHitTestVisible = false };
        canvas.Children.Add(_fillPath);
        _artPath = new Path
        {
            Data = art,
            StrokeThickness = 0.35,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            IsHitTestVisible = false
        };
        canvas.Children.Add(_artPath);

        // Captions (under a knob, clear of its arcs; centred on a key) and the XFER arrows.
        _labels = new List<TextBlock>();
        _xferArrows = new List<Polygon>();
        const double fontSize = 3;
        foreach (var c in layout.Controls)
        {
            var knob = c.Kind == "knob";
            var xfer = c.Id.Contains("XFER", StringComparison.OrdinalIgnoreCase)
                       || c.Label.Contains("XFER", StringComparison.OrdinalIgnoreCase);
            var boxW = Math.Max(knob ? c.R * 2 + 8 : c.W, 10);
            var midY = knob ? c.Cy + (c.R + 3.2) * KnobScale(c) + 2.6 + fontSize * 0.68
                            : c.Cy + (xfer ? 1.6 : 0);
            var tb = new TextBlock
            {
                Text = Caption(c),
                FontSize = fontSize,
                Width = boxW,
                TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                IsHitTestVisible = false
            };
            _labels.Add(tb);
            Put(tb, c.Cx - boxW / 2, midY - fontSize * 0.68);
            if (xfer)
            {
                // Double-headed ⇆-style glyph, above the caption on a key.
                var ax = c.Cx;
                var ay = knob ? c.Cy : c.Cy - 1.6;
                var a = Math.Min(Math.Max(c.W, 8) * 0.3, 3.5);
                const double hl = 1.3, hh = 1.0, t = 0.3;
                var poly = new Polygon
                {
                    Points = new PointCollection
                    {
                        new Point(ax - a, ay), new Point(ax - a + hl, ay - hh), new Point(ax - a + hl, ay - t),
                        new Point(ax + a - hl, ay - t), new Point(ax + a - hl, ay - hh), new Point(ax + a, ay),
                        new Point(ax + a - hl, ay + hh), new Point(ax + a - hl, ay + t), new Point(ax - a + hl, ay + t),
                        new Point(ax - a + hl, ay + hh)
                    },
                    IsHitTestVisible = false
                };
                _xferArrows.Add(poly);
                canvas.Children.Add(poly);
            }
        }

        // One spot per control. A transparent hit shape under the ring takes the mouse, because
        // Refresh hides the ring and Hidden shapes do not hit-test.
        foreach (var c in layout.Controls)
        {
            var knob = c.Kind == "knob";
            var spotR = (c.R + 3.2) * KnobScale(c);
            var rw = knob ? spotR * 2 : c.W + 1.6;
            var rh = knob ? spotR * 2 : c.H + 1.6;
            Shape hit = knob ? new Ellipse() : new Rectangle { RadiusX = 1.4, RadiusY = 1.4 };
            hit.Width = rw;
            hit.Height = rh;
            hit.Fill = Brushes.Transparent;
            hit.Cursor = System.Windows.Input.Cursors.Hand;
            Put(hit, c.Cx - rw / 2, c.Cy - rh / 2);
            Shape ring = knob ? new Ellipse() : new Rectangle { RadiusX = 1.4, RadiusY = 1.4 };
            ring.Width = rw;
            ring.Height = rh;
            ring.StrokeThickness = 0.6;
            ring.IsHitTestVisible = false;
            ring.Visibility = Visibility.Hidden;
            Put(ring, c.Cx - rw / 2, c.Cy - rh / 2);

            var spot = new Spot { Control = c, Ring = ring };
            if (knob)
            {
                spot.OuterArcL = MakeArc(c.Cx, c.Cy, spotR + 2.2, true);
                spot.OuterArcR = MakeArc(c.Cx, c.Cy, spotR + 2.2, false);
                canvas.Children.Add(spot.OuterArcL);
                canvas.Children.Add(spot.OuterArcR);
                if (c.Devices.Any(dv => dv.Ring == "inner"))
                {
                    spot.InnerArcL = MakeArc(c.Cx, c.Cy, spotR * 0.58 + 0.9, true);
                    spot.InnerArcR = MakeArc(c.Cx, c.Cy, spotR * 0.58 + 0.9, false);
                    canvas.Children.Add(spot.InnerArcL);
                    canvas.Children.Add(spot.InnerArcR);
                }
            }
            if (c.Devices.Any(dv => dv.Device.StartsWith("PUSH_")))
            {
                // Knobs: centre of the knob; keys: the upper-right corner, clear of the caption.
                spot.PushDot = new Ellipse { Width = 1.8, Height = 1.8, IsHitTestVisible = false, Visibility = Visibility.Hidden };
                if (knob) Put(spot.PushDot, c.Cx - 0.9, c.Cy - 0.9);
                else Put(spot.PushDot, c.Cx + c.W / 2 - 2.4, c.Cy - c.H / 2 + 0.6);
            }
            if (c.Id == "RANGE")
            {
                // Just outside the ring, inside the outer arcs (spotR + 2.2).
                spot.DirDots = new Dictionary<string, Ellipse>();
                var dr = spotR + 1.1;
                foreach (var (name, dx, dy) in new[] { ("RNG_UP", 0.0, -1.0), ("RNG_DN", 0.0, 1.0), ("RNG_L", -1.0, 0.0), ("RNG_R", 1.0, 0.0) })
                {
                    var dot = new Ellipse { Width = 1.4, Height = 1.4, IsHitTestVisible = false, Visibility = Visibility.Hidden };
                    spot.DirDots[name] = dot;
                    Put(dot, c.Cx + dx * dr - 0.7, c.Cy + dy * dr - 0.7);
                }
            }

            hit.MouseEnter += (_, _) => { spot.Hover = true; Refresh(spot); };
            hit.MouseLeave += (_, _) => { spot.Hover = false; Refresh(spot); };
            hit.MouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                ControlClicked?.Invoke(c);
            };
            _spots[c.Id] = spot;
        }

        // Encoder arcs and direction carets go on top and never take clicks.
        _arrowLayer = new Canvas { Width = layout.Width, Height = layout.Height, IsHitTestVisible = false };
        Put(_arrowLayer, 0, 0);

        Content = new Viewbox { Stretch = Stretch.Uniform, Child = canvas };
        // Colours every element and refreshes the spots, so nothing is unset before the host
        // calls SetTheme.
        SetTheme(false);
    }

    private static Brush Res(string key) => (Brush)System.Windows.Application.Current.Resources[key];

    public void SetTheme(bool light)
    {
        _light = light;
        if (light)
        {
            _face.Background = new LinearGradientBrush(Color.FromRgb(0xFF, 0xFF, 0xFF), Color.FromRgb(0xEE, 0xF1, 0xF4), 90);
            _fillPath.Fill = new SolidColorBrush(Color.FromRgb(0x24, 0x29, 0x2F));
            _artPath.Stroke = new SolidColorBrush(Color.FromRgb(0x9A, 0xA4, 0xAE));
            _artPath.Opacity = 0.9;
            _bezel.Background = new LinearGradientBrush(Color.FromRgb(0xF4, 0xF6, 0xF8), Color.FromRgb(0xDF, 0xE4, 0xEA), 90);
            _bezel.BorderBrush = new SolidColorBrush(Color.FromRgb(0xA7, 0xB1, 0xBC));
            _screen.Background = new LinearGradientBrush(Color.FromRgb(0xFF, 0xFF, 0xFF), Color.FromRgb(0xE9, 0xED, 0xF1), 90);
            _gloss.Fill = new LinearGradientBrush(Color.FromArgb(0x12, 0x30, 0x30, 0x38), Color.FromArgb(0x00, 0x30, 0x30, 0x38), 90);
            foreach (var d in _discs) { d.Fill = new SolidColorBrush(Color.FromRgb(0xE3, 0xE8, 0xED)); d.Stroke = new SolidColorBrush(Color.FromRgb(0xA7, 0xB1, 0xBC)); }
            foreach (var d in _innerDiscs) { d.Fill = new SolidColorBrush(Color.FromRgb(0xED, 0xF0, 0xF3)); d.Stroke = new SolidColorBrush(Color.FromRgb(0xA7, 0xB1, 0xBC)); }
            foreach (var k in _keyFaces)
            {
                k.Fill = new SolidColorBrush(Color.FromRgb(0xE7, 0xEB, 0xEF));
                k.Stroke = new SolidColorBrush(Color.FromRgb(0xAC, 0xB6, 0xC0));
            }
            foreach (var l in _labels) l.Foreground = new SolidColorBrush(Color.FromRgb(0x1F, 0x23, 0x28));
            foreach (var a in _xferArrows) a.Fill = new SolidColorBrush(Color.FromRgb(0x26, 0x26, 0x2B));
            foreach (var sc in _screws) { sc.Fill = new SolidColorBrush(Color.FromRgb(0xD5, 0xDB, 0xE1)); sc.Stroke = new SolidColorBrush(Color.FromRgb(0xA7, 0xB1, 0xBC)); }
        }
        else
        {
            _face.Background = new LinearGradientBrush(Color.FromRgb(0x34, 0x34, 0x3A), Color.FromRgb(0x26, 0x27, 0x2C), 90);
            _fillPath.Fill = new SolidColorBrush(Color.FromRgb(0xE7, 0xE2, 0xD7));
            _artPath.Stroke = new SolidColorBrush(Color.FromRgb(0xCF, 0xCF, 0xC9));
            _artPath.Opacity = 0.75;
            _bezel.Background = new LinearGradientBrush(Color.FromRgb(0x3A, 0x3A, 0x40), Color.FromRgb(0x1E, 0x1E, 0x22), 90);
            _bezel.BorderBrush = new SolidColorBrush(Color.FromRgb(0x7A, 0x7A, 0x82));
            _screen.Background = new LinearGradientBrush(Color.FromRgb(0x0C, 0x0D, 0x10), Color.FromRgb(0x05, 0x05, 0x07), 90);
            _gloss.Fill = new LinearGradientBrush(Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF), Color.FromArgb(0x04, 0xFF, 0xFF, 0xFF), 90);
            foreach (var d in _discs) { d.Fill = new SolidColorBrush(Color.FromRgb(0x2E, 0x2E, 0x33)); d.Stroke = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x5E)); }
            foreach (var d in _innerDiscs) { d.Fill = new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x41)); d.Stroke = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x5E)); }
            foreach (var k in _keyFaces)
            {
                k.Fill = Brushes.Transparent;
                k.Stroke = Brushes.Transparent;
            }
            foreach (var l in _labels) l.Foreground = new SolidColorBrush(Color.FromRgb(0xE7, 0xE2, 0xD7));
            foreach (var a in _xferArrows) a.Fill = new SolidColorBrush(Color.FromRgb(0xE7, 0xE2, 0xD7));
            foreach (var sc in _screws) { sc.Fill = new SolidColorBrush(Color.FromRgb(0x4A, 0x4A, 0x51)); sc.Stroke = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x6E)); }
        }
        // Res reads the application resources on each call, so these pick up whatever brushes are
        // current after the switch.
        _roleText.Foreground = Res("AccentBrush");
        _subText.Foreground = Res("MutedBrush");
        // Ring fills depend on _light, so every spot is redrawn after a theme switch.
        foreach (var s in _spots.Values) Refresh(s);
    }

    public void SetRole(string role) => _roleText.Text = role;

    public void Select(string? controlId)
    {
        // The old spot is looked up before the id is overwritten, so it can be redrawn without its
        // selection.
        var prev = _selectedId is not null && _spots.TryGetValue(_selectedId, out var p) ? p : null;
        _selectedId = controlId;
        if (prev is not null) Refresh(prev);
        if (controlId is not null && _spots.TryGetValue(controlId, out var now)) Refresh(now);
    }

    public void FlashDevice(PanelControl? control)
    {
        if (control is null || !_spots.TryGetValue(control.Id, out var spot)) return;
        spot.Flashing = true;
        Refresh(spot);
        // The old timer is stopped before it is replaced, so its tick cannot clear a newer flash
        // early. Repeated presses keep the spot lit for 220 ms after the last one.
        spot.FlashTimer?.Stop();
        spot.FlashTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
        spot.FlashTimer.Tick += (_, _) =>
        {
            spot.FlashTimer?.Stop();
            spot.Flashing = false;
            Refresh(spot);
        };
        spot.FlashTimer.Start();
    }

    // The 'range' knob is ~12% smaller than the other knobs.
    private static double KnobScale(PanelControl c) => c.Id == "RANGE" ? 0.88 : 1.0;

    // Angles: 0=right, 90=down.
    public void FlashEncoder(PanelControl? control, PanelDevice? device, int ev)
    {
        if (control is null) return;
        // ev 0 and 1 take the first branch, and every other value takes the other. ev 1 and 3 are
        // fast steps, so ev 4 or above draws a thin arc on the second branch.
        var left = ev <= 1;                     // encoder right = CW, left = CCW
        var fast = ev == 1 || ev == 3;          // fast steps
        // The real SVG rings are drawn ~3.2 px beyond the control radius, so the
        // encoder arc rides the real ring.
        var spotR = (control.R + 3.2) * KnobScale(control);         // the outer device's dashed ring
        // Example: spotR 13.2 gives an inner radius of 13.2 * 0.58 + 0.9 = 8.556.
        var radius = device?.Ring == "inner" ? spotR * 0.58 + 0.9   // the inner device's shorter ring
                                             : spotR + 2.2;         // just outside the device's own ring
        var cx = control.Cx;
        var cy = control.Cy;
        var startDeg = left ? 30d : 150d;         // start well clear of the split/pointer
        // For ev <= 1 the arc runs from 30° to -170°, toward falling angles. On this y-down canvas
        // that turns counterclockwise on screen, which matches the SweepDirection chosen below.
        var endDeg = left ? startDeg - 200d : startDeg + 200d;   // 200° sweep
        Point At(double deg)
        {
            var r = deg * Math.PI / 180.0;
            return new Point(cx + radius * Math.Cos(r), cy + radius * Math.Sin(r));
        }
        var geo = new StreamGeometry();
        using (var g = geo.Open())
        {
            g.BeginFigure(At(startDeg), false, false);
            // The sweep is 200°, more than half a circle, so isLargeArc must be true. Otherwise
            // WPF would draw the 160° arc between the same two points.
            g.ArcTo(At(endDeg), new Size(radius, radius), 0, true,
                left ? SweepDirection.Counterclockwise : SweepDirection.Clockwise,
                true, false);
        }
        // Freezing makes the geometry immutable, which lets WPF render it without change tracking.
        geo.Freeze();
        var stroke = Res("CheckBrush");
        var arc = new Path
        {
            Data = geo,
            Stroke = stroke,
            // fast steps are drawn thicker
            StrokeThickness = fast ? 1.4 : 1,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Opacity = 1.0
        };
        // Arrowhead at the arc's end, tangent = travel direction.
        var tip = At(endDeg);
        var phi = endDeg * Math.PI / 180.0;
        // This is the derivative of (cos, sin) along the travel direction. For falling angles it
        // is (sin, -cos), so the head points the way the arc is drawn.
        var dir = left
            ? new Vector(Math.Sin(phi), -Math.Cos(phi))
            : new Vector(-Math.Sin(phi), Math.Cos(phi));
        // The head scales with the ring, clamped to 0.7..1.15. At radius 12 the factor is 1,
        // giving 4.2 or 4.8. At radius 6 the factor clamps to 0.7, giving 2.94 for a plain arc.
        var headLen = (fast ? 4.8 : 4.2) * Math.Clamp(radius / 12.0, 0.7, 1.15);
        var headHalf = headLen * 0.55;
        var baseC = tip - dir * headLen;
        var perp = new Vector(-dir.Y, dir.X);
        var hg = new StreamGeometry();
        using (var g = hg.Open())
        {
            g.BeginFigure(tip, true, true);
            g.LineTo(baseC + perp * headHalf, true, false);
            g.LineTo(baseC - perp * headHalf, true, false);
        }
        hg.Freeze();
        var head = new Path { Data = hg, Fill = stroke };

        // Overlays ignore hit testing so they never take clicks meant for the spots beneath.
        var host = new Canvas { IsHitTestVisible = false };
        host.Children.Add(arc);
        host.Children.Add(head);
        // A tiny dot at the start end so the track reads as a stroke origin.
        {
            var s = At(startDeg);
            var dot = new Ellipse { Width = 1.7, Height = 1.7, Fill = stroke, IsHitTestVisible = false };
            // Half of the 1.7 size, so the dot is centred on the arc start.
            Canvas.SetLeft(dot, s.X - 0.85);
            Canvas.SetTop(dot, s.Y - 0.85);
            host.Children.Add(dot);
        }

        // Encoder arcs and direction carets share one entry per control id. A new flash of either
        // kind removes the one still showing, and its timer is stopped so it cannot fire later.
        if (_arrows.TryGetValue(control.Id, out var prev))
        {
            prev.timer.Stop();
            _arrowLayer.Children.Remove(prev.host);
        }
        _arrowLayer.Children.Add(host);
        // The arrow stays 520 ms, longer than the 220 ms press flash.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(520) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            _arrowLayer.Children.Remove(host);
            // A newer flash may already own this id, so the entry is only dropped if it still
            // points at this host.
            if (_arrows.TryGetValue(control.Id, out var cur) && cur.host == host)
                _arrows.Remove(control.Id);
        };
        _arrows[control.Id] = (host, timer);
        timer.Start();
    }

    /// <summary>Directional caret flash at the spot. Device is
    /// "RNG_UP|DN|L|R" for the range knob's direction dots.</summary>
    public void FlashDirection(PanelControl? control, string device)
    {
        if (control is null) return;
        // Direction angle; 0=right, 90=down.
        var ang = device switch
        {
            "RNG_UP" => -90.0,
            "RNG_DN" => 90.0,
            "RNG_L" => 180.0,
            "RNG_R" => 0.0,
            _ => double.NaN,
        };
        // Device names outside the four RNG_ values draw nothing.
        if (double.IsNaN(ang)) return;
        var rad = ang * Math.PI / 180.0;
        var dir = new Vector(Math.Cos(rad), Math.Sin(rad));
        var center = new Point(control.Cx, control.Cy);
        var spotR = (control.R + 3.2) * KnobScale(control);
        // A caret riding just outside the device's own SVG ring, pointing along
        // travel.
        var stem = center + (dir * (spotR * 0.47));   // just outside the split line
        var tip = center + (dir * (spotR + 1.0));     // caret pokes past the device ring
        var baseC = tip - (dir * 2.8);
        var perp = new Vector(-dir.Y, dir.X);
        var hg = new StreamGeometry();
        using (var g = hg.Open())
        {
            g.BeginFigure(tip, true, true);
            g.LineTo(baseC + perp * 1.6, true, false);
            g.LineTo(baseC - perp * 1.6, true, false);
        }
        hg.Freeze();
        var ring = Res("CheckBrush");
        // The line ends 0.5 inside the head, so no gap shows between stem and caret.
        var caret = baseC + (dir * 0.5);          // stem runs under the head
        var host = new Canvas { IsHitTestVisible = false };
        host.Children.Add(new Line
        {
            X1 = stem.X, Y1 = stem.Y, X2 = caret.X, Y2 = caret.Y,
            Stroke = ring, StrokeThickness = 1.6,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
        });
        host.Children.Add(new Path { Data = hg, Fill = ring });
        // Same replacement rule as the encoder arc, so a caret and an arc never overlap on one
        // control.
        if (_arrows.TryGetValue(control.Id, out var prev))
        {
            prev.timer.Stop();
            _arrowLayer.Children.Remove(prev.host);
        }
        _arrowLayer.Children.Add(host);
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(520) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            _arrowLayer.Children.Remove(host);
            if (_arrows.TryGetValue(control.Id, out var cur) && cur.host == host)
                _arrows.Remove(control.Id);
        };
        _arrows[control.Id] = (host, timer);
        timer.Start();
    }

    // Completed devices as (module, device, direction); direction is "" for
    // non-encoder devices and "L"/"R" for encoder directions.
    private readonly HashSet<(string mod, string dev, string dir)> _doneDevices = new();

    public void SetDoneDevices(IEnumerable<(string mod, string dev, string dir)> done)
    {
        // The set is cleared first, so each call replaces the completed set instead of adding to
        // it. Duplicate tuples collapse in the HashSet.
        _doneDevices.Clear();
        foreach (var k in done) _doneDevices.Add(k);
        foreach (var s in _spots.Values) Refresh(s);
    }

    /// <summary>
    /// All() is true on an empty list, so the Count guard keeps a control with no devices from
    /// counting as done. Only entries with direction "" count, so encoder L/R completions alone
    /// never complete a control.
    /// </summary>
    private bool IsControlDone(PanelControl c) =>
        c.Devices.Count > 0 && c.Devices.All(d => _doneDevices.Contains((d.Module, d.Device, "")));

    private sealed class Spot
    {
        public required PanelControl Control;
        public required Shape Ring;
        // Knob arc-only indicators: one row (outer or inner) per direction.
        public Path? OuterArcL, OuterArcR, InnerArcL, InnerArcR;
        // Push dot
        public Ellipse? PushDot;
        // Named directional dots for 'range' (RNG_UP/DN/L/R).
        public Dictionary<string, Ellipse>? DirDots;
        public bool Hover;
        // Active feedback: accent ring + bright fill, cleared 220 ms later.
        public bool Flashing;
        public DispatcherTimer? FlashTimer;
    }

    private void Refresh(Spot spot)
    {
        var ring = spot.Ring;
        var c = spot.Control;
        if (c.Kind == "knob")
        {
            // Arc-only indicators per encoder device and direction.
            var outerDev = c.Devices.FirstOrDefault(dv => dv.Ring == "outer")
                           ?? c.Devices.FirstOrDefault(dv => dv.Ring != "inner" && !dv.Device.StartsWith("PUSH_") && !dv.Device.StartsWith("RNG_"));
            var innerDev = c.Devices.FirstOrDefault(dv => dv.Ring == "inner");
            ApplyArc(spot.OuterArcL, outerDev, "L");
            ApplyArc(spot.OuterArcR, outerDev, "R");
            ApplyArc(spot.InnerArcL, innerDev, "L");
            ApplyArc(spot.InnerArcR, innerDev, "R");
            // 'range' direction dots: named device per dot (RNG_UP etc.).
            if (spot.DirDots is not null)
            {
                foreach (var (devName, dot) in spot.DirDots)
                {
                    var dev = c.Devices.FirstOrDefault(x => x.Device == devName);
                    var done = dev is not null && _doneDevices.Contains((dev.Module, dev.Device, ""));
                    dot.Visibility = done ? Visibility.Visible : Visibility.Hidden;
                    if (done) dot.Fill = Res("CheckBrush");
                }
            }
        }
        if (spot.PushDot is { } pd)
        {
            var dev = c.Devices.FirstOrDefault(dv => dv.Device.StartsWith("PUSH_"));
            var done = dev is not null && _doneDevices.Contains((dev.Module, dev.Device, ""));
            pd.Visibility = done ? Visibility.Visible : Visibility.Hidden;
            if (done) pd.Fill = Res("CheckBrush");
        }
        // Hover lowers the opacity, so every refresh resets it first. Otherwise a later state
        // would inherit the dimmed ring.
        ring.Opacity = 1;
        ring.StrokeDashArray = null;
        // A flash outranks done, selected and hover, and returns before any of them is applied.
        if (spot.Flashing)
        {
            // Instant full feedback: bright accent ring + spot fill.
            ring.Visibility = Visibility.Visible;
            ring.Stroke = Res("AccentBrush");
            ring.Fill = HiFill(89);   // ~35% — noticeable against the panel art
            return;
        }
        // Knobs are left out because their completion shows through the arcs and dots above.
        if (c.Kind != "knob" && IsControlDone(c))
        {
            // Every device of the control has completed — keys/discs get a solid tint.
            ring.Visibility = Visibility.Visible;
            // The CheckBrush resource has to be a SolidColorBrush, because its colour is reused
            // with a new alpha.
            var brush = (SolidColorBrush)Res("CheckBrush");
            ring.Stroke = brush;
            // Alpha out of 255: light 80/48 is about 31%/19%, and dark 70/30 is about 27%/12%. The
            // selected control gets the stronger tint.
            ring.Fill = new SolidColorBrush(Color.FromArgb(
                _light ? (_selectedId == c.Id ? (byte)80 : (byte)48)
                       : (_selectedId == c.Id ? (byte)70 : (byte)30),
                brush.Color.R, brush.Color.G, brush.Color.B));
        }
        else if (_selectedId == c.Id)
        {
            ring.Visibility = Visibility.Visible;
            ring.Stroke = Res("AccentBrush");
            // 34/255 is about 13%, lighter than the 89 used for a flash.
            ring.Fill = HiFill(34);
        }
        else if (spot.Hover)
        {
            ring.Visibility = Visibility.Visible;
            ring.Stroke = Res("AccentBrush");
            ring.Fill = Brushes.Transparent;
            ring.Opacity = 0.45;
        }
        else
        {
            ring.Visibility = Visibility.Hidden;
        }
    }

    // Per-device encoder completion → arcs sit on the actual device ring:
    // inner for ring "inner", outer for "outer".
    private void ApplyArc(Path? arc, PanelDevice? dev, string dir)
    {
        if (arc is null) return;
        var done = dev is not null && _doneDevices.Contains((dev.Module, dev.Device, dir));
        arc.Visibility = done ? Visibility.Visible : Visibility.Hidden;
        if (done) arc.Stroke = Res("CheckBrush");
    }

    /// <summary>
    /// A dark tint is used on the light theme and a light tint on the dark one, so the fill
    /// contrasts with the face.
    /// </summary>
    private Brush HiFill(byte alpha) => _light
        ? new SolidColorBrush(Color.FromArgb(alpha, 0x17, 0x17, 0x1A))
        : new SolidColorBrush(Color.FromArgb(alpha, 0xF2, 0xF2, 0xEF));

    // Half-circle indicator arc from the top to the bottom of the ring, on the
    // left or right side.
    private static Path MakeArc(double cx, double cy, double r, bool left)
    {
        var geo = new StreamGeometry();
        using (var g = geo.Open())
        {
            // From top to bottom, Counterclockwise bulges left on this y-down canvas and Clockwise
            // bulges right. At exactly 180° the sweep direction, not isLargeArc, picks the side.
            g.BeginFigure(new Point(cx, cy - r), false, false);
            g.ArcTo(new Point(cx, cy + r), new Size(r, r), 0, false,
                left ? SweepDirection.Counterclockwise : SweepDirection.Clockwise,
                true, false);
        }
        geo.Freeze();
        // It starts hidden, and ApplyArc shows it and sets its stroke once that direction is done.
        return new Path
        {
            Data = geo,
            StrokeThickness = 0.7,
            IsHitTestVisible = false,
            Visibility = Visibility.Hidden
        };
    }
}
