/*
 * A nested item type for choosing a display: it pairs a label with PopoutHelper display info, and
 * ToString returns the label so controls that show items show the label.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;
using TorveRia.Services;

namespace TorveRia;

public partial class MainWindow : Window
{
    private sealed class DisplayChoice
    {
        public required string Label { get; init; }
        public PopoutHelper.DisplayInfo Info { get; init; } = null!;
        public override string ToString() => Label;
    }
}
