/*
 * Declares the state shared across the main window's partial class: the mapping engine and panel
 * objects, tray and close-to-tray flags, feed-collapse bookkeeping, aircraft-match results, chart
 * indexes and embedded web views. It also holds two JavaScript snippets that restyle a loaded
 * page, two static resource helpers, and a dwmapi.dll import for window attributes. Methods in the
 * other parts of the class read and write these fields.
 */
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Net.NetworkInformation;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading.Tasks;
using TorveRia.Services;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using WinForms = System.Windows.Forms;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ColorDialog = System.Windows.Forms.ColorDialog;
using ColorConvert = System.Windows.Media.ColorConverter;
using DialogResult = System.Windows.Forms.DialogResult;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Cursors = System.Windows.Input.Cursors;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace TorveRia;

public partial class MainWindow : Window
{
    private const string AppVersion = "M3.223";

    private readonly MappingEngine _engine;
    private readonly PanelLayout _layout;
    private readonly PanelView _panel;
    private readonly Button _btnSwap;        // 操作中心"放弃/替换操作权"
    private string _selectedGroup;
    private int _defaultBrightness;
    private bool _light;
    private bool _simOk;

    // 点 X → 退到托盘而不是退出
    private HwndSource _hwndSource;
    private TrayIcon _tray;
    private bool _exitRequested;

    // 启动时填充面板里下拉框的标记：为 true 时它们触发的 SelectionChanged 只读取、不自动生效/弹保存提示
    private bool _fillingCombos;

    // —— 反馈流折叠 ——
    // 同一事件连续反馈时合并成"×N"，免得把真正要紧的行挤出去
    private TextBlock _lastFeedBlock;
    /// <summary>
    /// Together with _lastFeedBlock, these hold the last feed line's key, repeat count and time,
    /// which is the state the ×N merge works from.
    /// </summary>
    private string _lastFeedKey;
    private int _lastFeedCount;
    private DateTime _lastFeedTime;

    // —— 护板息屏 ——
    private bool _sleeping;

    // 当前机型识别
    private string _aircraftKey;     // 用于变更检测
    private string _autoProfile;     // 机型匹配去推荐的面板方案
    private string _aircraftName;    // 机型匹配出的显示名

    /// <summary>
    /// The script inserts one style element with the id telravel-clean, which hides the listed page
    /// elements by id, pins #chart to all four edges and slims the scrollbars. Because the id is
    /// checked first, repeated calls never add a second copy. The window.__xr counter caps the
    /// synthetic resize events at three in total, so the page can relayout after the hidden
    /// elements collapse. The 500 ms timer calls apply, then increments n, and stops once n reaches
    /// 13, giving about 6.5 seconds of retries. The 1-second timer then re-adds the style whenever
    /// the page removes it.
    /// </summary>
    private const string ChartCleanupScript = """
(function(){
  var css = '#menu,#headerimg1,#headerimg2,#headerimg3,#headerimg4,#teaser,#banner,#footer{display:none !important;}'
    + '#chart{top:0 !important;bottom:0 !important;left:0 !important;right:0 !important;}'
    + '::-webkit-scrollbar{width:6px !important;height:6px !important;}'
    + '::-webkit-scrollbar-thumb{background:rgba(140,140,140,.65) !important;border-radius:3px;}'
    + '::-webkit-scrollbar-track{background:transparent !important;}'
    + '::-webkit-scrollbar-corner{background:transparent !important;}';
  function apply(){
    if(!document.getElementById('telravel-clean')){
      var st=document.createElement('style'); st.id='telravel-clean'; st.textContent=css;
      (document.head||document.documentElement).appendChild(st);
    }
    if((window.__xr=(window.__xr||0)+1)<=3) window.dispatchEvent(new Event('resize'));
  }
  if(document.readyState==='loading') document.addEventListener('DOMContentLoaded',apply); else apply();
  var n=0, t=setInterval(function(){ apply(); if(++n>12) clearInterval(t); }, 500);
  setInterval(function(){ if(!document.getElementById('telravel-clean')) apply(); }, 1000);
})();
""";
    /// <summary>
    /// This is the same scrollbar styling as the cleanup script, but without hiding any page
    /// elements or forcing a resize. It is re-inserted every second if missing, and the
    /// telravel-slim id check keeps it to a single style element.
    /// </summary>
    private const string ScrollbarScript = """
(function(){
  function add(){
    if(!document.getElementById('telravel-slim')){
      var st=document.createElement('style'); st.id='telravel-slim';
      st.textContent='::-webkit-scrollbar{width:6px !important;height:6px !important;}'
        +'::-webkit-scrollbar-thumb{background:rgba(140,140,140,.65) !important;border-radius:3px;}'
        +'::-webkit-scrollbar-track{background:transparent !important;}'
        +'::-webkit-scrollbar-corner{background:transparent !important;}';
      (document.head||document.documentElement).appendChild(st);
    }
  }
  add();
  setInterval(add, 1000);
})();
""";
    private WebDef _currentWebDef;
    private readonly Dictionary<string, string?> _pendingWebUrls = new();   // 每个内嵌页各自的待开页

    /// <summary>
    /// Storing the Task lets every embedded view await the same environment and user data folder.
    /// </summary>
    private Task<CoreWebView2Environment> _envTask;   // 共享的 WebView2 CoreWebView2 环境/用户数据夹

    private ChartIndex _chartIndex;          // 航图索引
    private ChartIndex _chartCnIndex;        // 两地版
    private ChartIndex _chartSharedIndex;    // 多人共享区新增索引
    private bool _chartsInit;
    private WebView2 _chartWeb;              // 航图页嵌入的 WebView2
    private Button _selAptBtn, _selChartBtn; // 雷达/航图列表双列「选中态」按钮

    private bool _updateBusy;

    private int _scrTarget;
    private DispatcherTimer _scrRamp;

    private DispatcherTimer _popoutWatch;
    private DateTime _popoutWatchUntil;

    /// <summary>
    /// Both helpers look the key up in the application-wide resources and cast the result. A
    /// resource of another type makes the cast throw InvalidCastException.
    /// </summary>
    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];
    private static Style StyleRes(string key) => (Style)Application.Current.Resources[key];

    // ——— 深色标题栏（随明暗主题切换）———
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
}
