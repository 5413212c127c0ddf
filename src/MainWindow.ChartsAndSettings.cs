/*
 * Drives the chart browser and a few settings inside the main window. A search fills an airport
 * list from up to three chart indexes (FAA, "cn" and user-shared). Picking an airport fills a
 * grouped chart list, and clicking a chart opens it in a WebView2 viewer that is created on first
 * use. The upload panel takes a picked PDF, guesses airport code, name and group from the file
 * name, checks it and submits it through ChartLibrary. The rest stores the check colour as the
 * app-wide CheckBrush resource and handles the feedback box's default text, with selection,
 * current-chart and upload state kept in shared window fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using TorveRia.Services;

namespace TorveRia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns the new button so callers can capture it in their own click closure and switch its
    /// highlight when it is selected.
    /// </summary>
    private Button AddListButton(Panel panel, string text, Action onClick)
    {
        var b = new Button
        {
            Content = text,
            Style = StyleRes("ListItemButton"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        b.Click += (_, _) => onClick();
        panel.Children.Add(b);
        return b;
    }

    /// <summary>
    /// Does anything only when the source is "lib". An empty query lists every cn airport, then
    /// shared airports whose ICAO is not already in cn. A non-empty query searches the FAA, cn and
    /// shared indexes in that order.
    /// </summary>
    private void DoChartSearch()
    {
        ChartAptList.Children.Clear();
        ChartFileList.Children.Clear();
        _selAptBtn = null;
        var q = TxtChartQuery.Text.Trim();
        if (_chartSource == "lib")
        {
            if (q.Length == 0)
            {
                if (_chartCnIndex != null)
                    foreach (var a in _chartCnIndex.Airports.OrderBy(x => x.Icao))
                    {
                        // The button is declared before it is assigned so the click closure can
                        // capture it. The closure clears the previous selection's background and
                        // highlights its own button.
                        Button? btn = null;
                        btn = AddListButton(ChartAptList, a.Icao + " · " + a.Name, () =>
                        {
                            if (_selAptBtn != null) _selAptBtn.Background = Brushes.Transparent;
                            _selAptBtn = btn; btn!.Background = Res("PanelBrush2");
                            FillChartList(a, "cn");
                        });
                    }
                if (_chartSharedIndex != null)
                    foreach (var a in _chartSharedIndex.Airports.OrderBy(x => x.Icao))
                    {
                        // A shared airport whose ICAO the cn index already has is skipped here.
                        // FillChartList still appends its shared charts when the cn entry is
                        // opened.
                        if (_chartCnIndex != null && _chartCnIndex.Airports.Any(x => x.Icao == a.Icao)) continue;
                        Button? btn = null;
                        btn = AddListButton(ChartAptList, a.Icao + " · " + Loc.L("用户共享", "Shared"), () =>
                        {
                            if (_selAptBtn != null) _selAptBtn.Background = Brushes.Transparent;
                            _selAptBtn = btn; btn!.Background = Res("PanelBrush2");
                            FillChartList(a, "user");
                        });
                    }
                return;
            }
            // Searching needs the FAA or cn index. With only the shared index loaded, the list
            // stays empty.
            if (_chartIndex == null && _chartCnIndex == null) return;
            var res = _chartIndex != null ? ChartLibrary.Search(_chartIndex, q) : new List<ChartAirport>();
            if (_chartCnIndex != null) res.AddRange(ChartLibrary.Search(_chartCnIndex, q));
            // Only shared hits are deduplicated by ICAO. FAA and cn hits for the same code both
            // stay in the list.
            if (_chartSharedIndex != null)
                foreach (var sa in ChartLibrary.Search(_chartSharedIndex, q))
                    if (!res.Any(r => r.Icao == sa.Icao)) res.Add(sa);
            if (q.Length > 0 && res.Count == 0)
                AddListHint(ChartAptList, "没有找到（图库含美国与国内机场）。");
            foreach (var a in res)
            {
                Button? btn = null;
                btn = AddListButton(ChartAptList, $"{a.Icao} · {a.Name} · {a.City}", () =>
                {
                    if (_selAptBtn != null) _selAptBtn.Background = Brushes.Transparent;
                    _selAptBtn = btn; btn!.Background = Res("PanelBrush2");
                    // The source is found by reference membership, checking cn first, then shared,
                    // else faa. A "faa" airport can only have come from the FAA search, so
                    // _chartIndex is non-null when FillChartList uses its Cycle.
                    FillChartList(a, _chartCnIndex != null && _chartCnIndex.Airports.Contains(a) ? "cn"
                                   : _chartSharedIndex != null && _chartSharedIndex.Airports.Contains(a) ? "user" : "faa");
                });
            }
        }
    }

    /// <summary>
    /// Adds chart groups in the fixed order DP, STAR, IAP, APD, OTH and skips groups the airport
    /// lacks. The source chooses the URL builder: the cn URL uses the ICAO, the shared URL uses the
    /// file, and the FAA URL uses the index cycle.
    /// </summary>
    private void FillChartList(ChartAirport a, string src)
    {
        ChartFileList.Children.Clear();
        _selChartBtn = null;
        TxtChartTitle.Text = a.Icao + " " + a.Name;
        foreach (var (grp, label) in new[] { ("DP", Loc.L("离场", "Departures")), ("STAR", Loc.L("进场", "Arrivals")), ("IAP", Loc.L("进近", "Approaches")), ("APD", Loc.L("机场图", "Airport Diagrams")), ("OTH", Loc.L("其他", "Other")) })
        {
            if (a.Charts.TryGetValue(grp, out var list))
                AddChartRows(ChartFileList, label, list, src == "cn" ? c => ChartLibrary.CnPdfUrl(a.Icao, c.Pdf)
                    : src == "user" ? c => ChartLibrary.SharedFileUrl(c.Pdf) : c => ChartLibrary.PdfUrl(_chartIndex!.Cycle, c.Pdf));
        }
        // Community shared charts: add USER rows for the same ICAO
        if (src != "user" && _chartSharedIndex != null)
        {
            var s = _chartSharedIndex.Airports.FirstOrDefault(x => x.Icao == a.Icao);
            if (s != null)
            {
                // Each shared group that has charts gets its own header row, all labelled "Shared
                // by users", in the same group order as above.
                foreach (var (grp, label) in new[] { ("DP", ""), ("STAR", ""), ("IAP", ""), ("APD", ""), ("OTH", "") })
                {
                    if (s.Charts.TryGetValue(grp, out var list))
                        AddChartRows(ChartFileList, Loc.L("用户共享", "Shared by users"), list, cc => ChartLibrary.SharedFileUrl(cc.Pdf));
                }
            }
        }
    }

    /// <summary>一组航图：组标题 + 每张图一个列表按钮；点按即选中并在内嵌查看器里打开。</summary>
    private void AddChartRows(Panel panel, string header, List<ChartRef> charts, Func<ChartRef, string> urlOf)
    {
        // The header row is a plain TextBlock, so it cannot be clicked or selected.
        panel.Children.Add(new TextBlock { Text = header, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Res("MutedBrush"), Margin = new Thickness(8, 8, 8, 2) });
        foreach (var c in charts)
        {
            Button? btn = null;
            btn = AddListButton(panel, c.Name, async () =>
            {
                if (_selChartBtn != null) _selChartBtn.Background = Brushes.Transparent;
                _selChartBtn = btn; btn!.Background = Res("PanelBrush2");
                // 记下 PDF 名：图库返回 404 时按它改走 FAA 原站
                _chartCurrentPdf = c.Pdf;
                // _chartCurrentUrl can later be overwritten by the 404 fallback in
                // GetChartWebAsync.
                _chartCurrentUrl = urlOf(c);
                // The viewer is created on the first chart click. Any startup or navigation
                // exception goes to TxtChartStatus instead of escaping the async click lambda.
                try { (await GetChartWebAsync()).CoreWebView2.Navigate(_chartCurrentUrl); }
                catch (Exception ex) { SetLive(TxtChartStatus, "航图查看器启动失败（" + ex.Message + "）。", "Chart viewer failed to start (" + ex.Message + ")."); }
            });
        }
    }

    /// <summary>
    /// Expects upper-cased text so the Latin keywords match. The first test that hits wins, in the
    /// order STAR, DP, IAP, APD. For example, "RNAV STAR 1A" gives STAR even though it also
    /// contains RNAV, and "ILS RWY36" gives IAP.
    /// </summary>
    private static string GuessChartGroup(string upper)
    {
        if (upper.Contains("STAR") || upper.Contains("进场") || upper.Contains("到达")) return "STAR";
        if (upper.Contains("SID") || upper.Contains("离场") || upper.Contains("出发")) return "DP";
        if (upper.Contains("ILS") || upper.Contains("RNP") || upper.Contains("RNAV") || upper.Contains("IAC")
            || upper.Contains("VOR") || upper.Contains("NDB") || upper.Contains("进近")) return "IAP";
        if (upper.Contains("ADC") || upper.Contains("APDC") || upper.Contains("机场图")
            || upper.Contains("停机") || upper.Contains("滑行")) return "APD";
        return "OTH";
    }

    /// <summary>
    /// Any code outside the four known groups, including "OTH", is labelled Other.
    /// </summary>
    private static string ChartGroupLabel(string g) => g switch
    {
        "DP" => Loc.L("离场", "Departures"),
        "STAR" => Loc.L("进场", "Arrivals"),
        "IAP" => Loc.L("进近", "Approaches"),
        "APD" => Loc.L("机场图", "Airport Diagrams"),
        _ => Loc.L("其他", "Other"),
    };

    /// <summary>
    /// The regex takes the first run of exactly four letters that has no letter on either side;
    /// digits, spaces and punctuation may touch it. For example, "ZBAA_ILS36L" gives ICAO ZBAA at
    /// index 0, chart name "ILS36L" after trimming, and group IAP.
    /// </summary>
    private void RecognizeUploadFile(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        var upper = name.ToUpperInvariant();
        var m = System.Text.RegularExpressions.Regex.Match(upper, @"(?<![A-Z])[A-Z]{4}(?![A-Z])");
        var chartName = name;
        if (m.Success)
        {
            // If nothing matches, the ICAO box keeps its earlier value, such as the code
            // OpenUploadPanel copied from the query. The lookup below then uses that value.
            TxtUpIcao.Text = m.Value;
            if (m.Index == 0)
            {
                // A name is cut only when the code starts it. If trimming leaves nothing, the
                // whole file name stays as the chart name.
                var rest = name[4..].Trim(' ', '-', '_', '·', '.', '(', ')', '（', '）');
                if (rest.Length > 0) chartName = rest;
            }
        }
        TxtUpName.Text = chartName;
        _upGroup = GuessChartGroup(upper);
        var icao = TxtUpIcao.Text.Trim();
        // Takes the airport name from the first index, in cn, FAA, shared order, that has this
        // exact ICAO.
        var apt = new[] { _chartCnIndex, _chartIndex, _chartSharedIndex }
            .Select(idx => idx?.Airports.FirstOrDefault(a => a.Icao == icao)).FirstOrDefault(a => a != null);
        var aptName = apt != null ? " " + apt.Name : "";
        TxtUpRecognized.Text = icao.Length > 0
            ? Loc.L($"已按文件名识别：{icao}{aptName} · {ChartGroupLabel(_upGroup)}（识别不对可改机场代码和图名）",
                $"Recognized from the file name: {icao}{aptName} · {ChartGroupLabel(_upGroup)} (edit the code or name if wrong)")
            : Loc.L("没能从文件名识别机场代码，请在下面填写。", "Could not recognize the airport code from the file name; enter it below.");
    }

    /// <summary>
    /// Returns early when the panel is already hidden. Otherwise it restores the search row, status
    /// and list areas, and UpdateChartSourceButtons re-marks the active source.
    /// </summary>
    private void CloseUploadPanel()
    {
        if (PanelUpload.Visibility != Visibility.Visible) return;
        TxtChartStatus.Visibility = Visibility.Visible;
        RowChartSearch.Visibility = Visibility.Visible;
        PanelUpload.Visibility = Visibility.Collapsed;
        MarkSeg(BtnChartUploadToggle, false);
        UpdateChartSourceButtons();
        TxtAptLabel.Visibility = BorderApt.Visibility = TxtFileLabel.Visibility = BorderFiles.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Returns early when the panel is already open. It hides the browse UI and unmarks both source
    /// buttons. A query of 3–4 letters or digits is copied into the ICAO box.
    /// </summary>
    private void OpenUploadPanel()
    {
        if (PanelUpload.Visibility == Visibility.Visible) return;
        TxtChartStatus.Visibility = Visibility.Collapsed;
        RowChartSearch.Visibility = Visibility.Collapsed;
        PanelUpload.Visibility = Visibility.Visible;
        MarkSeg(BtnChartUploadToggle, true);
        MarkSeg(BtnSrcLib, false); MarkSeg(BtnSrcOnline, false);
        TxtAptLabel.Visibility = BorderApt.Visibility = TxtFileLabel.Visibility = BorderFiles.Visibility = Visibility.Collapsed;
        var q = TxtChartQuery.Text.Trim().ToUpperInvariant();
        if (System.Text.RegularExpressions.Regex.IsMatch(q, @"^[A-Z0-9]{3,4}$")) TxtUpIcao.Text = q;
        TxtUpStatus.Text = "";
    }

    /// <summary>
    /// Cancelling keeps the earlier file. A new pick overwrites the ICAO and name fields through
    /// RecognizeUploadFile.
    /// </summary>
    private void PickUploadFile()
    {
        var dlg = new OpenFileDialog
        {
            Filter = Loc.L("PDF 文件 (*.pdf)|*.pdf", "PDF files (*.pdf)|*.pdf"),
            Title = Loc.L("选择要上传的航图 PDF", "Choose a chart PDF to upload"),
        };
        if (dlg.ShowDialog() != true) return;
        _upFilePath = dlg.FileName;
        TxtUpFile.Text = Path.GetFileName(_upFilePath);
        RecognizeUploadFile(_upFilePath);
    }

    /// <summary>
    /// Checks run in this order: code format, non-empty name, file exists, file is readable, size,
    /// then signature. Each failure writes TxtUpStatus and stops before any upload.
    /// </summary>
    private async Task SubmitUploadAsync()
    {
        var icao = TxtUpIcao.Text.Trim().ToUpperInvariant();
        var name = TxtUpName.Text.Trim();
        if (!System.Text.RegularExpressions.Regex.IsMatch(icao, @"^[A-Z0-9]{3,4}$"))
        { TxtUpStatus.Text = Loc.L("请填写机场代码（3–4 位字母或数字）。", "Enter the airport code (3–4 letters/digits)."); return; }
        if (name.Length == 0) { TxtUpStatus.Text = Loc.L("请填写图名。", "Enter a chart name."); return; }
        if (_upFilePath.Length == 0 || !File.Exists(_upFilePath))
        { TxtUpStatus.Text = Loc.L("请先选择 PDF 文件。", "Choose a PDF file first."); return; }
        byte[] data;
        try { data = await File.ReadAllBytesAsync(_upFilePath); }
        catch (Exception ex) { TxtUpStatus.Text = Loc.L("读取文件失败：", "Failed to read file: ") + ex.Message; return; }
        // The limit is 8 × 1024 × 1024 = 8,388,608 bytes. A file of that exact size passes.
        if (data.Length > 8 * 1024 * 1024)
        { TxtUpStatus.Text = Loc.L("文件超过 8 MB 上限。", "File exceeds the 8 MB limit."); return; }
        // The first four bytes must equal a fixed signature, so files shorter than four bytes are
        // also rejected as not a PDF.
        if (data.Length < 4 || data[0] != 0x25 || data[1] != 0x50 || data[2] != 0x44 || data[3] != 0x46)
        { TxtUpStatus.Text = Loc.L("所选文件不是 PDF。", "The chosen file is not a PDF."); return; }

        // The group comes only from the file-name guess in RecognizeUploadFile.
        var grp = _upGroup;
        // The submit button stays disabled while the upload is awaited, so the same file cannot be
        // sent twice at once.
        BtnUpSubmit.IsEnabled = false;
        TxtUpStatus.Text = Loc.L("正在上传…", "Uploading…");
        var (ok, msg) = await ChartLibrary.UploadChartAsync(icao, name, grp, "", data);
        BtnUpSubmit.IsEnabled = true;
        if (ok)
        {
            TxtUpStatus.Text = Loc.L("已提交，等待审核；通过后会出现在图库的「用户共享」里。", "Submitted. After review it will appear in the library under Shared by users.");
            AddFeed(Loc.L("航图已上传待审：" + icao + " · " + name, "Chart uploaded for review: " + icao + " · " + name), true);
            // After success the file is cleared, so another submit needs a new pick. The ICAO and
            // name fields are kept.
            _upFilePath = "";
            TxtUpFile.Text = "";
        }
        else
        {
            TxtUpStatus.Text = Loc.L("上传失败：", "Upload failed: ") + msg;
        }
    }

    // ------------------------------------------------------------------ 航图（WebView2 内嵌打开）

    private async Task<Microsoft.Web.WebView2.Wpf.WebView2> GetChartWebAsync()
    {
        // Creates the WebView2 once, puts it in ChartWebHost, and initializes it with the
        // environment from GetEnvAsync. The response handler is attached only on this first call.
        if (_chartWeb == null)
        {
            _chartWeb = new Microsoft.Web.WebView2.Wpf.WebView2();
            ChartWebHost.Content = _chartWeb;
            await _chartWeb.EnsureCoreWebView2Async(await GetEnvAsync());
            _chartWeb.CoreWebView2.WebResourceResponseReceived += (_, e) =>
            {
                try
                {
                    // Falls back when a request whose URI contains "/charts/pdf/" returns 404, the
                    // FAA index is loaded and a PDF name was remembered. It then navigates to the
                    // FAA address for the same file and cycle. Exceptions in the handler are
                    // swallowed.
                    if (e.Response.StatusCode == 404 && e.Request.Uri.Contains("/charts/pdf/")
                        && _chartIndex != null && _chartCurrentPdf.Length > 0)
                    {
                        _chartCurrentUrl = ChartLibrary.FaaUrl(_chartIndex.Cycle, _chartCurrentPdf);
                        _chartWeb.CoreWebView2.Navigate(_chartCurrentUrl);
                    }
                }
                catch { }
            };
        }
        return _chartWeb;
    }

    private void BuildCheckColorSwatches()
    {
        // Each swatch keeps its hex string in Tag. ApplyCheckColor compares that string with the
        // stored setting to decide which swatch gets a visible border.
        foreach (var (hex, zh, en) in CheckColors)
        {
            var sw = new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)),
                BorderThickness = new Thickness(2), BorderBrush = Brushes.Transparent,
                Margin = new Thickness(0, 0, 10, 0), Cursor = Cursors.Hand,
                ToolTip = Loc.En ? en : zh, Tag = hex,
            };
            sw.MouseLeftButtonDown += (_, _) => { AppSettings.SetCheckColor(hex); ApplyCheckColor(); };
            _swatches.Add(sw);
            CheckColorRow.Children.Add(sw);
        }
    }

    private void ApplyCheckColor()
    {
        Color c;
        // If the stored value cannot be parsed, a fixed fallback colour is used instead.
        try { c = (Color)ColorConverter.ConvertFromString(AppSettings.GetCheckColor())!; }
        catch { c = Color.FromRgb(127, 201, 138); }
        // In the light theme each channel is scaled by 0.64 and truncated. For example, a value of
        // 201 becomes 128 (from 128.64).
        if (_light) c = Color.FromRgb((byte)(c.R * 0.64), (byte)(c.G * 0.64), (byte)(c.B * 0.64)); // 亮主题再压暗
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        // A frozen brush replaces the app-wide CheckBrush resource, so anything bound dynamically
        // to it updates.
        Application.Current.Resources["CheckBrush"] = brush;
        var cur = AppSettings.GetCheckColor();
        foreach (var sw in _swatches)
            sw.BorderBrush = (string)sw.Tag == cur ? Res("TextBrush") : Brushes.Transparent;
        // With no group selected, an empty done-device list is passed. The rows are then rebuilt
        // so they pick up the new brush.
        _panel.SetDoneDevices(_selectedGroup is null ? Array.Empty<(string, string, string)>() : _tracker.DoneSnapshot(_selectedGroup));
        RefreshCheckRows();
    }

    private string FbDefaultText()
    {
        // Falls back to the first built-in entry when the resource is missing or not a string.
        var line1 = Application.Current?.TryFindResource("S_FbDefault") as string ?? FbDefaultList[0];
        var line2 = Application.Current?.TryFindResource("S_FbDefault2") as string ?? FbDefault2List[0];
        return line1 + "\n" + line2;
    }

    /// <summary>
    /// Returns true for any single default line from either list, or for a pair joined with a
    /// newline at the same index. A first line from one index followed by a second line from
    /// another index does not count as default.
    /// </summary>
    private static bool FbIsDefault(string msg)
    {
        if (FbDefaultList.Contains(msg) || FbDefault2List.Contains(msg)) return true;
        for (int i = 0; i < FbDefaultList.Length; i++)
            if (msg == FbDefaultList[i] + "\n" + FbDefault2List[i]) return true;
        return false;
    }

    /// <summary>去掉没改动的默认文案行，只留用户自己写的留言（为空表示没留言）。</summary>
    private static string FbStripUntouched(string msg)
    {
        // Lines are trimmed, and blank ones are removed along with lines matching a second-line
        // default. First-line defaults are kept. For example, "  hi \n\n" followed by a
        // second-line default gives "hi".
        var keep = msg.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !FbDefault2List.Contains(l));
        return string.Join("\n", keep);
    }

    private void ResetFbDefault()
    {
        var line1 = Application.Current?.TryFindResource("S_FbDefault") as string ?? FbDefaultList[0];
        TxtFbMessage.Text = FbDefaultText();
        // The caret goes to the end of the first line, so the user's typing follows the prompt.
        TxtFbMessage.CaretIndex = line1.Length;
    }

    private static void OpenWebsite()
    {
        // Opens the site through the shell's default handler. Any failure to start it is ignored.
        try { Process.Start(new ProcessStartInfo("https://telravel.example") { UseShellExecute = true }); }
        catch { }
    }
}
