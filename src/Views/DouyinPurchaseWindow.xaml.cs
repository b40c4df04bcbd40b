/*
 * Runs a work window for filling one store order by buying the goods on 1688 in an embedded
 * WebView2 browser, with the order, receiver and source panel beside it. The constructor fills the
 * panel from the DouyinOrder and starts the product image download and the browser setup. Once the
 * browser core is ready, the window applies mobile or desktop mode, opens the matched source page,
 * checks the stored 1688 login, and starts two capture paths for the purchase order id: a DevTools
 * Network listener on create-order requests and a 2.5-second timer that scans the page for payment
 * success. Every edit (receiver, source, status, captured id) goes through SaveState, which
 * rewrites the whole purchase record map through DouyinOrderService and copies the fields back
 * onto the order object. The region used for the address book and the copied text is kept in
 * _plainRegion, apart from the order's own region text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using KuaishouUploader.Models;
using KuaishouUploader.Services;

namespace KuaishouUploader.Views;

/// <summary>
/// 抖音精选联盟 · 待拍订单工作窗口：内嵌 1688 浏览器（复用 AlibabaBrowser 环境），
/// 右侧展示订单收件信息 + 选货源 + 填采购单号，左侧是 1688 页面。
/// </summary>
public partial class DouyinPurchaseWindow
{
    /// <summary>已打开的拍单窗口数。</summary>
    public static int OpenCount { get; private set; }

    /// <summary>可外部赋值的日志委托（把抖音拍单动作写进主界面日志）。</summary>
    public static Action<string>? AppendLog { get; set; }

    /// <summary>本窗口是否改动过拍单状态。</summary>
    public bool PurchaseStateChanged { get; private set; }

    private static string PurchaseProfileDir =>
        Path.Combine(UserDataService.Current.RootDir, "WebView2Data_Purchase1688");

    /// <summary>
    /// The order passed in by the caller; receiver fields, source and purchase status are written
    /// onto this object as the user works.
    /// </summary>
    private readonly DouyinOrder _order;
    // The auto-matched offer id at open, or "" when a stored override already set _order.OfferId
    // (the automatic match is then unknown here); applying a source overwrites _order.OfferId.
    private readonly string _autoOfferId;
    /// <summary>
    /// Service for loading and saving purchase records, fetching the receiver, the product image
    /// and source candidates.
    /// </summary>
    private readonly DouyinOrderService _service;
    /// <summary>
    /// Starts in mobile mode: the first navigation after browser setup uses the mobile user agent
    /// and the 440-wide page area.
    /// </summary>
    private bool _mobileMode = true;
    /// <summary>
    /// Path of the downloaded product image, set once the download succeeds; OnClosed deletes it.
    /// </summary>
    private string _imageTempFile = "";
    /// <summary>
    /// Browser default user agent, captured before the mobile one is applied so desktop mode can
    /// restore it.
    /// </summary>
    private string _desktopUserAgent = "";

    // 判定「这次跳转是不是已经付款」：支付成功页 URL 特征。Only success pages count: a bare payment
    // result page may report a failure, and the order list or detail shows other, older orders.
    private static readonly Regex PaidUrlRe = new(
        "payment2?\\.m\\.1688\\.com/page/success|page/success\\.html|pay-success|payment-result/success|/order/success",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    // 判定「请求是不是在创建订单」：1688 mtop 下单接口。Queries are left out: they may read any
    // other order, whose id is not this order's purchase.
    private static readonly Regex OrderApiRe = new(
        "mtop\\.1688\\.[^=]*?createorder|mtop\\.trade\\.[^=]*?order\\.create|create_order|order/submit",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches a known id key followed by any run of quotes, '=', ':', '&gt;' or whitespace, then
    /// 10 to 30 digits; e.g. "orderId":"1234567890123" gives group 1 = 1234567890123. Used on
    /// request URLs, post bodies and serialized response models.
    /// </summary>
    private static readonly Regex OrderIdRe = new(
        "(?:orderId|order_id|bizOrderId|tradeId|idStr)[\"'=:>\\s]*([0-9]{10,30})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Only query-string parameters count here: "?orderId=1234567890123" or "&amp;tradeId=..."
    /// match, an id elsewhere in the path does not.
    /// </summary>
    private static readonly Regex OrderIdUrlRe = new(
        "[?&](?:orderId|order_id|bizOrderId|tradeId)=([0-9]{10,30})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Cookie file of the store account, passed to the receiver and image calls and to the child
    /// windows.
    /// </summary>
    private readonly string _cookieFile;
    /// <summary>
    /// Set only when the WebView2 core initialized successfully; every method that touches
    /// CoreWebView2 returns early while it is false.
    /// </summary>
    private bool _webViewReady;
    /// <summary>
    /// Guards LoadReceiverAsync against a second fetch while one is still running.
    /// </summary>
    private bool _receiverLoading;
    /// <summary>
    /// Created on the first login click and reused; ticks every 1.5 s until the login check
    /// succeeds.
    /// </summary>
    private DispatcherTimer? _aliPoll;
    /// <summary>
    /// True while CheckAlibabaLoginAsync is saving cookies, so an overlapping tick returns at once.
    /// </summary>
    private bool _aliSaving;
    // 下单请求按 requestId 暂存，加载完成后再读响应体。
    private readonly Dictionary<string, string> _pendingApiOrders = new();
    // 采购成功页面兜底扫描
    private DispatcherTimer? _scanTimer;
    /// <summary>
    /// Set after the first automatic save; with the text box it lets SavePurchaseResult skip
    /// repeats of the same id.
    /// </summary>
    private bool _purchaseSaved;
    private bool _captureEnabled;
    // 手机版：手机 UA + 440 宽页面区
    private const string MobileUserAgent =
        "Mozilla/5.0 (iPhone; CPU iPhone OS 17_0 like Mac OS X) AppleWebKit/605.1.15 (KHTML, like Gecko) Version/17.0 Mobile/15E148 Safari/604.1";
    /// <summary>
    /// Page area width in device-independent pixels for mobile mode, capped by the parent's actual
    /// width in ApplyPageWidth.
    /// </summary>
    private const double MobilePageWidth = 440;
    // 商品图下载任务（只下一次）
    private Task<string>? _imageDownloadTask;
    /// <summary>
    /// Set once ApplyModeToWebView has applied a mode; BtnMode_Click uses it to tell a real switch
    /// from a repeated click.
    /// </summary>
    private bool _modeApplied;

    public DouyinPurchaseWindow(DouyinOrder order, DouyinOrderService service, string cookieFile)
    {
        InitializeComponent();
        _order = order;
        _service = service;
        // A stored record with a non-empty SourceUrlOverride means _order.OfferId came from that
        // override, so the automatic match is recorded as "".
        _autoOfferId = service.LoadPurchaseRecords().TryGetValue(order.Key, out var record)
                       && !string.IsNullOrWhiteSpace(record.SourceUrlOverride) ? "" : order.OfferId;
        _cookieFile = cookieFile;
        // Decremented in OnClosed, clamped at zero.
        OpenCount++;

        // Runs before the browser setup so TxtSourceUrl already holds the source when the first
        // navigation reads it.
        FillOrderInfo();
        // Fire-and-forget; a failure only hides the image in LoadProductImageAsync.
        _ = LoadProductImageAsync();
        // Async void: returns at its first await, and the rest of the setup happens when the core
        // reports initialization.
        InitializeWebView();
        SizeChanged += (_, _) =>
        {
            if (_mobileMode)
            {
                // Keeps the 440-wide mobile page centred and capped to the new parent width;
                // desktop width stretches on its own.
                ApplyPageWidth();
            }
        };
    }

    // ─────────────────────────── 窗口关闭 ───────────────────────────

    protected override void OnClosed(EventArgs e)
    {
        // Timers stop first so no later tick runs a script or a login check against the disposed
        // WebView; each step is wrapped so one failure does not skip the rest.
        try { _aliPoll?.Stop(); } catch { }
        // 停自动捕获计时器
        try { _scanTimer?.Stop(); } catch { }
        // 临时图片文件清掉
        try
        {
            // Deleting works because the image was loaded with BitmapCacheOption.OnLoad and does
            // not hold the file open.
            if (!string.IsNullOrWhiteSpace(_imageTempFile) && File.Exists(_imageTempFile))
            {
                File.Delete(_imageTempFile);
            }
        }
        catch { }
        try { WebView?.Dispose(); } catch { }
        // Clamped so a close without a matching open never drives the count negative.
        OpenCount = Math.Max(0, OpenCount - 1);
        base.OnClosed(e);
    }

    // ─────────────────────────── 数据填充 ───────────────────────────

    private void FillOrderInfo()
    {
        Title = "抖音拍单 · " + _order.OrderId;
        TxtTitle.Text = "抖音订单 · " + _order.ShopName;
        TxtOrderId.Text = _order.OrderId;
        TxtStatus.Text = _order.StatusText + "   " + _order.CreateTimeText;
        TxtProduct.Text = _order.ProductName;
        // Empty spec shows a placeholder rather than a blank line.
        TxtSpec.Text = string.IsNullOrWhiteSpace(_order.SpecText) ? "（无规格）" : _order.SpecText;
        // Quantity is shown as at least 1: a 0 or negative value displays "×1".
        TxtQty.Text = $"×{Math.Max(1, _order.Quantity)}";
        // Two decimals: a PayAmount of 12.5 shows "实付 ¥12.50".
        TxtAmount.Text = $"实付 ¥{_order.PayAmount:0.00}";
        TxtBuyerWords.Text = string.IsNullOrWhiteSpace(_order.BuyerWords) ? "" : "买家留言：" + _order.BuyerWords;
        // The buyer message line is collapsed when there is no message, not left as an empty row.
        TxtBuyerWords.Visibility = string.IsNullOrWhiteSpace(_order.BuyerWords)
            ? Visibility.Collapsed
            : Visibility.Visible;

        // The display text may be the masked list value; the injected and copied region comes from
        // _plainRegion only.
        TxtRegion.Text = string.IsNullOrWhiteSpace(_order.RegionText) ? "（平台未返回省市区）" : _order.RegionText;
        TxtName.Text = _order.ReceiverName;
        TxtMobile.Text = _order.ReceiverMobile;
        TxtExt.Text = _order.ReceiverExt;
        TxtAddress.Text = _order.ReceiverAddress;

        // 省市区只取明文：不继承列表里的掩码值
        _plainRegion = _order.HasPlainReceiver ? _order.RegionText : "";
        UpdateMaskTip();

        TxtSourceUrl.Text = !string.IsNullOrWhiteSpace(_order.SourceUrl)
            ? _order.SourceUrl
            : string.IsNullOrWhiteSpace(_order.OfferId) ? "" : $"https://detail.1688.com/offer/{_order.OfferId}.html";
        // Shows any purchase id saved earlier so reopening the window keeps it.
        TxtPurchaseOrderId.Text = _order.PurchaseOrderId;
        UpdatePurchaseStateLine();

        if (!_order.HasPlainReceiver)
        {
            // Background fetch of the plain receiver; silentIfPresent makes it a no-op if the
            // order gained a plain receiver meanwhile.
            _ = LoadReceiverAsync(silentIfPresent: true);
        }
    }

    private void UpdateMaskTip()
    {
        // Judged from the current name and mobile fields, not from HasPlainReceiver, so a manual
        // save with both filled also counts as plain.
        var hasPlain = !string.IsNullOrWhiteSpace(_order.ReceiverName) && !string.IsNullOrWhiteSpace(_order.ReceiverMobile);
        TxtMaskTip.Text = hasPlain
            ? "已读取明文收件信息（手机号" + (_order.ReceiverExt.Length > 0 ? "，分机 " + _order.ReceiverExt : "") + "），已落盘复用。"
            : "列表里的打码值：" + _order.ReceiverMasked + "。点「读取收件信息」从抖店接口取明文。";
    }

    private void UpdatePurchaseStateLine()
    {
        // Any status other than the three listed, including empty, shows as not purchased.
        TxtPurchaseState.Text = _order.PurchaseStatus switch
        {
            "已拍单" => "状态：已拍单 ✓  采购单号 " + _order.PurchaseOrderId,
            "已发货" => "状态：已发货 ✓  采购单号 " + _order.PurchaseOrderId,
            "已跳过" => "状态：已跳过",
            _ => "状态：未拍单"
        };
    }

    // ─────────────────────────── WebView 初始化 ───────────────────────────

    private async void InitializeWebView()
    {
        try
        {
            // The environment comes from AlibabaBrowser; if it or EnsureCoreWebView2Async throws,
            // a message box appears and _webViewReady stays false.
            var env = await AlibabaBrowser.GetEnvironmentAsync();
            await WebView.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex)
        {
            MessageBox.Show("初始化 1688 浏览器失败：" + ex.Message + "\n\n请确认已安装 WebView2 运行时。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void WebView_CoreWebView2InitializationCompleted(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2InitializationCompletedEventArgs e)
    {
        // On failure only the hint changes; _webViewReady stays false, so navigation, scans and
        // login checks all do nothing.
        if (!e.IsSuccess)
        {
            LblHint.Text = "1688 浏览器初始化失败：" + e.InitializationException?.Message;
            return;
        }
        // Must be set before ApplyModeToWebView and NavigateToSource below, which both return
        // early without it.
        _webViewReady = true;
        // Read here, while the settings still hold the browser default, before the mobile user
        // agent replaces it.
        _desktopUserAgent = WebView.CoreWebView2.Settings.UserAgent;

        // 在应用内打开新窗口时改成当前窗口导航，避免产生孤立浏览器窗口
        WebView.CoreWebView2.NewWindowRequested += (_, args) =>
        {
            args.Handled = true;
            WebView.CoreWebView2.Navigate(args.Uri);
        };

        // 拦截拉起 1688 APP 的深度链接（intent:// / alibaba:// 等非 http 协议），
        // 否则会弹出"无法打开 XX APP"系统对话框。
        WebView.CoreWebView2.NavigationStarting += (_, args) =>
        {
            var uri = args.Uri ?? "";
            // Any scheme not starting with "http" (https passes too) is cancelled, so deep links
            // into apps never leave the browser; only the scheme before the first ':' goes into
            // the hint.
            if (!uri.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                args.Cancel = true;
                LblHint.Text = "已拦下 1688 拉起 APP 的跳转（" + uri.Split(':')[0] + ":）";
                return;
            }
            // 支付成功页带 orderId 时可直接入账（双保险，DOM 抓不到时靠它）
            if (PaidUrlRe.IsMatch(uri))
            {
                var urlOrderId = ExtractOrderIdFromUrl(uri);
                if (urlOrderId.Length > 0)
                {
                    SavePurchaseResult(urlOrderId, 0, "1688 支付成功页跳转", true);
                }
            }
        };

        // The mode is applied before the first navigation so the first page already loads with the
        // chosen user agent.
        ApplyModeToWebView();
        // Only repaints the mode buttons; it has no effect on the page.
        ApplyModeUi();

        // Reads TxtSourceUrl, already filled by the constructor.
        NavigateToSource();
        // autoReturn false: refreshes the login button from live cookies without navigating away
        // from the source page.
        _ = CheckAlibabaLoginAsync(autoReturn: false);
        // Reads the stored login state synchronously, since the live check above has not finished
        // yet.
        if (!AlibabaLoginState.Read().LoggedIn)
        {
            LblHint.Text = "还没登录 1688：点左上角「登录1688」，登录完就能直接在左侧下单。";
        }

        // Not awaited; if it fails only the hint reports it and the page scan below still runs.
        _ = EnablePurchaseCaptureAsync();
        // Fallback capture: every 2.5 s the current page is scanned for a payment success.
        _scanTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2500) };
        _scanTimer.Tick += async (_, _) => await ScanPurchasePageAsync();
        _scanTimer.Start();
    }

    // ─────────────────────────── 采购成功自动捕获 ───────────────────────────

    private static string ExtractOrderId(string? text)
    {
        // Returns "" on no match; callers test Length rather than null.
        var m = OrderIdRe.Match(text ?? "");
        return m.Success ? m.Groups[1].Value : "";
    }

    private static string ExtractOrderIdFromUrl(string? url)
    {
        // Same contract as ExtractOrderId: "" when the URL has no id parameter.
        var m = OrderIdUrlRe.Match(url ?? "");
        return m.Success ? m.Groups[1].Value : "";
    }

    /// <summary>页面文本/URL 出现「支付成功/已付款」等关键词 → 认为已付款。</summary>
    private static bool LooksLikePaid(string? text, string? url)
    {
        // A keyword hit in either the page text or the URL counts as paid. Only payment words
        // count: a submitted order may still be unpaid, and order states (交易成功, 买家已付款, ...)
        // also show on lists of older orders.
        var blob = (text ?? "") + " " + (url ?? "");
        // Any one phrase is enough; e.g. page text containing "支付成功" returns true regardless of
        // the URL.
        if (Regex.IsMatch(blob, "支付成功|付款成功|感谢您的购买|支付完成"))
        {
            return true;
        }
        // URL 含支付成功关键字（也算）
        return PaidUrlRe.IsMatch(url ?? "");
    }

    /// <summary>开 CDP Network + 注册事件，静默捕获 1688 下单 API 响应中的订单号/金额（主手段）。</summary>
    private async Task EnablePurchaseCaptureAsync()
    {
        try
        {
            // Network events are only sent after Network.enable, so the two receivers below see
            // nothing without it.
            await WebView.CoreWebView2.CallDevToolsProtocolMethodAsync("Network.enable", "{}");
            // Every outgoing request reaches Network_RequestWillBeSent, which keeps only
            // create-order ones.
            WebView.CoreWebView2.GetDevToolsProtocolEventReceiver("Network.requestWillBeSent")
                .DevToolsProtocolEventReceived += Network_RequestWillBeSent;
            // Fires when a response has fully loaded; only then can its body be read with
            // Network.getResponseBody.
            WebView.CoreWebView2.GetDevToolsProtocolEventReceiver("Network.loadingFinished")
                .DevToolsProtocolEventReceived += CaptureNetworkResult;
            _captureEnabled = true;
        }
        catch (Exception ex)
        {
            LblHint.Text = "采购单号自动捕获初始化失败（不影响手填）：" + ex.Message;
        }
    }

    private void Network_RequestWillBeSent(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
    {
        // 暂存下单接口的 requestId
        try
        {
            // The event parameters arrive as a JSON string; a null becomes an empty object so the
            // lookups return null instead of throwing.
            var body = Newtonsoft.Json.Linq.JObject.Parse(e.ParameterObjectAsJson ?? "{}");
            var url = (string?)body.SelectToken("request.url") ?? "";
            // Requests whose URL does not match a create-order pattern are ignored and never
            // stored.
            if (!OrderApiRe.IsMatch(url))
            {
                return;
            }
            // An id already in the URL is taken first, then one in the post body; both may be
            // empty here.
            var orderId = ExtractOrderId(url);
            if (orderId.Length == 0)
            {
                orderId = ExtractOrderId((string?)body.SelectToken("request.postData") ?? "");
            }
            // Every create request is kept, with or without an id yet: the new order's id is
            // usually only in the response. Keyed by requestId; a later request with the same id
            // overwrites the stored order id.
            _pendingApiOrders[(string?)body["requestId"] ?? ""] = orderId;
        }
        catch { }
    }

    private async void CaptureNetworkResult(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
    {
        // 按 requestId 关联下单请求，读响应体解析订单号/金额
        try
        {
            var body = Newtonsoft.Json.Linq.JObject.Parse(e.ParameterObjectAsJson ?? "{}");
            // A missing requestId becomes "", which the check below rejects.
            var requestId = (string?)body["requestId"] ?? "";
            // Remove both checks and consumes the entry, so each request is handled at most once
            // and only create-order requests get a body read.
            if (requestId.Length == 0 || !_pendingApiOrders.Remove(requestId, out var orderId))
            {
                return;
            }
            // Reads the response body of the finished create-order request by its requestId.
            var resp = await WebView.CoreWebView2.CallDevToolsProtocolMethodAsync("Network.getResponseBody",
                "{\"requestId\":\"" + requestId + "\"}");
            var respJson = Newtonsoft.Json.Linq.JObject.Parse(resp);
            // The parsed payload wins; if it yields nothing, the id seen in the request is used,
            // and with neither nothing is saved.
            var hit = ExtractFromApiPayload((string?)respJson["body"] ?? "");
            if (hit == null)
            {
                hit = new PurchaseHit { OrderId = orderId, Price = 0, DetectedBy = "1688 下单请求" };
            }
            if (hit.OrderId.Length > 0)
            {
                // paid = false: a created order may still be unpaid, so this path saves the id but
                // never triggers auto close.
                SavePurchaseResult(hit.OrderId, hit.Price, hit.DetectedBy, false);
            }
        }
        catch { }
    }

    /// <summary>
    /// One capture result: the order id, a price (0 when unknown) and a label naming the path that
    /// found it.
    /// </summary>
    private sealed class PurchaseHit
    {
        public string OrderId { get; init; } = "";
        public double Price { get; init; }
        public bool Paid { get; init; }
        public string DetectedBy { get; init; } = "";
    }

    /// <summary>解析 1688 下单接口响应体：data.model 里的订单号 + 实付金额。</summary>
    private static PurchaseHit? ExtractFromApiPayload(string? rawBody)
    {
        // Null body means no hit; an unparsable body falls through to the brace-trimming retry
        // below.
        if (rawBody is null)
        {
            return null;
        }
        Newtonsoft.Json.Linq.JObject? root = null;
        try
        {
            root = Newtonsoft.Json.Linq.JObject.Parse(rawBody);
        }
        catch
        {
            // 响应体外面可能包了别的内容：截取首个 '{' 到最后 '}' 再解析
            var start = rawBody.IndexOf('{');
            var end = rawBody.LastIndexOf('}');
            if (start >= 0 && end > start)
            {
                // Keeps everything from the first '{' to the last '}' inclusive, so a wrapper such
                // as cb({...}) parses as {...}; if that fails too, root stays null and the method
                // returns null.
                try { root = Newtonsoft.Json.Linq.JObject.Parse(rawBody[start..(end + 1)]); }
                catch { }
            }
        }
        // Both parse attempts failed, or the body held no braces.
        if (root is null)
        {
            return null;
        }
        // Fallback chain: data.model, then model, then data, then the whole root; e.g.
        // {"data":{"model":{"orderId":"..."}}} searches only the inner model.
        var model = root.SelectToken("data.model") ?? root["model"] ?? root["data"] ?? root;
        // The model is serialized compactly and searched with OrderIdRe, so an id key at any depth
        // matches and the first one found wins.
        var orderId = ExtractOrderId(model.ToString(Newtonsoft.Json.Formatting.None));
        // No id means no hit, even if a price is present.
        if (orderId.Length == 0)
        {
            return null;
        }
        // 实付：sumPayment / totalAmount / payAmount，数值过大时按分换算
        double price = 0;
        // The first key with a positive value is used; the rest are not read.
        foreach (var key in new[] { "sumPayment", "totalAmount", "payAmount" })
        {
            if (double.TryParse(model?[key]?.ToString(), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var value)
                && value > 0)
            {
                // Values over 100000 are treated as cents: 150000 becomes 1500.00, while 99999
                // stays 99999.
                price = value > 100000 ? value / 100.0 : value;
                break;
            }
        }
        return new PurchaseHit { OrderId = orderId, Price = price, DetectedBy = "1688 下单接口" };
    }

    /// <summary>后台小定时器：静默读取当前 1688 页面 URL+文本，匹配采购成功 → 自动保存 + 标记已拍单（兜底）。</summary>
    private async Task ScanPurchasePageAsync()
    {
        // Timer ticks before setup finished, or after the core is gone, do nothing.
        if (!_webViewReady || WebView.CoreWebView2 is null)
        {
            return;
        }
        // SPA 站内路由切换后重注：每个页面都补跑「收起 APP」
        await HideMobileAppChromeAsync();
        try
        {
            // Page text is cut to 6000 characters to keep the script result small.
            const string extract =
                "JSON.stringify({url: location.href, text: (document.body ? document.body.innerText : '').slice(0, 6000)})";
            var raw = await WebView.CoreWebView2.ExecuteScriptAsync(extract);
            // ExecuteScriptAsync 把返回值再编码成 JSON：先解出字符串，再解析对象
            var probe = Newtonsoft.Json.Linq.JObject.Parse((string?)Newtonsoft.Json.Linq.JToken.Parse(raw) ?? "{}");
            var url = (string?)probe["url"] ?? "";
            var text = (string?)probe["text"] ?? "";
            // No payment phrase in the text and no success-page URL: nothing to save on this tick.
            if (!LooksLikePaid(text, url))
            {
                return;
            }

            // 1) 优先从支付成功页 URL 提取订单号
            var orderId = ExtractOrderIdFromUrl(url);
            if (orderId.Length == 0)
            {
                // e.g. "订单号：1234567890123" gives 1234567890123; the colon may be full- or
                // half-width or missing.
                var m = Regex.Match(text, @"(?:订单号|订单编号|采购单号|交易号)\s*[:：]?\s*([0-9]{10,30})");
                orderId = m.Success ? m.Groups[1].Value : "";
            }
            if (orderId.Length == 0)
            {
                return; // 没抓到订单号就先不动，等下一次扫描
            }

            // 2) 金额：「总实付/实付款/支付金额…」后面的数字
            double price = 0;
            // First labelled amount only, up to two decimals: "实付款 ¥12.50" gives 12.50; no match
            // leaves the price at 0.
            var amountMatch = Regex.Match(text, @"(?:总实付|实付款|实付金额|支付金额|付款金额|需付款|合计)\s*[:：]?\s*[¥￥]?\s*(\d+(?:\.\d{1,2})?)");
            if (amountMatch.Success && double.TryParse(amountMatch.Groups[1].Value, out var amount) && amount > 0)
            {
                price = amount;
            }

            // paid = true because this path only runs after LooksLikePaid.
            SavePurchaseResult(orderId, price, "1688 采购成功页面", true);
        }
        catch
        {
            // 页面切换、DOM 异常等都是常规情况，静默忽略
        }
    }

    /// <summary>把自动捕获到的采购单号/金额落盘，并标记已拍单（人工仍可改）。</summary>
    private async void SavePurchaseResult(string orderId, double price, string detectedBy, bool paid)
    {
        // Both capture paths and repeated scans can report one purchase; the same id as the saved
        // one is ignored, while a different id overwrites it.
        if (_purchaseSaved && TxtPurchaseOrderId.Text.Trim() == orderId)
        {
            return;
        }

        // Box, order and stored record all take the id before the status line repaints.
        TxtPurchaseOrderId.Text = orderId;
        _order.PurchaseOrderId = orderId;
        _order.PurchaseStatus = "已拍单";
        SaveState();
        UpdatePurchaseStateLine();
        // Set after SaveState, so a save that throws leaves it unset and a later capture tries
        // again.
        _purchaseSaved = true;
        var priceText = price > 0 ? $"，采购价 ¥{price:0.00}" : "";
        LblHint.Text = $"已自动捕获采购单号 {orderId}（{detectedBy}{priceText}），已标记为已拍单。";
        AppendLog?.Invoke($"[抖音拍单] {_order.OrderId} 自动捕获采购单号 {orderId}（{detectedBy}）");

        // Only paid captures (success page or page scan) close the window, and only while the
        // auto-close box is checked.
        if (paid && ChkAutoClose.IsChecked == true)
        {
            LblHint.Text += " 窗口将在 3 秒后自动关闭…";
            // The 3 s delay keeps the hint readable; Close then runs OnClosed, which stops the
            // timers and disposes the browser.
            await Task.Delay(3000);
            Close();
        }
    }

    // 把明文收件信息写进 1688 地址簿，下单页即可选中买家地址。
    private void BtnInjectAddress_Click(object sender, RoutedEventArgs e) => _ = InjectAddressAsync(manual: true);

    private bool _injecting;
    private bool _autoInjectAttempted;

    private async Task InjectAddressAsync(bool manual)
    {
        // A second call while one injection is running is dropped, not queued.
        if (_injecting)
        {
            return;
        }
        // 做法：把明文收件信息写进 1688 地址簿 → 重新打开货源页。
        var name = TxtName.Text.Trim();
        var mobile = TxtMobile.Text.Trim();
        var address = TxtAddress.Text.Trim();
        // Name, mobile and plain region are required; the detail address may be empty. Automatic
        // calls return silently, manual ones explain why.
        if (name.Length == 0 || mobile.Length == 0 || _plainRegion.Length == 0)
        {
            if (manual)
            {
                LblHint.Text = "收件信息不完整：先点「读取收件信息」拿到明文（省市区要齐）。";
            }
            return;
        }
        // Split on spaces into province, city and district: "P C D" gives three parts, "P C"
        // leaves district "", and extra parts are ignored.
        var regionParts = _plainRegion.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var prov = regionParts.Length > 0 ? regionParts[0] : "";
        var city = regionParts.Length > 1 ? regionParts[1] : "";
        var dist = regionParts.Length > 2 ? regionParts[2] : "";

        // Flag and disabled button are both reset in finally, whatever the outcome.
        _injecting = true;
        BtnInjectAddress.IsEnabled = false;
        try
        {
            var client = new Alibaba1688AddressClient();
            var result = await client.EnsureDefaultAddressAsync(new Alibaba1688AddressClient.Receiver
            {
                Name = name,
                Mobile = mobile,
                Ext = TxtExt.Text.Trim(),
                Province = prov,
                City = city,
                District = dist,
                Detail = address
            });
            LblHint.Text = result.Message + "（下单页会自动选中买家地址）";
            AppendLog?.Invoke("[抖音拍单] " + _order.OrderId + " " + result.Message);
            // Reopens the source page so the order page loads after the address book changed.
            NavigateToSource();
        }
        catch (Exception ex)
        {
            // The hint is chosen from words in the error message: login or cookie problems point
            // to the login button, anything else to pasting by hand.
            var hint = ex.Message.Contains("登录态") || ex.Message.Contains("Cookie") || ex.Message.Contains("Token")
                ? "（先点左上角「登录1688」登录采购账号）"
                : "（可手动把收件信息粘到 1688 确认页）";
            LblHint.Text = "注入 1688 地址簿失败：" + ex.Message + " " + hint;
            if (manual)
            {
                // Only manual clicks get a message box; the automatic attempt reports through the
                // hint alone.
                MessageBox.Show("注入 1688 地址簿失败：\n" + ex.Message + "\n\n" + hint, "抖音拍单", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally
        {
            _injecting = false;
            BtnInjectAddress.IsEnabled = true;
        }
    }

    // ─────────────────────────── 导航 ───────────────────────────

    private void NavigateToSource()
    {
        // Before the browser is ready there is nothing to navigate; the post-init call covers the
        // first load.
        if (!_webViewReady || WebView.CoreWebView2 is null)
        {
            return;
        }
        var src = TxtSourceUrl.Text.Trim();
        // Without a source the 1688 home page for the current mode opens, so the user can search
        // there.
        if (string.IsNullOrWhiteSpace(src))
        {
            LblHint.Text = "没有匹配到 1688 货源：可在右侧填货源链接，或点「搜同款」。";
            WebView.CoreWebView2.Navigate(_mobileMode ? "https://m.1688.com/" : "https://www.1688.com");
            return;
        }
        WebView.CoreWebView2.Navigate(TargetUrlFor(src));
    }

    private string TargetUrlFor(string raw)
    {
        if (!raw.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            raw = "https://detail.1688.com/offer/" + raw + ".html";
        }
        // When an offer id is found, the URL is rebuilt for the current mode, dropping any other
        // path or query.
        var offerId = DouyinOrderService.ExtractOfferId(raw);
        if (!string.IsNullOrWhiteSpace(offerId))
        {
            return _mobileMode
                ? $"https://m.1688.com/offer/{offerId}.html"
                : $"https://detail.1688.com/offer/{offerId}.html";
        }
        // Desktop mode keeps a URL without an offer id as typed.
        if (!_mobileMode)
        {
            return raw;
        }
        // 无 offerId 的详情链接：电脑域名改写成手机域
        if (Uri.TryCreate(raw, UriKind.Absolute, out var u) && u.Host.EndsWith("1688.com", StringComparison.OrdinalIgnoreCase))
        {
            // Only the host changes; path and query stay, so a desktop 1688 link keeps its page on
            // the mobile domain.
            return new UriBuilder(u) { Host = "m.1688.com" }.ToString();
        }
        return raw;
    }

    // ─────────────────────────── 页面模式（手机版 / 电脑版） ───────────────────────────

    private async void BtnMode_Click(object sender, RoutedEventArgs e)
    {
        // A Tag of "desktop" selects desktop; any other Tag, or a sender that is not a
        // FrameworkElement, selects mobile.
        var wantMobile = (sender as FrameworkElement)?.Tag as string != "desktop";
        // A click on the already active mode just reopens the source page.
        if (wantMobile == _mobileMode && _modeApplied)
        {
            NavigateToSource();
            return;
        }
        // The mode field changes before ApplyModeToWebView and NavigateToSource, which both read
        // it.
        _mobileMode = wantMobile;
        ApplyModeToWebView();
        ApplyModeUi();
        NavigateToSource();
        LblHint.Text = _mobileMode
            ? "已切到手机版 1688（手机 UA + 440 宽页面，左右深色留边是正常现象）。"
            : "已切到电脑版 1688。";
    }

    private void ApplyModeUi()
    {
        // Returns early while the named buttons are not available.
        if (BtnModeMobile is null || BtnModeDesktop is null)
        {
            return;
        }
        // The active mode's button gets the accent background and white text; the other gets the
        // dark background and grey text.
        BtnModeMobile.Background = new SolidColorBrush(_mobileMode ? Color.FromRgb(0x8a, 0x4b, 0x08) : Color.FromRgb(0x3c, 0x38, 0x35));
        BtnModeMobile.Foreground = _mobileMode ? Brushes.White : new SolidColorBrush(Color.FromRgb(0xb9, 0xb0, 0xa5));
        BtnModeDesktop.Background = new SolidColorBrush(_mobileMode ? Color.FromRgb(0x3c, 0x38, 0x35) : Color.FromRgb(0x8a, 0x4b, 0x08));
        BtnModeDesktop.Foreground = _mobileMode ? new SolidColorBrush(Color.FromRgb(0xb9, 0xb0, 0xa5)) : Brushes.White;
    }

    private void ApplyModeToWebView()
    {
        // Mode clicks before browser setup only change the field; the post-init call applies it.
        if (!_webViewReady || WebView.CoreWebView2 is null)
        {
            return;
        }
        var core = WebView.CoreWebView2;
        try
        {
            // Desktop restores the captured default user agent, or keeps the current one when none
            // was captured.
            core.Settings.UserAgent = _mobileMode
                ? MobileUserAgent
                : (string.IsNullOrWhiteSpace(_desktopUserAgent) ? core.Settings.UserAgent : _desktopUserAgent);
            // 清掉设备指标覆盖、缩放复位，页面宽度按模式调整
            try { _ = core.CallDevToolsProtocolMethodAsync("Emulation.clearDeviceMetricsOverride", "{}"); } catch { }
            try { WebView.ZoomFactor = 1.0; } catch { }
            ApplyPageWidth();
            // Set only when no step above threw, so a failed switch is retried on the next click
            // of the same mode.
            _modeApplied = true;
        }
        catch (Exception ex)
        {
            LblHint.Text = "切换 1688 页面模式失败：" + ex.Message;
        }
    }

    /// <summary>手机版：页面区宽度固定 440；电脑版：撑满。</summary>
    private void ApplyPageWidth()
    {
        // Returns early while the page host is not available.
        if (PageHost is null)
        {
            return;
        }
        if (_mobileMode)
        {
            // A parent narrower than 41 px is taken as not laid out yet: then the full 440 is
            // used; a 380 px parent gives 380, a 1200 px one gives 440.
            var available = PageHost.Parent is FrameworkElement p ? p.ActualWidth : 0;
            PageHost.Width = available > 40 ? Math.Min(MobilePageWidth, available) : MobilePageWidth;
            PageHost.HorizontalAlignment = HorizontalAlignment.Center;
        }
        else
        {
            // NaN width means automatic size, so the page fills the parent.
            PageHost.Width = double.NaN;
            PageHost.HorizontalAlignment = HorizontalAlignment.Stretch;
        }
    }

    // 屏蔽手机版的「打开APP/领红包/下载APP」浮层与按钮，让页面看起来像纯网页而非 App 弹窗。
    // 做法：把命中关键词的元素隐藏；注入时机 = 每次导航完成 + 每次后台扫描时补跑（弹窗是页面自己延时加的）。
    private const string HideAppChromeJs = @"(function(){
  try{
    var kws=['打开APP','APP内打开','立即打开','下载APP','下载1688APP','打开1688APP','小程序打开'];
    var nodes=document.querySelectorAll('a,button,div,span,p');
    for(var i=0;i<nodes.length;i++){
      var el=nodes[i];
      if(el.children&&el.children.length>0)continue;
      var t=(el.innerText||el.textContent||'').replace(/\s+/g,'');
      if(!t||t.length>14)continue;
      for(var j=0;j<kws.length;j++){
        if(t.indexOf(kws[j])>=0){
          var target=el.closest('a')||el.closest('div[class]')||el;
          if(target&&target.style)target.style.display='none';
          break;
        }
      }
    }
    // 浮层版「下载APP 领红包」弹窗：position:fixed 且整块文案带 下载APP/领红包，直接整块藏
    var all=document.querySelectorAll('body div,body section');
    for(var k=0;k<all.length;k++){
      var d=all[k];
      var cs=null;
      try{cs=getComputedStyle(d);}catch(e){continue}
      if(!cs||cs.position!=='fixed')continue;
      var txt=(d.innerText||'');
      if(txt.length>500)continue;
      var promo=(txt.indexOf('下载APP')>=0||txt.indexOf('下载1688APP')>=0
                 ||(txt.indexOf('红包')>=0&&(txt.indexOf('立即使用')>=0||txt.indexOf('小程序')>=0))
                 ||txt.indexOf('打开APP')>=0);
      if(promo)d.style.display='none';
    }
  }catch(e){}
})();";

    private async Task HideMobileAppChromeAsync()
    {
        // Desktop mode never runs the hiding script.
        if (!_mobileMode || WebView.CoreWebView2 is null)
        {
            return;
        }
        var url = WebView.Source?.ToString() ?? "";
        // Only pages on a 1688.com host are touched; other sites are left as they load.
        if (url.IndexOf("1688.com", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return;
        }
        // Script failures, for example while the page is changing, are ignored; the next
        // navigation or scan retries.
        try { await WebView.CoreWebView2.ExecuteScriptAsync(HideAppChromeJs); } catch { }
    }

    // ─────────────────────────── 登录 / 刷新 ───────────────────────────

    private void WebView_NavigationCompleted(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
    {
        // The address bar text updates on every completion, failed ones included.
        LblUrl.Text = WebView.Source?.ToString() ?? "";
        if (e.IsSuccess)
        {
            // 每次页面就绪都尝试屏蔽 APP 引导
            _ = HideMobileAppChromeAsync();
        }
        else if (e.WebErrorStatus != Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus.OperationCanceled)
        {
            LblHint.Text = $"页面加载失败：{e.WebErrorStatus}";
        }
    }

    private void BtnReload_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing while the core is not created.
        WebView.CoreWebView2?.Reload();
    }

    private void BtnGoSource_Click(object sender, RoutedEventArgs e)
    {
        NavigateToSource();
    }

    // ─────────────────────────── 商品主图 ───────────────────────────

    /// <summary>把当前商品图确保落到本机：去抖店接口取图并下载；只下载一次。
    /// 返回本地文件路径。</summary>
    private Task<string> EnsureProductImageFileAsync()
    {
        // 只建一次下载任务，后续复用同一个任务
        _imageDownloadTask ??= DownloadAndShowProductImageAsync();
        // Callers share one task, so concurrent callers await the same download.
        return _imageDownloadTask;
    }

    private async Task<string> DownloadAndShowProductImageAsync()
    {
        string file;
        try
        {
            // The image URL comes from the store backend; an empty one is raised as an error so
            // the task faults.
            var url = await _service.EnsureProductImageAsync(_order, _cookieFile);
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new InvalidOperationException("这笔订单没有商品图（抖店接口没回 img）");
            }
            file = await _service.DownloadProductImageAsync(url);
        }
        catch
        {
            // Clears the cached task so the next call starts a fresh download instead of
            // rethrowing the old failure.
            _imageDownloadTask = null;
            throw;
        }
        // 更新订单主图
        _imageTempFile = file;
        // Image controls must be touched on the UI thread.
        await Dispatcher.InvokeAsync(() =>
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole file at EndInit, so the file is not held open and can be
                // deleted later.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(file);
                bmp.EndInit();
                // Frozen so the bitmap can be used from any thread.
                bmp.Freeze();
                ImgProduct.Source = bmp;
                ImgProduct.Visibility = Visibility.Visible;
            }
            catch
            {
                ImgProduct.Visibility = Visibility.Collapsed;
            }
        });
        return file;
    }

    private async Task LoadProductImageAsync()
    {
        try
        {
            await EnsureProductImageFileAsync();
        }
        catch
        {
            // Any download or image failure hides the picture instead of showing an empty frame.
            ImgProduct.Visibility = Visibility.Collapsed;
        }
    }

    // 点击订单主图/「以图搜货源」按钮 → 打开本单的以图搜款新窗口
    private void ImgProduct_Click(object sender, MouseButtonEventArgs e)
    {
        OpenImageSearchWindow();
    }

    private void BtnImageSearch_Click(object sender, RoutedEventArgs e)
    {
        OpenImageSearchWindow();
    }

    private void OpenImageSearchWindow()
    {
        try
        {
            // Owned by this window so it stays in front of it.
            var win = new ImageSearchWindow(_order, _service, _cookieFile) { Owner = this };
            win.Show();
        }
        catch (Exception ex)
        {
            LblHint.Text = "打开以图搜款窗口失败：" + ex.Message;
        }
    }

    private void BtnLogin1688_Click(object sender, RoutedEventArgs e)
    {
        if (!_webViewReady || WebView.CoreWebView2 is null)
        {
            LblHint.Text = "1688 浏览器还没准备好，稍等一下再点。";
            return;
        }
        StartAlibabaLogin();
    }

    private void StartAlibabaLogin()
    {
        // The Done parameter sends the browser to the 1688 home page after sign-in; the poll then
        // brings it back to the source.
        WebView.CoreWebView2.Navigate("https://login.1688.com/member/signin.htm?Done=https%3A%2F%2Fwww.1688.com%2F");
        LblHint.Text = "请在左侧登录 1688（账密 / 扫码 / 淘宝账号都行），登录成功后会自动回到货源页。";
        BtnLogin1688.Content = "登录中…";
        // One timer per window, created on the first click.
        if (_aliPoll is null)
        {
            _aliPoll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        }
        // Unsubscribe then subscribe, so repeated clicks never attach the handler twice.
        _aliPoll.Tick -= AliPoll_Tick;
        _aliPoll.Tick += AliPoll_Tick;
        _aliPoll.Start();
    }

    private async void AliPoll_Tick(object? sender, EventArgs e)
    {
        // autoReturn true: a successful check navigates back to the source page.
        await CheckAlibabaLoginAsync(autoReturn: true);
    }

    private async Task<bool> CheckAlibabaLoginAsync(bool autoReturn)
    {
        // Returns false without checking while the browser is not ready or another check is
        // saving.
        if (!_webViewReady || WebView.CoreWebView2 is null || _aliSaving)
        {
            return false;
        }
        try
        {
            var pairs = new List<(string Name, string Value)>();
            var snaps = new List<AlibabaLoginState.CookieSnap>();
            // 1688 登录态分布在 www / login / h5api.m 三个域
            foreach (var url in new[] { "https://www.1688.com", "https://login.1688.com", "https://h5api.m.1688.com" })
            {
                List<Microsoft.Web.WebView2.Core.CoreWebView2Cookie> cookies;
                try { cookies = await WebView.CoreWebView2.CookieManager.GetCookiesAsync(url); }
                catch { continue; }
                foreach (var c in cookies)
                {
                    // The same name and value seen on more than one host is kept once.
                    if (!pairs.Any(p => p.Name == c.Name && p.Value == c.Value))
                    {
                        pairs.Add((c.Name, c.Value));
                        snaps.Add(new AlibabaLoginState.CookieSnap(
                            c.Name, c.Value, c.Domain, c.Path, c.Expires, c.IsHttpOnly, c.IsSecure));
                    }
                }
            }
            var loginName = AlibabaLoginState.LoginNameOf(pairs);
            var authed = AlibabaLoginState.IsAuthed(pairs);
            // Not signed in yet: button text resets and the poll keeps running.
            if (!authed)
            {
                BtnLogin1688.Content = "登录1688";
                return false;
            }
            // Polling stops before saving, so no further tick repeats the save.
            _aliSaving = true;
            _aliPoll?.Stop();
            // The cookie snapshot is stored through AlibabaLoginState.
            AlibabaLoginState.Save(snaps);
            BtnLogin1688.Content = string.IsNullOrWhiteSpace(loginName) ? "1688 已登录" : "1688 已登录：" + loginName;
            if (autoReturn)
            {
                LblHint.Text = (string.IsNullOrWhiteSpace(loginName) ? "1688 已登录" : "1688 已登录：" + loginName) + "，正在回到货源页…";
                // Short pause so the signed-in hint shows before the page changes.
                await Task.Delay(600);
                NavigateToSource();
            }
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            // Runs on every path after the early return, so a failed check never blocks later
            // ones.
            _aliSaving = false;
        }
    }

    // ─────────────────────────── 收件信息 ───────────────────────────

    private string RecipientText()
    {
        // Builds up to three lines: name with extension in brackets, mobile, then region and
        // address; e.g. name A, ext 123, mobile M, region "P C D", address X give "A[123]\nM\nP C
        // D X". Empty parts are dropped.
        var name = TxtName.Text.Trim();
        var ext = TxtExt.Text.Trim();
        if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(ext))
        {
            name = name + "[" + ext + "]";
        }
        var regionLine = string.Join(" ", new[] { _plainRegion, TxtAddress.Text.Trim() }.Where(s => !string.IsNullOrWhiteSpace(s)));
        return string.Join("\n", new[] { name, TxtMobile.Text.Trim(), regionLine }.Where(s => !string.IsNullOrWhiteSpace(s)));
    }

    /// <summary>省市区的明文字符串，来自收件接口 / 落盘 / 已带入；空串代表还没拿到明文。
    /// 故意不继承列表 RegionText（可能是抖店掩码值）。</summary>
    private string _plainRegion = "";

    private async Task LoadReceiverAsync(bool silentIfPresent = false)
    {
        // A fetch already running absorbs this call.
        if (_receiverLoading)
        {
            return;
        }
        // Automatic calls skip the fetch when a plain receiver exists; button clicks always fetch.
        if (silentIfPresent && _order.HasPlainReceiver)
        {
            return;
        }
        _receiverLoading = true;
        // Button and flag are both restored in finally.
        BtnFetchReceiver.IsEnabled = false;
        try
        {
            LblHint.Text = "正在从抖店读取收件信息…";
            // Reads the plain receiver for this order from the store backend.
            var recv = await _service.FetchReceiverAsync(_order.OrderId, _cookieFile);
            _order.ReceiverName = recv.Name;
            _order.ReceiverMobile = recv.Mobile;
            _order.ReceiverExt = recv.Ext;
            _order.ReceiverAddress = recv.Detail;
            _order.RegionText = recv.Region;
            // Flag and region are set from the fetched data, so the plain region now also reaches
            // _plainRegion.
            _order.HasPlainReceiver = true;
            _order.RefreshReceiverText();
            _plainRegion = recv.Region;

            TxtName.Text = recv.Name;
            TxtMobile.Text = recv.Mobile;
            TxtExt.Text = recv.Ext;
            TxtAddress.Text = recv.Detail;
            TxtRegion.Text = string.IsNullOrWhiteSpace(recv.Region) ? "（平台未返回省市区）" : recv.Region;
            UpdateMaskTip();
            // Persisted at once, so reopening the order reuses the plain receiver without another
            // fetch.
            SaveState();
            LblHint.Text = "已读取：" + recv.NameWithExt + " " + recv.Mobile + (string.IsNullOrWhiteSpace(recv.Ext) ? "" : "（分机 " + recv.Ext + "）");

            // 刚读到明文 → 自动把买家地址写进 1688 地址簿（只做一次）
            if (!_autoInjectAttempted)
            {
                // One automatic address-book injection per window, even if the receiver is fetched
                // again.
                _autoInjectAttempted = true;
                _ = InjectAddressAsync(manual: false);
            }
        }
        catch (Exception ex)
        {
            // On failure the order and text boxes keep their previous values.
            LblHint.Text = "读取收件信息失败：" + ex.Message;
        }
        finally
        {
            _receiverLoading = false;
            BtnFetchReceiver.IsEnabled = true;
        }
    }

    private async void BtnFetchReceiver_Click(object sender, RoutedEventArgs e)
    {
        // Not silent: the receiver is fetched again even if a plain one exists.
        await LoadReceiverAsync();
    }

    private void BtnCopyRecipient_Click(object sender, RoutedEventArgs e)
    {
        var text = RecipientText();
        // Empty only when name, mobile, region and address are all blank.
        if (string.IsNullOrWhiteSpace(text))
        {
            LblHint.Text = "收件信息为空，先点「读取收件信息」。";
            return;
        }
        try
        {
            // Clipboard access can throw, so the failure is shown in the hint.
            Clipboard.SetText(text);
            LblHint.Text = "收货信息已复制，可直接粘贴到 1688 下单页。";
        }
        catch (Exception ex)
        {
            LblHint.Text = "复制失败：" + ex.Message;
        }
    }

    private void BtnSaveRecipient_Click(object sender, RoutedEventArgs e)
    {
        // Saves whatever is typed in the receiver boxes, then refreshes the tip from it.
        SaveState();
        UpdateMaskTip();
        LblHint.Text = "已保存到本机（下次打开该订单自动带出）。";
    }

    // ─────────────────────────── 货源 ───────────────────────────

    private void BtnApplySource_Click(object sender, RoutedEventArgs e)
    {
        var src = TxtSourceUrl.Text.Trim();
        if (string.IsNullOrWhiteSpace(src))
        {
            LblHint.Text = "请先填 1688 货源链接（或 offerId）。";
            return;
        }
        // A bare offer id becomes the desktop detail URL for the same offer.
        if (!src.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            src = "https://detail.1688.com/offer/" + src + ".html";
        }
        _order.SourceUrl = src;
        // Keeps the old offer id when none can be read from the new URL.
        _order.OfferId = DouyinOrderService.ExtractOfferId(src) ?? _order.OfferId;
        _order.RefreshSourceText();
        // The new URL differs from the automatic default, so SaveState stores it as the override.
        SaveState();
        TxtSourceUrl.Text = src;
        NavigateToSource();
        LblHint.Text = "已切换到该货源链接并保存。";
    }

    private void BtnResetSource_Click(object sender, RoutedEventArgs e)
    {
        // 恢复自动匹配：删掉手动覆盖
        var records = _service.LoadPurchaseRecords();
        // Clears the stored override; records without an entry are saved unchanged.
        if (records.TryGetValue(_order.Key, out var rec))
        {
            rec.SourceUrlOverride = "";
        }
        _service.SavePurchaseRecords(records.Values);
        // The order takes the automatic source back (none when it is unknown here, until the next
        // pull matches it again), so later saves store no override.
        _order.SourceUrl = DefaultSourceUrl();
        // Back to the automatic offer id, which is "" when the window opened with an override.
        _order.OfferId = _autoOfferId;
        _order.RefreshSourceText();
        TxtSourceUrl.Text = _order.SourceUrl;
        NavigateToSource();
        LblHint.Text = "已恢复自动匹配的货源链接。";
    }

    private void BtnSearchSource_Click(object sender, RoutedEventArgs e)
    {
        // At most 8 candidates, matched on the product name.
        var list = _service.FindSourceCandidates(_order.ProductName, 8);
        if (list.Count == 0)
        {
            LstCandidates.Visibility = Visibility.Collapsed;
            LblHint.Text = "货源库里没有相似商品：请手动填 1688 链接。";
            return;
        }
        LstCandidates.ItemsSource = list;
        // Each list row shows the candidate's Display property.
        LstCandidates.DisplayMemberPath = "Display";
        LstCandidates.Visibility = Visibility.Visible;
        LblHint.Text = $"找到 {list.Count} 个相似货源，双击选用。";
    }

    private void LstCandidates_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (LstCandidates.SelectedItem is not SourceCandidate cand)
        {
            return;
        }
        // Builds a desktop URL and reuses the apply handler, which saves it as an override and
        // navigates.
        TxtSourceUrl.Text = $"https://detail.1688.com/offer/{cand.OfferId}.html";
        BtnApplySource_Click(sender, e);
        LstCandidates.Visibility = Visibility.Collapsed;
    }

    // ─────────────────────────── 采购单与状态 ───────────────────────────

    private void BtnMarkPurchased_Click(object sender, RoutedEventArgs e)
    {
        var purchaseOrderId = TxtPurchaseOrderId.Text.Trim();
        // An empty purchase id needs a Yes before marking; any other answer leaves the status
        // unchanged.
        if (string.IsNullOrWhiteSpace(purchaseOrderId) &&
            MessageBox.Show("还没填 1688 采购单号，仍然标记为「已拍单」吗？", "确认", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        // An empty id is stored as empty with the purchased status.
        _order.PurchaseStatus = "已拍单";
        _order.PurchaseOrderId = purchaseOrderId;
        SaveState();
        UpdatePurchaseStateLine();
        LblHint.Text = "已标记为已拍单。";
    }

    private void BtnMarkPending_Click(object sender, RoutedEventArgs e)
    {
        // The purchase order id is kept; only the status changes.
        _order.PurchaseStatus = "未拍单";
        SaveState();
        UpdatePurchaseStateLine();
        LblHint.Text = "已恢复为未拍单。";
    }

    private void BtnSkip_Click(object sender, RoutedEventArgs e)
    {
        // Skipped is stored like any other status; the status line shows it without an id.
        _order.PurchaseStatus = "已跳过";
        SaveState();
        UpdatePurchaseStateLine();
        LblHint.Text = "已跳过此单（不会再计入待拍统计）。";
    }

    private void SaveState()
    {
        // Loads the full record map, replaces this order's entry whole, then saves every record
        // back.
        var records = _service.LoadPurchaseRecords();
        records[_order.Key] = new DouyinPurchaseRecord
        {
            ShopName = _order.ShopName,
            OrderId = _order.OrderId,
            PurchaseStatus = _order.PurchaseStatus,
            PurchaseOrderId = _order.PurchaseOrderId,
            ReceiverName = TxtName.Text.Trim(),
            ReceiverMobile = TxtMobile.Text.Trim(),
            ReceiverAddress = TxtAddress.Text.Trim(),
            ReceiverRegion = _plainRegion,
            ReceiverExt = TxtExt.Text.Trim(),
            SourceUrlOverride = _order.SourceUrl != DefaultSourceUrl() ? _order.SourceUrl : "",
            UpdatedAt = DateTime.Now
        };
        // 同步到 order（供刷新后仍带明文）
        _order.ReceiverName = TxtName.Text.Trim();
        _order.ReceiverMobile = TxtMobile.Text.Trim();
        _order.ReceiverExt = TxtExt.Text.Trim();
        _order.ReceiverAddress = TxtAddress.Text.Trim();
        // Region text on the order changes only when a plain region is known, so a blank one never
        // wipes it.
        if (!string.IsNullOrWhiteSpace(_plainRegion))
        {
            _order.RegionText = _plainRegion;
        }
        // Recomputed from the saved name and mobile: clearing either marks the receiver as not
        // plain.
        _order.HasPlainReceiver = !string.IsNullOrWhiteSpace(_order.ReceiverName) && !string.IsNullOrWhiteSpace(_order.ReceiverMobile);
        _order.RefreshReceiverText();
        // Written after the order object is updated; if saving throws, the order is already
        // changed in memory.
        _service.SavePurchaseRecords(records.Values);
        // Tells the caller after close that stored purchase data changed.
        PurchaseStateChanged = true;
    }

    private string DefaultSourceUrl()
    {
        if (!string.IsNullOrWhiteSpace(_autoOfferId))
        {
            // Used to decide whether the source URL is an override: a URL equal to this default is
            // stored as an empty override. With no known automatic match, any source URL is one.
            return $"https://detail.1688.com/offer/{_autoOfferId}.html";
        }
        // No automatic match known here: any non-empty source URL counts as an override.
        return "";
    }

    // 点击订单号：内置浏览器打开抖店订单详情（用本店 Cookie）。
    private void TxtOrderId_Click(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // Opens the order detail page of the store backend in a BrowserWindow using this
            // store's cookie file.
            var url = "https://fxg.jinritemai.com/ffa/morder/order/detail?id=" + _order.OrderId;
            var title = _order.ShopName + " - 抖店订单 " + _order.OrderId;
            var win = new BrowserWindow(_cookieFile, url, title, false, "", true, _order.ShopName) { Owner = this };
            win.Show();
        }
        catch (Exception ex)
        {
            // A failure to open the window is shown in the hint instead of raised.
            LblHint.Text = "打开抖店订单失败：" + ex.Message;
        }
    }
}
