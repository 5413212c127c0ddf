/*
 * Keeps track of pop-out windows that follow a zoom target, provides the web-view navigation
 * buttons, and holds static tables: web page definitions, cities with coordinates, check colours
 * and feedback templates. RepairZoomedPopouts reads the shared dictionaries _zoomTargets and
 * _clipBase and the set _diagLogged. DisarmAutoAlign empties those and two other collections, so
 * repair does nothing until targets are registered again. Once per handle, a diagnostic line is
 * sent through OnLog.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using TorveRia.Services;
using Forms = System.Windows.Forms;

namespace TorveRia;

public partial class MainWindow
{
    /// <summary>
    /// Re-applies zoom placement to each tracked window on every call, so it can be run repeatedly.
    /// The move and clip are attempted only when the window position can be read.
    /// </summary>
    private void RepairZoomedPopouts()
    {
        if (_zoomTargets.Count == 0) return;
        // Loops over a ToList copy, so changes to _zoomTargets while the loop runs cannot break
        // enumeration.
        foreach (var (hwnd, target) in _zoomTargets.ToList())
        {
            // The coordinates are not used; a failed read only skips this handle for this pass,
            // and it stays tracked for the next call.
            if (!PopoutHelper.TryGetWindowPos(hwnd, out int wx, out int wy)) continue;
            var want = PopoutHelper.ZoomClientRect(target);
            // Moves the window only when its client area differs from the wanted rectangle by more
            // than the tolerance of 6. The clip step below reads the position again, so the base
            // it stores is the position after any move.
            if (!PopoutHelper.ClientMatches(hwnd, want, 6))
                PopoutHelper.MoveClientToZoomed(hwnd, target);
            // 设备显示裁剪：锁住当前窗口位置。
            if (PopoutHelper.TryGetWindowPos(hwnd, out int wx2, out int wy2) &&
                PopoutHelper.ApplyDisplayClip(hwnd, target))
                _clipBase[hwnd] = (wx2, wy2);
            // HashSet.Add returns true only on first insertion, so each handle is logged once
            // until DisarmAutoAlign clears the set.
            if (_diagLogged.Add(hwnd))
                OnLog($"弹屏诊断[{PopoutHelper.GetTitle(hwnd)}]: {PopoutHelper.DescribeWindow(hwnd)} 目标屏=({target.X},{target.Y}) {target.Width}x{target.Height}");
        }
    }

    /// <summary>
    /// Stops the watcher, if it was ever created, and empties every collection RepairZoomedPopouts
    /// depends on, so a later repair returns at its first check.
    /// </summary>
    private void DisarmAutoAlign()
    {
        _popoutWatch?.Stop();
        _alignedPopouts.Clear();
        _recalledPopouts.Clear();
        _zoomTargets.Clear();
        _clipBase.Clear();
        _diagLogged.Clear();
    }


    /// <summary>
    /// Each navigation handler checks the view and its CoreWebView2, which is null until
    /// initialised, and ignores any exception, so the click simply does nothing.
    /// </summary>
    private void WebBack_Click(object? sender, RoutedEventArgs e) { try { var wv = CurrentWeb(); if (wv?.CoreWebView2?.CanGoBack == true) wv.CoreWebView2.GoBack(); } catch {} }
    private void WebForward_Click(object? sender, RoutedEventArgs e) { try { var wv = CurrentWeb(); if (wv?.CoreWebView2?.CanGoForward == true) wv.CoreWebView2.GoForward(); } catch {} }
    /// <summary>
    /// Home reloads the current definition's Url and does nothing when no page is selected.
    /// </summary>
    private void WebHome_Click(object? sender, RoutedEventArgs e) { try { if (_currentWebDef != null) CurrentWeb()?.CoreWebView2?.Navigate(_currentWebDef.Url); } catch {} }


    /// <summary>
    /// On gives the PanelBrush2 resource background and SemiBold text; off gives a transparent
    /// background and Normal weight, so calling it again with the other value fully restores the
    /// button.
    /// </summary>
    internal static void SetButtonOn(Button button, bool on)
    {
        button.Background = on ? Res("PanelBrush2") : System.Windows.Media.Brushes.Transparent;
        button.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
    }

    /// <summary>
    /// Key, Label, Title and Url are required; Script may be null.
    /// </summary>
    private sealed record WebDef(string Key, string Label, string Title, string Url, string? Script);
    /// <summary>
    /// SkyVector gets ChartCleanupScript. A page with a null Script gets ScrollbarScript.
    /// </summary>
    private static readonly WebDef[] WebDefs = {
        new("skyvector", "航图 · SkyVector", "航图 · SkyVector", "https://skyvector.com/",
            ChartCleanupScript),
        new("chinaflier", "国内航图", "国内航图 · 飞行者联盟 EAIP", "https://aip.chinaflier.com/#/", null),
        new("livemap", "连飞", "连飞 · VATSIM / IVAO / SinoFSX", "https://dl.livemap.example/telravel-livemap-multi-v6.html", null),
    };

    /// <summary>
    /// UTF8Encoding(true) writes a byte-order mark at the start of the entry. Disposing the writer
    /// closes the entry stream, which the archive needs before another entry can be opened.
    /// </summary>
    private static void WriteZipEntry(string name, string content, ZipArchive zip)
    {
        using var w = new StreamWriter(zip.CreateEntry(name).Open(), new System.Text.UTF8Encoding(true));
        w.Write(content);
    }

    /// <summary>
    /// Each city has a Chinese name, an English name, a lowercase code and latitude and longitude
    /// in decimal degrees. South and west are negative, for example Sydney at -33.87, 151.21 and
    /// London at 51.51, -0.13.
    /// </summary>
    private static readonly (string zh, string en, string code, double lat, double lon)[] StandbyCities = {
        ("北京","Beijing","beijing",39.90,116.40), ("天津","Tianjin","tianjin",39.12,117.20),
        ("上海","Shanghai","shanghai",31.23,121.47), ("重庆","Chongqing","chongqing",29.56,106.55),
        ("石家庄","Shijiazhuang","shijiazhuang",38.04,114.51), ("太原","Taiyuan","taiyuan",37.87,112.55),
        ("呼和浩特","Hohhot","huhehaote",40.84,111.75), ("沈阳","Shenyang","shenyang",41.80,123.43),
        ("大连","Dalian","dalian",38.91,121.61), ("长春","Changchun","changchun",43.89,125.32),
        ("哈尔滨","Harbin","haerbin",45.80,126.53), ("南京","Nanjing","nanjing",32.06,118.80),
        ("无锡","Wuxi","wuxi",31.57,120.30), ("江阴","Jiangyin","jiangyin",31.91,120.26),
        ("苏州","Suzhou","suzhou",31.30,120.58), ("常州","Changzhou","changzhou",31.78,119.97),
        ("杭州","Hangzhou","hangzhou",30.27,120.15), ("宁波","Ningbo","ningbo",29.87,121.55),
        ("合肥","Hefei","hefei",31.82,117.23), ("福州","Fuzhou","fuzhou",26.07,119.30),
        ("厦门","Xiamen","xiamen",24.48,118.09), ("南昌","Nanchang","nanchang",28.68,115.86),
        ("济南","Jinan","jinan",36.65,117.12), ("青岛","Qingdao","qingdao",36.07,120.38),
        ("郑州","Zhengzhou","zhengzhou",34.75,113.63), ("武汉","Wuhan","wuhan",30.59,114.30),
        ("长沙","Changsha","changsha",28.23,112.94), ("广州","Guangzhou","guangzhou",23.13,113.26),
        ("深圳","Shenzhen","shenzhen",22.54,114.06), ("珠海","Zhuhai","zhuhai",22.27,113.58),
        ("佛山","Foshan","foshan",23.02,113.12), ("东莞","Dongguan","dongguan",23.02,113.75),
        ("成都","Chengdu","chengdu",30.57,104.07), ("贵阳","Guiyang","guiyang",26.65,106.63),
        ("昆明","Kunming","kunming",25.04,102.68), ("拉萨","Lhasa","lasa",29.65,91.10),
        ("西安","Xi'an","xian",34.34,108.94), ("兰州","Lanzhou","lanzhou",36.06,103.83),
        ("西宁","Xining","xining",36.62,101.78), ("银川","Yinchuan","yinchuan",38.49,106.23),
        ("乌鲁木齐","Urumqi","wulumuqi",43.83,87.62), ("海口","Haikou","haikou",20.04,110.34),
        ("三亚","Sanya","sanya",18.25,109.51), ("南宁","Nanning","nanning",22.82,108.37),
        ("香港","Hong Kong","xianggang",22.32,114.17), ("澳门","Macau","aomen",22.20,113.54),
        ("台北","Taipei","taibei",25.03,121.56), ("东京","Tokyo","dongjing",35.68,139.69),
        ("大阪","Osaka","daban",34.69,135.50), ("首尔","Seoul","shouer",37.57,126.98),
        ("新加坡","Singapore","xinjiapo",1.35,103.82), ("曼谷","Bangkok","mangu",13.76,100.50),
        ("吉隆坡","Kuala Lumpur","jilongpo",3.14,101.69), ("雅加达","Jakarta","yajiada",-6.21,106.85),
        ("河内","Hanoi","henai",21.03,105.85), ("胡志明市","Ho Chi Minh","huzhimingshi",10.82,106.63),
        ("马尼拉","Manila","manila",14.60,120.98), ("迪拜","Dubai","dibai",25.20,55.27),
        ("多哈","Doha","duoha",25.29,51.53), ("伊斯坦布尔","Istanbul","yisitanbuer",41.01,28.98),
        ("莫斯科","Moscow","mosike",55.76,37.62), ("伦敦","London","lundun",51.51,-0.13),
        ("巴黎","Paris","bali",48.86,2.35), ("法兰克福","Frankfurt","falankefu",50.11,8.68),
        ("阿姆斯特丹","Amsterdam","amusitedan",52.37,4.90), ("马德里","Madrid","madeli",40.42,-3.70),
        ("罗马","Rome","luoma",41.90,12.50), ("开罗","Cairo","kailuo",30.04,31.24),
        ("纽约","New York","niuyue",40.71,-74.01), ("华盛顿","Washington","huashengdun",38.90,-77.04),
        ("芝加哥","Chicago","zhijiage",41.88,-87.63), ("旧金山","San Francisco","jiujinshan",37.77,-122.42),
        ("洛杉矶","Los Angeles","luoshanji",34.05,-118.24), ("西雅图","Seattle","xiyatu",47.61,-122.33),
        ("温哥华","Vancouver","wengehua",49.28,-123.12), ("多伦多","Toronto","duolunduo",43.65,-79.38),
        ("悉尼","Sydney","xini",-33.87,151.21), ("墨尔本","Melbourne","moerben",-37.81,144.96),
        ("奥克兰","Auckland","aokelan",-36.85,174.76), ("圣保罗","Sao Paulo","shengbaoluo",-23.55,-46.63),
    };

    /// <summary>
    /// One shared client is reused for every request. A request longer than 10 seconds is cancelled
    /// with a TaskCanceledException.
    /// </summary>
    private static readonly HttpClient GeoHttp = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// A single opaque near-black brush, RGB 16, 16, 19, shared by every caller.
    /// </summary>
    private static readonly Brush SegOnBrush = new SolidColorBrush(Color.FromRgb(16, 16, 19));

    /// <summary>
    /// Each colour is a #RRGGBB string with Chinese and English labels; the first entry is the one
    /// labelled as default.
    /// </summary>
    private static readonly (string hex, string zh, string en)[] CheckColors = {
        ("#7FC98A", "绿（默认）", "Green (default)"), ("#FAC400", "警示黄", "Amber"),
        ("#7FB8D8", "天蓝", "Sky blue"), ("#E86A33", "深橙", "Deep orange"),
        ("#B79CED", "紫", "Purple"), ("#E5484D", "红", "Red"),
        ("#EF7FB0", "粉红", "Pink"), ("#2FBFA5", "青绿", "Teal"),
        ("#5B8DEF", "宝蓝", "Royal blue"), ("#EDEEF0", "银白", "Silver white"),
    };

    /// <summary>
    /// Feature-request template texts, in the order Chinese, English, Japanese, Russian.
    /// </summary>
    private static readonly string[] FbDefaultList = {
        "我希望XPCG Link支持以下功能：",
        "I would like TorveRia to support the following feature:",
        "TELRAVEL Linkに次の機能への対応を希望します：",
        "Я хотел бы, чтобы TorveRia поддерживал следующую функцию:",
    };

    /// <summary>
    /// Incompatibility-report templates with XX placeholders for platform, aircraft and key, in the
    /// same language order as FbDefaultList.
    /// </summary>
    private static readonly string[] FbDefault2List = {
        "我发现XX平台XX机型XX键位不兼容。",
        "I found on XX platform, XX aircraft, the XX key is not working.",
        "XXプラットフォームのXX機種でXXキーが使えないことを発見しました。",
        "Я обнаружил: платформа XX, самолёт XX, клавиша XX не работает.",
    };
}
