/*
 * Builds a clickable slot row in code: an icon, a name with an optional second line, and two
 * status dots in a four-column grid inside a rounded border. The constructor wires a click on the
 * border to call back with the role, then sets the unoccupied, unselected state. SetState then
 * recolors every part from whether the slot is occupied, how many zones are online and whether it
 * is selected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TorveRia;

/// <summary>Slot: type icon + role name + connection dot + zone-coverage dot.</summary>
internal sealed class SlotRow
{
    private readonly TextBlock _name;
    private readonly TextBlock _fw;
    private readonly Path _icon;
    private readonly Ellipse _dotConn, _dotFull;
    public Border Root { get; }

    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    public SlotRow(string role, Action<string> onClick)
    {
        _icon = new Path
        {
            Data = Geometry.Parse("M2.5,3.5 L13.5,3.5 L13.5,11 L2.5,11 Z M8,11 L8,13.5 M5,14.5 L11,14.5"),
            StrokeThickness = 1.3,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _name = new TextBlock
        {
            Text = role, FontSize = 13, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(9, 0, 0, 0),
        };
        _fw = new TextBlock
        {
            FontSize = 9.5, Margin = new Thickness(9, 0, 0, 0),
            Foreground = (Brush)Application.Current.Resources["MutedBrush"],
            Visibility = Visibility.Collapsed,
        };
        var txt = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        txt.Children.Add(_name);
        txt.Children.Add(_fw);
        _dotConn = new Ellipse { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center };
        _dotFull = new Ellipse
        {
            Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0),
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_icon, 0); Grid.SetColumn(txt, 1);
        Grid.SetColumn(_dotConn, 2); Grid.SetColumn(_dotFull, 3);
        grid.Children.Add(_icon); grid.Children.Add(txt);
        grid.Children.Add(_dotConn); grid.Children.Add(_dotFull);

        // The background and border brush are transparent rather than null, so the whole row area
        // takes mouse clicks. The fixed border thickness lets selection swap in visible brushes
        // without moving the layout.
        Root = new Border
        {
            Child = grid, Height = 42, Padding = new Thickness(10, 0, 10, 0),
            CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1),
            BorderBrush = Brushes.Transparent, Background = Brushes.Transparent,
            Margin = new Thickness(0, 0, 0, 6), Cursor = Cursors.Hand,
        };
        // The handler captures the role passed to the constructor, so each click reports the role
        // the row was built with.
        Root.MouseLeftButtonDown += (_, _) => onClick(role);
        SetState(false, 0, false);
    }

    public void SetState(bool occupied, int zonesOnline, bool selected, string fw = "")
    {
        // The second text line is shown only when the slot is occupied and fw is non-empty, and
        // its text is set either way.
        _fw.Text = fw;
        _fw.Visibility = occupied && fw.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // A new neutral brush is created on each call, for the unlit state of both dots.
        var neutral = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0x3A, 0x3A, 0x40));
        _dotConn.Fill = occupied ? Res("OkBrush") : neutral;
        // For the zone dot, 4 or more zones give OkBrush, 1 to 3 give WarnBrush, and 0 or a
        // negative count give the neutral brush. For example, 2 zones show WarnBrush.
        _dotFull.Fill = zonesOnline >= 4 ? Res("OkBrush")
                      : zonesOnline > 0 ? Res("WarnBrush") : neutral;
        _name.Foreground = occupied ? Res("TextBrush") : Res("MutedBrush");
        _name.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
        _icon.Stroke = occupied ? Res("AccentBrush") : Res("MutedBrush");
        // Selection changes only the background and border brush, since the border thickness stays
        // 1 in both states.
        if (selected)
        {
            Root.Background = Res("PanelBrush2");
            Root.BorderBrush = Res("BorderBrush");
        }
        else
        {
            Root.Background = Brushes.Transparent;
            Root.BorderBrush = Brushes.Transparent;
        }
    }
}
