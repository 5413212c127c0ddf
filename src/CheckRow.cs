/*
 * Builds a two-line status row in code: a label with a right-aligned status text, above a thin
 * progress bar. The constructor assembles the elements and then calls SetState for the
 * not-connected state. Later calls to SetState rewrite the status text, its brush and the bar's
 * fill. The fill is set by the star widths of two columns rather than by pixels, so it keeps its
 * proportion when the row is resized.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorveRia.Services;

namespace TorveRia;

/// <summary>Row: label + verification count + progress bar. Turns green when all verified.</summary>
internal sealed class CheckRow
{
    private readonly TextBlock _status;
    private readonly System.Windows.Controls.Border _fill;
    private readonly ColumnDefinition _fillCol, _restCol;
    public StackPanel Root { get; }

    /// <summary>
    /// Casts the application resource under this key to Brush, so every key used here must name a
    /// brush resource.
    /// </summary>
    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    public CheckRow(string role)
    {
        var top = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var lbl = new TextBlock
        {
            Text = role, FontSize = 12,
            FontWeight = FontWeights.SemiBold,
        };
        _status = new TextBlock
        {
            FontSize = 11.5, Foreground = Res("MutedBrush"),
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        Grid.SetColumn(lbl, 0); Grid.SetColumn(_status, 1);
        top.Children.Add(lbl); top.Children.Add(_status);

        // The two star columns split the bar's width in the ratio done : (total - done). Starting
        // at 0 : 1 shows an empty bar.
        _fillCol = new ColumnDefinition { Width = new GridLength(0, GridUnitType.Star) };
        _restCol = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
        var bar = new Grid { Height = 4 };
        bar.ColumnDefinitions.Add(_fillCol);
        bar.ColumnDefinitions.Add(_restCol);
        var track = new System.Windows.Controls.Border
        {
            Background = Res("PanelBrush2"), CornerRadius = new CornerRadius(2),
        };
        // The track spans both columns as the background. _fill sits only in the first column and
        // is added after the track, so it draws on top of it.
        Grid.SetColumnSpan(track, 2);
        _fill = new System.Windows.Controls.Border
        {
            Background = Res("AccentBrush"), CornerRadius = new CornerRadius(2),
        };
        Grid.SetColumn(_fill, 0);
        bar.Children.Add(track); bar.Children.Add(_fill);

        Root = new StackPanel { Margin = new Thickness(0, 0, 0, 9) };
        Root.Children.Add(top);
        Root.Children.Add(bar);
        SetState(0, 0, false);
    }

    public void SetState(int done, int total, bool occupied)
    {
        if (!occupied)
        {
            _status.Text = Loc.L("未接入", "Not connected");
            _status.Foreground = Res("MutedBrush");
            _fillCol.Width = new GridLength(0, GridUnitType.Star);
            _restCol.Width = new GridLength(1, GridUnitType.Star);
            return;
        }
        // Passing needs a positive total, so 0 / 0 never counts as passed.
        bool passed = total > 0 && done >= total;
        _status.Text = passed ? Loc.L($"全部通过 ✓ {done} / {total}", $"All passed ✓ {done} / {total}") : Loc.L($"已验证 {done} / {total}", $"Verified {done} / {total}");
        _status.Foreground = passed ? Res("CheckBrush") : Res("MutedBrush");
        _fill.Background = passed ? Res("CheckBrush") : Res("AccentBrush");
        // For example, done 3 and total 4 give columns 3* and 1*, which fills three quarters of
        // the bar. If done exceeds total, the rest clamps to 0 and the bar is full, and negative
        // values clamp to 0.
        _fillCol.Width = new GridLength(Math.Max(done, 0), GridUnitType.Star);
        _restCol.Width = new GridLength(Math.Max(total - done, 0), GridUnitType.Star);
        // With total 0, the second column would otherwise be 0*, so it is set back to 1* to keep a
        // share of the width.
        if (total == 0)
        {
            _restCol.Width = new GridLength(1, GridUnitType.Star);
        }
    }
}
