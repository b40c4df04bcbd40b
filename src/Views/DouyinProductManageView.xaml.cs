/*
 * Loads the product list of one logged-in store, filters and ticks rows in a grid, and runs batch
 * listing, delisting, price edits and shipping-template changes. Queries, the template list, the
 * product-to-template map and template binding go through service classes that use the store's
 * saved cookie file. Listing, delisting and price edits instead run as fetch calls inside a
 * WebView2 page that was given the same cookies, so they carry that page's login and request
 * token. Switching stores clears the rows, templates, template cache and token, reloads that
 * engine and queries again. Query, template sync and the four write actions do their main work
 * inside RunBusyAsync, which lets one run at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using KuaishouUploader.Models;
using KuaishouUploader.Services;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace KuaishouUploader.Views
{
    /// <summary>
    /// 抖店商品管理：商品列表的查询、过滤和批量操作（上架 / 下架 / 改价 / 换运费模板）。
    ///
    ///   上下架和改价由一个独立的 CoreWebView2（写操作引擎）执行：
    ///   · 专属的 UserDataFolder；
    ///   · 注入所选店铺的抖店 Cookie 后打开抖店商品页；
    ///   · 在这个页面的上下文里跑一段 JS 去 fetch 接口。
    ///   查询、运费模板清单与商品↔模板对应关系、换模板则交给相应的服务类处理。
    /// </summary>
    public partial class DouyinProductManageView : UserControl
    {
        /// <summary>
        /// GoodsListUrl is the page the write engine loads so that page-context fetches with
        /// relative paths go to that origin with its cookies; BackendListUrl is only opened in the
        /// separate browser window.
        /// </summary>
        private const string GoodsListUrl = "https://fxg.jinritemai.com/ffa/g/list";
        private const string BackendListUrl = "https://fxg.jinritemai.com/ffa/g/list?tab=all";

        /// <summary>
        /// Set once in the constructor and the same for every store, so keeping stores apart inside
        /// the engine depends on ReinitEngineAsync deleting the old cookies.
        /// </summary>
        private readonly string _profileDir;
        /// <summary>
        /// Set only after a successful template list fetch and cleared on a store switch; together
        /// with _templates.Count it decides whether the bind dialog has to fetch the list again.
        /// </summary>
        private bool _templateLoaded;
        /// <summary>
        /// Owned by RunBusyAsync: it blocks a second action while one runs and drives the enabled
        /// state of the action buttons.
        /// </summary>
        private bool _busy;
        private bool _engineReady;
        /// <summary>
        /// Non-null only while an init started by EnsureEngineAsync is running, so concurrent
        /// callers await the same init instead of starting a second one.
        /// </summary>
        private Task _engineInitTask;
        /// <summary>
        /// Stays null until Initialize is called; RefreshShopList does nothing while it is null.
        /// </summary>
        private Func<IList<DouyinShop>> _shopProvider;
        /// <summary>
        /// Lets the Loaded handler fetch the store list only when Initialize has not already done
        /// it.
        /// </summary>
        private bool _shopListReady;
        private string _shopName = "";
        /// <summary>
        /// An empty string means the store has no saved login file; SwitchShopAsync stops before
        /// any engine work in that case.
        /// </summary>
        private string _cookiePath = "";
        private readonly List<DyTemplateOption> _templates = new();
        /// <summary>
        /// Cleared on every store switch, then filled by InitEngineCoreAsync or lazily by
        /// PostInPageAsync, and put into the __token parameter of every write URL.
        /// </summary>
        private string _requestToken = "";
        /// <summary>
        /// Keyed by product id. It survives re-queries of the same store, so QueryAsync can fill
        /// the template columns of fresh rows without syncing again. It is cleared on a store
        /// switch and at the start of each sync.
        /// </summary>
        private readonly Dictionary<string, (string Id, string Name)> _templateCache = new();

        public DouyinProductManageView()
        {
            // The XAML must be built before any named control below is touched.
            InitializeComponent();

            // 写操作引擎专用目录。
            _profileDir = BuildProfileDir();

            // This binds the first empty collection only. ApplyView later replaces both _shown and
            // ItemsSource, so code must not keep an old reference to _shown.
            GridProducts.ItemsSource = _shown;
            // PreviewMouseLeftButtonDown 走隧道阶段：先于 DataGrid 内部处理点击，
            // 能拿到修饰键 —— 在这里处理 Shift 点击的区间勾选。
            GridProducts.PreviewMouseLeftButtonDown += GridProducts_PreviewMouseLeftButtonDown;
            CmbStatus.SelectedIndex = 1;                   // 进来直接看「售卖中」

            // 切到这个 tab 时再接管引擎，避免后台偷偷加载抖店页面。
            Loaded += (_, _) =>
            {
                // The store list is fetched here only when Initialize has not already filled it.
                if (!_shopListReady)
                {
                    RefreshShopList();
                }

                if (CmbShop.SelectedItem is DouyinShop s)
                {
                    // This is fire-and-forget. If Loaded fires again, the current store is
                    // switched again, which clears the rows and queries once more.
                    _ = SwitchShopAsync(s);
                }
            };
        }

        /// <summary>由 MainWindow 传入取店铺列表的委托（懒求值，服务未就绪也不会抛）。</summary>
        public void Initialize(Func<IList<DouyinShop>> shopProvider)
        {
            // The delegate is stored, so later calls to RefreshShopList read the list again.
            _shopProvider = shopProvider;
            RefreshShopList();
        }

        public void RefreshShopList()
        {
            if (_shopProvider == null)
            {
                return;
            }

            // This is set before the provider runs, so a provider that throws still counts as done
            // and the Loaded handler will not retry it.
            _shopListReady = true;
            List<DouyinShop> list;
            try
            {
                // ToList takes a snapshot, so later changes to the provider's source do not reach
                // the combo until the next refresh.
                list = _shopProvider().ToList();
            }
            catch
            {
                return;
            }

            // Prefers the store shown in the combo and then the last store switched to, so a
            // refresh stays on the same store while it still exists.
            var keepName = (CmbShop.SelectedItem as DouyinShop)?.ShopName ?? _shopName;
            CmbShop.ItemsSource = list;
            LblShopCount.Text = $"{list.Count} 个抖店店铺";

            // With no stores the selection is cleared and nothing is queried.
            if (list.Count == 0)
            {
                CmbShop.SelectedIndex = -1;
                LblShop.Text = "未选择店铺";
                Log("没有可用的抖店店铺：请先到「抖店上货」页点「登录抖店」。");
                return;
            }

            // Example with stores A, B (IsSelected) and C: keepName " c " picks C; a keepName
            // found nowhere picks B; if no store is flagged either, A is picked.
            var pick = list.FirstOrDefault(s => SameName(s.ShopName, keepName))
                       ?? list.FirstOrDefault(s => s.IsSelected)
                       ?? list[0];
            // When this changes the selection it raises CmbShop_SelectionChanged, which switches
            // the store once the control has loaded.
            CmbShop.SelectedItem = pick;
        }

        /// <summary>由 MainWindow 在「登录抖店」成功后调用，直接切到新登录的那家店。</summary>
        public void FocusShop(DouyinShop shop)
        {
            // Refreshes first so a store that has just logged in is already in the list before it
            // is looked up by name.
            RefreshShopList();
            if (shop == null)
            {
                return;
            }

            if (CmbShop.ItemsSource is IEnumerable<DouyinShop> list)
            {
                // The match is by name, not by reference, because RefreshShopList swaps in new
                // store objects.
                var hit = list.FirstOrDefault(s => SameName(s.ShopName, shop.ShopName));
                if (hit != null)
                {
                    CmbShop.SelectedItem = hit;
                }
            }
        }

        /// <summary>
        /// Trims and ignores case, and treats null as empty: " Shop A" equals "shop a", and null
        /// equals "".
        /// </summary>
        private static bool SameName(string a, string b)
            => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

        private async void CmbShop_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // IsLoaded 把 XAML 初始化期间的选择变化挡在 Loaded 之前。
            if (!IsLoaded)
            {
                // Selection changes raised while XAML is still loading are ignored; the Loaded
                // handler makes the first switch itself.
                return;
            }

            if (CmbShop.SelectedItem is not DouyinShop s)
            {
                return;
            }

            await SwitchShopAsync(s);
        }

        private async Task SwitchShopAsync(DouyinShop shop)
        {
            // Falls back to "<ShopName>.storage.json" in the cookie folder when the store's own
            // path is blank or missing. If neither file exists, _cookiePath ends up empty.
            var cookie = shop.CookieFilePath;
            if (string.IsNullOrWhiteSpace(cookie) || !File.Exists(cookie))
            {
                cookie = Path.Combine(UserDataService.Current.DouyinCookieDir, shop.ShopName + ".storage.json");
            }

            _shopName = shop.ShopName;
            _cookiePath = File.Exists(cookie) ? cookie : "";
            _requestToken = "";
            LblShop.Text = shop.ShopName;

            // The old store's rows, templates and cache are dropped before any network call, so
            // nothing from the previous store stays on screen or reaches a write.
            _all.Clear();
            _shown.Clear();
            _templateCache.Clear();
            _templates.Clear();
            _templateLoaded = false;
            RebuildTemplateFilter();
            UpdateCounters();

            // With no login file the engine is not touched and no query runs.
            if (_cookiePath.Length == 0)
            {
                Log($"店铺「{shop.ShopName}」还没有抖店后台登录态，请先到「抖店上货」页点「登录抖店」。");
                Stage("等待登录抖店");
                return;
            }

            // 重建引擎相关状态
            _engineReady = false;
            Log($"切换到店铺「{shop.ShopName}」（{_cookiePath}）");

            // The engine reload is not awaited. QueryAsync reads through a service that uses the
            // cookie file, so the list loads while the engine is still starting.
            if (WriteEngine.CoreWebView2 != null)
            {
                _ = ReinitEngineAsync();       // 已初始化则原地重载
            }
            else
            {
                _ = EnsureEngineAsync();
            }

            await QueryAsync();
        }

        private async Task ReinitEngineAsync()
        {
            try
            {
                // 先清空写引擎里上一家的 Cookie 再注入新店的，
                // 否则新店的写请求会带着上一家店的登录态。
                try { WriteEngine.CoreWebView2.CookieManager.DeleteAllCookies(); } catch { }
                // This calls InitEngineCoreAsync directly rather than through EnsureEngineAsync,
                // so _engineInitTask is not set during a reload.
                _engineReady = false;
                await InitEngineCoreAsync();
            }
            catch (Exception ex)
            {
                Log("重载写操作引擎失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Every store shares the same "admin" folder. A failure to create it is ignored, and the
        /// WebView2 environment creation will then report the error.
        /// </summary>
        private static string BuildProfileDir()
        {
            // 写操作引擎专用的 WebView2 数据目录
            var shopDir = Path.Combine(UserDataService.Current.DouyinWebViewDir, "admin");
            try { Directory.CreateDirectory(shopDir); } catch { }
            return shopDir;
        }
        #region 日志 / 进度

        private void Log(string message)
        {
            // Each log line gets a local HH:mm:ss prefix, and the box scrolls so the newest line
            // stays visible.
            var line = $"[{DateTime.Now:HH:mm:ss}] {message}";
            TxtLog.AppendText(line + Environment.NewLine);
            TxtLog.ScrollToEnd();
        }

        private void Stage(string text)
        {
            LblStage.Text = text;
        }

        private void SetProgress(double percent, string stage = null)
        {
            // Out-of-range input is clamped: 120 shows 100%, and -5 shows 0%.
            var clamped = Math.Clamp(percent, 0, 100);
            Bar.IsIndeterminate = false;
            Bar.Value = clamped;
            LblProgressPct.Text = $"{clamped:0}%";
            if (stage != null)
            {
                Stage(stage);
            }
        }

        /// <summary>
        /// Used while the length of the work is unknown; SetProgress switches the bar back to
        /// determinate.
        /// </summary>
        private void SetIndeterminate(string stage)
        {
            Bar.IsIndeterminate = true;
            LblProgressPct.Text = "…";
            Stage(stage);
        }

        private void UpdateActionButtons()
        {
            // 忙的时候把所有动作按钮一起禁掉，免得重入。
            var busy = _busy;
            BtnQuery.IsEnabled = !busy;
            BtnSyncTemplate.IsEnabled = !busy;
            BtnOnline.IsEnabled = !busy;
            BtnOffline.IsEnabled = !busy;
            BtnPrice.IsEnabled = !busy;
            BtnBindTemplate.IsEnabled = !busy;
        }

        /// <summary>
        /// A call made while another action runs returns at once without running its action. For
        /// example, a store switch during a batch run skips its query. Exceptions are logged and
        /// shown rather than rethrown.
        /// </summary>
        private async Task RunBusyAsync(string stage, Func<Task> action)
        {
            if (_busy)
            {
                return;
            }

            _busy = true;
            SetIndeterminate(stage);
            UpdateActionButtons();

            try
            {
                await action();
            }
            catch (Exception ex)
            {
                Log("出错：" + ex.Message);
                MessageBox.Show(ex.Message, "抖店商品管理", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                _busy = false;
                UpdateActionButtons();
                UpdateCounters();
                // Only actions that never reported progress are still indeterminate here; they are
                // shown as 100% once done.
                if (Bar.IsIndeterminate)
                {
                    Bar.IsIndeterminate = false;
                    Bar.Value = 100;
                    LblProgressPct.Text = "100%";
                }
            }
        }
        #endregion

        #region 查询 / 过滤 / 统计

        /// <summary>
        /// _all holds the unfiltered rows of the last successful query; _shown is the filtered copy
        /// the grid displays.
        /// </summary>
        private readonly List<DyProductRow> _all = new();
        private ObservableCollection<DyProductRow> _shown = new();

        private void UpdateCounters()
        {
            LblCount.Text = $"{_shown.Count} 条";
            // Counts only rows that pass the current filter, so ticked rows that are hidden by a
            // filter are not included.
            LblSelected.Text = $"已选 {_shown.Count(x => x.IsSelected)}";
        }

        private async Task EnsureEngineAsync()
        {
            // _engineReady is set only when InitEngineCoreAsync succeeds. That method catches its
            // own exceptions, so a failed init leaves the flag false and the next write tries
            // again.
            if (_engineReady)
            {
                return;
            }

            if (_engineInitTask != null)
            {
                await _engineInitTask;
                return;
            }

            _engineInitTask = InitEngineCoreAsync();
            try
            {
                await _engineInitTask;
            }
            finally
            {
                _engineInitTask = null;
            }
        }

        private async Task InitEngineCoreAsync()
        {
            try
            {
                LblEngine.Text = "写操作引擎：初始化…";
                // A shop switch reloads an engine that is already up: it keeps its environment, since
                // a second one would be refused and leave the engine without any login.
                if (WriteEngine.CoreWebView2 == null)
                {
                    // Passing null as the browser folder uses the installed WebView2 runtime, and
                    // _profileDir becomes its user data folder.
                    var env = await CoreWebView2Environment.CreateAsync(null, _profileDir);
                    await WriteEngine.EnsureCoreWebView2Async(env);
                }

                var core = WriteEngine.CoreWebView2;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsStatusBarEnabled = false;

                // Cookies are injected before Navigate so the first page load already runs with
                // the store's login.
                await InjectCookiesAsync(core, _cookiePath);

                // 加载抖店商品页，后续写请求都在这个页面上下文里发。
                var nav = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // A local handler is used so the exact same delegate can be detached after the
                // wait.
                void Handler(object s, CoreWebView2NavigationCompletedEventArgs e) => nav.TrySetResult(e.IsSuccess);
                core.NavigationCompleted += Handler;
                core.Navigate(GoodsListUrl);
                // Waits at most 20 seconds. The success flag is not checked, so a failed or
                // timed-out load still continues to the token step.
                await Task.WhenAny(nav.Task, Task.Delay(20000));
                core.NavigationCompleted -= Handler;
                await Task.Delay(1500);   // 等前端 JS 把 __token 之类挂好

                // Takes the token from the cookie file first and reads it from the loaded page
                // only when the file has none.
                _requestToken = DouyinFreightTemplateService.ReadToken(_cookiePath);
                if (string.IsNullOrWhiteSpace(_requestToken))
                {
                    _requestToken = await ReadTokenFromPageAsync();
                }

                // The engine counts as ready even without a token; PostInPageAsync tries to read
                // the token from the page again before each write.
                _engineReady = true;
                LblEngine.Text = string.IsNullOrWhiteSpace(_requestToken)
                    ? "写操作引擎：就绪（缺请求令牌）"
                    : "写操作引擎：就绪";
                Log("写操作引擎就绪" + (string.IsNullOrWhiteSpace(_requestToken) ? "（没取到 __token，上下架可能失败，请重新登录抖店）" : ""));
            }
            catch (Exception ex)
            {
                // On failure _engineReady stays false, and the label and log show the reason.
                LblEngine.Text = "写操作引擎：不可用";
                Log("写操作引擎初始化失败：" + ex.Message);
            }
        }
        #endregion

        #region 注入 Cookie / 取页面令牌

        /// <summary>
        /// Reads a JSON file with a "cookies" array. It keeps entries that have a name and a domain
        /// containing one of two fixed substrings, then sets them through DevTools or, failing
        /// that, through the cookie manager. An unreadable file, bad JSON or no usable cookies
        /// returns without doing anything.
        /// </summary>
        private static async Task InjectCookiesAsync(CoreWebView2 core, string cookieFile)
        {
            string text;
            try { text = File.ReadAllText(cookieFile); } catch { return; }

            JObject root;
            try { root = JObject.Parse(text); } catch { return; }
            if (root["cookies"] is not JArray arr)
            {
                return;
            }

            var items = new List<Dictionary<string, object>>();
            foreach (var c in arr.OfType<JObject>())
            {
                var name = c["name"]?.ToString() ?? "";
                var domain = c["domain"]?.ToString() ?? "";
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(domain))
                {
                    continue;
                }
                // Cookies for other domains in the saved file are skipped.
                if (!domain.Contains("jinritemai", StringComparison.OrdinalIgnoreCase)
                    && !domain.Contains("douyin", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A missing or empty path becomes "/", missing secure or httpOnly flags become
                // false, and sameSite is normalized to the three values DevTools accepts.
                var item = new Dictionary<string, object>
                {
                    ["name"] = name,
                    ["value"] = c["value"]?.ToString() ?? "",
                    ["domain"] = domain,
                    ["path"] = string.IsNullOrEmpty(c["path"]?.ToString()) ? "/" : c["path"]!.ToString(),
                    ["secure"] = c["secure"]?.ToObject<bool>() ?? false,
                    ["httpOnly"] = c["httpOnly"]?.ToObject<bool>() ?? false,
                    ["sameSite"] = NormalizeSameSite(c["sameSite"]?.ToString())
                };
                // Only a positive expiry is passed on. A missing, zero or negative value leaves
                // the cookie without an expiry, which makes it a session cookie.
                var exp = c["expires"]?.ToObject<double>() ?? -1;
                if (exp > 0)
                {
                    item["expires"] = exp;
                }
                items.Add(item);
            }

            if (items.Count == 0)
            {
                return;
            }

            try
            {
                // The DevTools call sends expires and sameSite. If it throws, the fallback sets
                // each cookie without those two fields, trims the leading dot from the domain and
                // skips any cookie that fails.
                await core.CallDevToolsProtocolMethodAsync("Network.setCookies", JsonConvert.SerializeObject(new { cookies = items }));
            }
            catch
            {
                foreach (var item in items)
                {
                    try
                    {
                        var cookie = core.CookieManager.CreateCookie(
                            (string)item["name"], (string)item["value"],
                            ((string)item["domain"]).TrimStart('.'), (string)item["path"]);
                        cookie.IsHttpOnly = (bool)item["httpOnly"];
                        cookie.IsSecure = (bool)item["secure"];
                        core.CookieManager.AddOrUpdateCookie(cookie);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Case is ignored: "STRICT" gives "Strict" and "none" gives "None", while null or any
        /// other value, such as "unspecified", gives "Lax".
        /// </summary>
        private static string NormalizeSameSite(string s)
        {
            switch ((s ?? "").ToLowerInvariant())
            {
                case "strict": return "Strict";
                case "lax": return "Lax";
                case "none": return "None";
            }
            return "Lax";
        }

        /// <summary>
        /// Looks through the resource timing URLs for a __token of 8 to 64 letters or digits, then
        /// looks in document.cookie. An empty string is returned when neither has one or the script
        /// fails.
        /// </summary>
        private async Task<string> ReadTokenFromPageAsync()
        {
            // 从页面已发出的请求 URL 里找 __token，找不到再看 document.cookie。
            const string js = @"(function(){
                try{
                    for (const e of performance.getEntriesByType('resource')) {
                        const m = /[?&]__token=([A-Za-z0-9]{8,64})/.exec(e.name);
                        if (m) return m[1];
                    }
                }catch(e){}
                try { return (document.cookie.match(/(?:^|;\s*)__token=([^;]+)/)||[])[1]||''; } catch(e){}
                return '';
            })()";
            try
            {
                var token = (await EvalAsync(js) ?? "").Trim();
                if (token.Length > 0)
                {
                    return token;
                }
            }
            catch { }
            return "";
        }

        // ============================================================
        // 在抖店页面上下文里发请求
        // ============================================================

        private async Task<string> EvalAsync(string expression)
        {
            // Throws when the engine has no CoreWebView2 yet; callers in write paths run
            // EnsureEngineAsync first.
            var core = WriteEngine.CoreWebView2 ?? throw new InvalidOperationException("写操作引擎未就绪");
            // awaitPromise makes the result of an async function come back resolved, returnByValue
            // returns the string itself, and userGesture runs the script as if the user had acted.
            var parameters = JsonConvert.SerializeObject(new { expression, awaitPromise = true, returnByValue = true, userGesture = true });
            var resp = JObject.Parse(await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate", parameters));
            // A script that throws in the page becomes an InvalidOperationException carrying the
            // page's error text.
            if (resp["exceptionDetails"] is JObject ex)
            {
                var msg = ex["exception"]?["description"]?.ToString() ?? ex["text"]?.ToString() ?? "页面脚本异常";
                throw new InvalidOperationException(msg);
            }
            // Returns null when the result has no value, for example when the script returns
            // undefined.
            return resp["result"]?["value"]?.ToString();
        }

        /// <summary>
        /// 在抖店页面上下文里 POST。本页用到的接口：
        ///
        ///   操作      路径                                       body 格式
        ///   ────────  ─────────────────────────────────────────  ───────────────────────────
        ///   上架      /product/tproduct/batchLaunchProduct        表单，product_ids[]，
        ///                                                         尾部追加 _signError=1
        ///   下架      /product/tproduct/batchOffline              表单，product_ids[]
        ///   改价      /product/tproduct/batchEdit                 application/json
        ///
        ///   URL 带 __token、_bid、aid，_lid 取当前时间戳；成败由 JudgeWrite 判断。
        /// </summary>
        private async Task<JObject> PostInPageAsync(string path, string contentType, string bodyExpression, string bid = "ffa_goods")
        {
            // Waits for any engine init that is running, or starts one, before the page is used.
            await EnsureEngineAsync();
            if (string.IsNullOrWhiteSpace(_requestToken))
            {
                _requestToken = await ReadTokenFromPageAsync();
            }

            // _lid is left empty here and the page appends Date.now(). With token "abc" the URL
            // ends "&__token=abc&_bid=ffa_goods&aid=4272&_lid=" followed by the millisecond time.
            var url = $"{path}?appid=1&__token={_requestToken}&_bid={bid}&aid=4272&_lid=";
            // The body expression is placed as raw JavaScript and evaluated inside the page.
            // Callers therefore pass a script that yields the body, or a JSON string literal,
            // never plain text.
            var js = "(async function(){" +
                     $"const u={JsonConvert.SerializeObject(url)}+Date.now();" +
                     $"const r=await fetch(u,{{method:'POST',credentials:'include',headers:{{'content-type':'{contentType}'}},body:({bodyExpression})}});" +
                     "const t=await r.text();return JSON.stringify({http:r.status,text:t});})()";

            var wrapped = await EvalAsync(js);
            if (string.IsNullOrWhiteSpace(wrapped))
            {
                // An empty result returns an empty object. JudgeWrite then finds no code and
                // reports a failure.
                return new JObject();
            }

            JObject wrapper;
            // If the wrapper itself is not JSON, its text comes back under "raw" so JudgeWrite
            // reports it.
            try { wrapper = JObject.Parse(wrapped); } catch { return new JObject { ["raw"] = wrapped }; }
            var body = wrapper["text"]?.ToString() ?? "";
            // An empty body is read as {}. A body that is not JSON comes back as "raw" together
            // with the HTTP status.
            try { return JObject.Parse(body.Length == 0 ? "{}" : body); } catch { return new JObject { ["raw"] = body, ["http"] = wrapper["http"] }; }
        }

        /// <summary>把一组 product_id 组装成表单提交一样的 search 字符串。</summary>
        private static string FormIdsExpr(IEnumerable<string> ids)
        {
            // For ids ["1","2"] the page produces "product_ids%5B%5D=1&product_ids%5B%5D=2",
            // because URLSearchParams encodes the brackets.
            var arr = JsonConvert.SerializeObject(ids.ToArray());
            return "(function(){var p=new URLSearchParams();" + arr + ".forEach(function(id){p.append('product_ids[]',id);});return p.toString();})()";
        }

        /// <summary>把若干 (key, value) 组装成 search 字符串。</summary>
        private static string FormStringsExpr(params (string key, string value)[] pairs)
        {
            // For pairs ("a","1") and ("b","x y") the page produces "a=1&b=x+y".
            var arr = JsonConvert.SerializeObject(pairs.Select(p => new[] { p.key, p.value }).ToArray());
            return "(function(){var p=new URLSearchParams();" + arr + ".forEach(function(kv){p.append(kv[0],kv[1]);});return p.toString();})()";
        }

        #endregion

        private void BtnQuery_Click(object sender, RoutedEventArgs e) => _ = QueryAsync();

        private async Task QueryAsync()
        {
            await RunBusyAsync("查询中…", async () =>
            {
                // Math.Max turns a cleared status selection (-1) into 0. MaxPages is 0 when "all
                // pages" is ticked and 3 otherwise; the service decides what those values mean.
                var q = new DouyinProductAdminService.ListQuery
                {
                    Status = (DyProductStatusKind)Math.Max(0, CmbStatus.SelectedIndex),
                    Keyword = TxtKeyword.Text?.Trim() ?? "",
                    PriceMin = ParseDecimal(TxtPriceMin.Text),
                    PriceMax = ParseDecimal(TxtPriceMax.Text),
                    CreateFrom = DpFrom.SelectedDate,
                    CreateTo = DpTo.SelectedDate,
                    MaxPages = ChkAllPages.IsChecked == true ? 0 : 3
                };

                Log($"查询：状态={CmbStatus.Text} 关键词=「{q.Keyword}」"
                    + (q.PriceMin != null || q.PriceMax != null ? $" 价格={q.PriceMin}~{q.PriceMax}" : "")
                    + (q.CreateFrom != null || q.CreateTo != null ? $" 创建={q.CreateFrom:yyyy-MM-dd}~{q.CreateTo:yyyy-MM-dd}" : ""));

                var progress = new Progress<string>(s => Stage(s));
                var result = await DouyinProductAdminService.FetchAsync(_cookiePath, q, progress);
                // On failure the previous rows in _all are left as they were.
                if (!result.Ok)
                {
                    Log("查询失败：" + result.Error);
                    MessageBox.Show(result.Error, "抖店商品管理", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Stage("查询失败");
                    return;
                }

                _all.Clear();
                _all.AddRange(result.Rows);

                // 把已缓存的运费模板对应关系刷进新行里。
                var tplCache = GetRowTemplateCache();
                foreach (var r in _all)
                {
                    if (tplCache.TryGetValue(r.ProductId, out var tpl))
                    {
                        ApplyTemplate(r, tpl.Id, tpl.Name);
                    }
                }

                // The filter list is rebuilt before ApplyView so that the selected template is
                // checked against the new data.
                RebuildTemplateFilter();
                ApplyView();

                SetProgress(100, $"拉取完成：服务器共 {result.ServerTotal} 条，本次载入 {_all.Count} 条");
                Log($"载入 {_all.Count} 条（服务器 total={result.ServerTotal}）");
            });
        }

        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            // This resets to status index 0, unlike the constructor's 1, and does not query again;
            // it only applies the view to rows already loaded.
            CmbStatus.SelectedIndex = 0;
            TxtKeyword.Text = "";
            TxtPriceMin.Text = "";
            TxtPriceMax.Text = "";
            DpFrom.SelectedDate = null;
            DpTo.SelectedDate = null;
            ChkAllPages.IsChecked = true;
            ChkOnlyNoTemplate.IsChecked = false;
            CmbTemplateFilter.SelectedIndex = -1;
            ApplyView();
        }

        private static decimal? ParseDecimal(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // Parses with the current culture. "  12.5 " gives 12.5, and "abc" or blank input
            // gives null, which means no price bound.
            return decimal.TryParse(text.Trim(), out var v) ? v : null;
        }

        /// <summary>
        /// Only one filter applies at a time: "only without template" comes before any chosen
        /// template. The "(all templates)" entry has an empty Id, so choosing it filters nothing.
        /// </summary>
        private void ApplyView()
        {
            IEnumerable<DyProductRow> rows = _all;
            var onlyNoTpl = ChkOnlyNoTemplate.IsChecked == true;
            var templateId = (CmbTemplateFilter.SelectedItem as DyTemplateOption)?.Id;

            if (onlyNoTpl)
            {
                rows = rows.Where(r => string.IsNullOrWhiteSpace(r.TemplateId));
            }
            else if (!string.IsNullOrWhiteSpace(templateId))
            {
                rows = rows.Where(r => r.TemplateId == templateId);
            }

            var list = rows.ToList();
            // A new collection is built each time instead of editing _shown in place, and the grid
            // is pointed at it again.
            _shown = new ObservableCollection<DyProductRow>(list);
            GridProducts.ItemsSource = _shown;
            UpdateCounters();
        }

        private void BtnClearFilter_Click(object sender, RoutedEventArgs e)
        {
            ChkOnlyNoTemplate.IsChecked = false;
            CmbTemplateFilter.SelectedIndex = -1;
            ApplyView();
        }

        private void ChkOnlyNoTemplate_Changed(object sender, RoutedEventArgs e) => ApplyView();

        private void CmbTemplateFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded)
            {
                return;
            }

            ApplyView();
        }

        /// <summary>
        /// The first entry, with an empty Id, stands for all templates. The previous choice is kept
        /// by Id when it still exists, and the first entry is used otherwise.
        /// </summary>
        private void RebuildTemplateFilter()
        {
            var current = (CmbTemplateFilter.SelectedItem as DyTemplateOption)?.Id;
            var list = new List<DyTemplateOption>
            {
                new() { Id = "", Name = "（全部模板）", IsSystem = true }
            };

            // 优先用后台清单里的全集；没拉过清单就退回「当前数据里出现过的模板」。
            if (_templates.Count > 0)
            {
                list.AddRange(_templates);
            }
            else
            {
                foreach (var g in _all.Where(r => !string.IsNullOrWhiteSpace(r.TemplateId))
                                      .GroupBy(r => r.TemplateId)
                                      .OrderBy(g => g.Key))
                {
                    // Without a fetched template list, each template id found in the rows gets one
                    // entry, named after the first row that uses it and sorted by id.
                    list.Add(new DyTemplateOption { Id = g.Key, Name = g.First().TemplateName });
                }
            }

            CmbTemplateFilter.ItemsSource = list;
            var keep = list.FirstOrDefault(o => o.Id == (current ?? ""));
            CmbTemplateFilter.SelectedItem = keep ?? list[0];
        }

        #region 行选择（Shift 连选）
        // 在勾选列上 Shift+点击：把锚点行到当前行之间的勾选状态，
        // 统一设成当前行这次点击之后的状态。
        private int _anchorRow = -1;       // 最近一次不带 Shift 点击的行
        /// <summary>
        /// Stops a Shift range from starting again while one is being applied.
        /// </summary>
        private bool _inShiftBatch;        // 防止 Shift 连选时重入

        private void GridProducts_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not FrameworkElement source)
            {
                return;
            }

            var cell = FindParent<DataGridCell>(source);
            // Only clicks in the first column as displayed start range handling; clicks elsewhere
            // are left to the grid.
            if (cell == null || cell.Column?.DisplayIndex != 0)
            {
                return;
            }

            var row = DataGridRow.GetRowContainingElement(cell);
            if (row == null)
            {
                return;
            }

            // The index is the row's place in the grid's view, which a column sort reorders
            // without touching _shown; rows are read through that view (ShownAt).
            var rowIndex = row.GetIndex();
            // The index must fall inside the grid's current items before ShownAt is used.
            if (rowIndex < 0 || rowIndex >= GridProducts.Items.Count)
            {
                return;
            }

            var withShift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            if (!withShift)
            {
                // 普通点击：记下锚点，勾选交给复选框自己处理。
                _anchorRow = rowIndex;
                return;
            }

            // A Shift-click before any plain click on the tick column has no anchor, so it is left
            // to the check box.
            if (_anchorRow < 0 || _inShiftBatch)
            {
                return;
            }

            _inShiftBatch = true;
            try
            {
                var from = Math.Min(_anchorRow, rowIndex);
                var to = Math.Max(_anchorRow, rowIndex);
                // The whole range takes the state the clicked row is about to have. With the
                // anchor at 2 and Shift-click on an unticked row 5, rows 2 to 5 all become ticked.
                var value = !ShownAt(rowIndex).IsSelected;
                for (var i = from; i <= to; i++)
                {
                    ShownAt(i).IsSelected = value;
                }

                UpdateCounters();
            }
            finally
            {
                _inShiftBatch = false;
            }

            e.Handled = true;   // 已自行设好勾选，不再让复选框翻转一次
        }

        /// <summary>
        /// 工具按钮的「基准行」。优先取当前选中行，其次锚点，再退到列表里第一条
        /// 被勾选的行。
        /// </summary>
        private int GetAnchorIndex()
        {
            // The grid's own selected row comes first, and its index is looked up in the grid's
            // items.
            if (GridProducts.SelectedItem is DyProductRow picked)
            {
                var i = GridProducts.Items.IndexOf(picked);
                if (i >= 0)
                {
                    return i;
                }
            }
            if (_anchorRow >= 0 && _anchorRow < GridProducts.Items.Count)
            {
                return _anchorRow;
            }
            // The last resort is the first ticked row in view order; -1 means there is nothing to
            // use as the base row.
            for (var i = 0; i < GridProducts.Items.Count; i++)
            {
                if (ShownAt(i).IsSelected)
                {
                    return i;
                }
            }
            return -1;
        }

        private void BtnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Select all, clear and invert act on the visible rows only; rows hidden by a filter
            // keep their state.
            foreach (var r in _shown)
            {
                r.IsSelected = true;
            }
            UpdateCounters();
        }

        private void BtnClearSel_Click(object sender, RoutedEventArgs e)
        {
            foreach (var r in _shown)
            {
                r.IsSelected = false;
            }
            UpdateCounters();
        }

        private void BtnInvert_Click(object sender, RoutedEventArgs e)
        {
            foreach (var r in _shown)
            {
                r.IsSelected = !r.IsSelected;
            }
            UpdateCounters();
        }

        private void BtnSelectUp_Click(object sender, RoutedEventArgs e)
        {
            // Selecting up includes the base row, so base 3 selects rows 0 to 3.
            var baseIndex = GetAnchorIndex();
            if (baseIndex < 0)
            {
                MessageBox.Show("请先点击（或勾选）一行商品，再执行向上全选。", "抖店商品管理", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            for (var i = 0; i <= baseIndex; i++)
            {
                ShownAt(i).IsSelected = true;
            }
            UpdateCounters();
        }

        private void BtnSelectDown_Click(object sender, RoutedEventArgs e)
        {
            // Includes the base row: with 10 rows and base 3, rows 3 to 9 become ticked.
            var baseIndex = GetAnchorIndex();
            if (baseIndex < 0)
            {
                MessageBox.Show("请先点击（或勾选）一行商品，再执行向下全选。", "抖店商品管理", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            for (var i = baseIndex; i < GridProducts.Items.Count; i++)
            {
                ShownAt(i).IsSelected = true;
            }
            UpdateCounters();
        }

        /// <summary>The row at a place in the grid as shown, which a column sort may have reordered.</summary>
        private DyProductRow ShownAt(int index) => (DyProductRow)GridProducts.Items[index];

        /// <summary>
        /// Only visible ticked rows count, taken in _shown order; ticked rows that a filter hides
        /// are not sent.
        /// </summary>
        private List<DyProductRow> SelectedRows() => _shown.Where(x => x.IsSelected).ToList();

        #endregion

        #region 上架 / 下架

        private async void BtnOnline_Click(object sender, RoutedEventArgs e)
        {
            var picked = SelectedRows();
            if (picked.Count == 0)
            {
                MessageBox.Show("请先勾选商品。", "抖店商品管理");
                return;
            }

            // 「上架」只处理非售卖中的商品；已处于售卖中的跳过。
            var targets = picked.Where(r => !r.IsOnSale).ToList();
            if (targets.Count == 0)
            {
                MessageBox.Show($"勾选的 {picked.Count} 个商品都已是「售卖中」，无需上架。", "抖店商品管理");
                return;
            }

            var answer = MessageBox.Show($"要对 {targets.Count} 个商品执行「上架」？\n\n"
                                     + $"（勾选 {picked.Count} 个，其中 {picked.Count - targets.Count} 个已在售自动跳过）",
                "批量上架", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes)
            {
                return;
            }

            await RunBusyAsync("批量上架中…", async () =>
            {
                var succ = 0;
                var fail = new List<string>();

                for (var i = 0; i < targets.Count; i++)
                {
                    var row = targets[i];
                    // Progress is shown before each request: with 4 targets it reads 0, 25, 50 and
                    // 75%, and 100% at the end.
                    SetProgress(i * 100.0 / targets.Count, $"上架 {i + 1}/{targets.Count}（成功 {succ}，失败 {fail.Count}）");

                    // Each product goes in its own request. The form string from FormIdsExpr is
                    // parsed again so that "&_signError=1" can be appended at the end.
                    var json = await PostInPageAsync(
                        "/product/tproduct/batchLaunchProduct",
                        "application/x-www-form-urlencoded",
                        "(function(){var p=new URLSearchParams(" + FormIdsExpr(new[] { row.ProductId }) + ");return p.toString()+'&_signError=1';})()");
                    var (good, msg) = JudgeWrite(json);
                    if (good)
                    {
                        succ++;
                        // Only the local row is updated on success; no re-query is made, so the
                        // row stays visible even under a status filter it no longer matches.
                        row.IsOnSale = true;
                        row.StatusText = "售卖中";
                    }
                    else
                    {
                        fail.Add($"{row.ProductId}: {msg}");
                    }

                    // 风控一拦就停，避免刷屏
                    if (!good && msg.Contains("10001010A"))
                    {
                        // The loop stops at the first 10001010A failure; the remaining targets are
                        // not tried and are not counted as failures.
                        Stage("被风控拦下，已中止");
                        break;
                    }

                    // The pause runs after every product except one that stops the loop.
                    await Task.Delay(300);   // 抖店接口限速，别打太快
                }

                Log($"批量上架完成：成功 {succ}，失败 {fail.Count}");
                foreach (var f in fail.Take(10)) Log("  失败 " + f);
                // The hint is logged only when a stop was caused by the risk code.
                if (fail.Any(f => f.Contains("10001010A")))
                {
                    Log("提示：平台风控拦截（10001010A）——请点右上角「打开抖店后台」在网页里操作，或隔几分钟再试");
                }

                SetProgress(100, $"上架完成：成功 {succ} / {targets.Count}，失败 {fail.Count}");
                MessageBox.Show($"上架完成：成功 {succ}，失败 {fail.Count}"
                                + (fail.Count > 0 ? "\n\n" + string.Join("\n", fail.Take(5)) : ""),
                    "抖店商品管理", MessageBoxButton.OK, fail.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            });
        }

        private async void BtnOffline_Click(object sender, RoutedEventArgs e)
        {
            var picked = SelectedRows();
            if (picked.Count == 0)
            {
                MessageBox.Show("请先勾选商品。", "抖店商品管理");
                return;
            }

            // Only rows on sale are sent to be taken down.
            var targets = picked.Where(r => r.IsOnSale).ToList();
            if (targets.Count == 0)
            {
                MessageBox.Show($"勾选的 {picked.Count} 个商品都不是「售卖中」，无需下架。", "抖店商品管理");
                return;
            }

            var answer = MessageBox.Show($"要对 {targets.Count} 个商品执行「下架」？\n\n"
                                     + $"（勾选 {picked.Count} 个，其中 {picked.Count - targets.Count} 个非在售自动跳过）",
                "批量下架", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (answer != MessageBoxResult.Yes)
            {
                return;
            }

            await RunBusyAsync("批量下架中…", async () =>
            {
                var succ = 0;
                var fail = new List<string>();

                for (var i = 0; i < targets.Count; i++)
                {
                    var row = targets[i];
                    SetProgress(i * 100.0 / targets.Count, $"下架 {i + 1}/{targets.Count}（成功 {succ}，失败 {fail.Count}）");

                    // This uses the plain form body with no extra suffix, one product per request.
                    var json = await PostInPageAsync(
                        "/product/tproduct/batchOffline",
                        "application/x-www-form-urlencoded",
                        FormIdsExpr(new[] { row.ProductId }));
                    var (good, msg) = JudgeWrite(json);
                    if (good)
                    {
                        succ++;
                        row.IsOnSale = false;
                        row.StatusText = "已下架";
                    }
                    else
                    {
                        fail.Add($"{row.ProductId}: {msg}");
                    }

                    // As with listing, a 10001010A failure stops the run at once.
                    if (!good && msg.Contains("10001010A"))
                    {
                        Stage("被风控拦下，已中止");
                        break;
                    }

                    await Task.Delay(300);   // 限速
                }

                Log($"批量下架完成：成功 {succ}，失败 {fail.Count}");
                foreach (var f in fail.Take(10)) Log("  失败 " + f);
                if (fail.Any(f => f.Contains("10001010A")))
                {
                    Log("提示：平台风控拦截（10001010A）——请点右上角「打开抖店后台」在网页里操作，或隔几分钟再试");
                }

                SetProgress(100, $"下架完成：成功 {succ} / {targets.Count}，失败 {fail.Count}");
                MessageBox.Show($"下架完成：成功 {succ}，失败 {fail.Count}"
                                + (fail.Count > 0 ? "\n\n" + string.Join("\n", fail.Take(5)) : ""),
                    "抖店商品管理", MessageBoxButton.OK, fail.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            });
        }

        /// <summary>
        /// 判断一次写操作到底成没成功。
        /// 顶层状态码依次看 code、errno、st；另外 data[] 里的每一项也可能单独带
        /// code / msg，顶层为 0 不代表每一条都成了。
        /// </summary>
        private static (bool ok, string msg) JudgeWrite(JObject json)
        {
            // Checks the response in this order: a null response, a "raw" text that is not JSON,
            // the top-level status, and then any failed item in data[].
            if (json == null)
            {
                return (false, "空响应");
            }

            var raw = json["raw"]?.ToString();
            if (!string.IsNullOrWhiteSpace(raw))
            {
                // 返回不是 JSON
                return (false, raw.Contains("10001010A") ? "10001010A 当前环境存在风险" : (raw.Length > 120 ? raw.Substring(0, 120) : raw));
            }

            // The first of code, errno and st that is present is used. {"errno":0} counts as "0",
            // while a response with none of the three gives "" and fails below.
            var top = json["code"]?.ToString() ?? json["errno"]?.ToString() ?? json["st"]?.ToString() ?? "";
            var msg = json["msg"]?.ToString() ?? "";
            // The risk case is reported with a fixed message so the callers' Contains("10001010A")
            // checks find it.
            if (top.Contains("10001010A") || msg.Contains("当前环境存在风险"))
            {
                return (false, "10001010A 当前环境存在风险");
            }
            // Any code other than "0" fails, with the server message or "code=<value>" when there
            // is no message.
            if (top != "0")
            {
                return (false, string.IsNullOrWhiteSpace(msg) ? "code=" + top : msg);
            }

            // 顶层 0 也不代表每个商品都成了，data[] 里还会带单条的结果
            if (json["data"] is JArray data && data.Count > 0)
            {
                // An item without a code counts as success. For
                // {"code":0,"data":[{"code":0},{"code":1,"msg":"x"}]} the result is (false, "x").
                var bad = data.OfType<JObject>().FirstOrDefault(x => (x["code"]?.ToString() ?? "0") != "0");
                if (bad != null)
                {
                    return (false, bad["msg"]?.ToString() ?? $"code={bad["code"]}");
                }
            }

            return (true, msg);
        }

        #endregion

        #region 批量改价

        private async void BtnPrice_Click(object sender, RoutedEventArgs e)
        {
            var rows = SelectedRows();
            if (rows.Count == 0)
            {
                MessageBox.Show("请先勾选商品。", "抖店商品管理");
                return;
            }

            // The dialog returns null when cancelled, which ends the action.
            var price = DouyinSimpleInputDialog.Prompt(Window.GetWindow(this), "批量改价",
                $"将对勾选的 {rows.Count} 个商品统一设置新售价（元）。\n\n"
                + "注意：抖店的批量改价接口有风控（10001010A），失败时请用「打开抖店后台」在网页里改。",
                "99.00");
            if (price == null)
            {
                return;
            }

            // Parses with the current culture and rejects zero, negative and unreadable prices
            // before any request is sent.
            if (!decimal.TryParse(price.Trim(), out var newPrice) || newPrice <= 0)
            {
                MessageBox.Show("价格要大于 0。", "批量改价");
                return;
            }

            await RunBusyAsync("批量改价中…", async () =>
            {
                // The price is sent in hundredths. Math.Round on a decimal rounds halves to even,
                // so 12.345 gives 1234 and 12.355 gives 1236.
                var fen = (long)Math.Round(newPrice * 100);
                var succ = 0;
                var fail = new List<string>();
                var blocked = false;

                for (var i = 0; i < rows.Count; i++)
                {
                    var row = rows[i];
                    SetProgress(i * 100.0 / rows.Count, $"改价 {i + 1}/{rows.Count}（成功 {succ}，失败 {fail.Count}）");

                    // One product per request, each with the same price.
                    var payload = JsonConvert.SerializeObject(new
                    {
                        ids = new[] { row.ProductId },
                        type = "modify_price",
                        products = new[] { new { product_id = row.ProductId, price = fen } }
                    });

                    // The JSON is serialized a second time so that it becomes a JavaScript string
                    // literal, which fetch then sends as the JSON text.
                    var json = await PostInPageAsync(
                        "/product/tproduct/batchEdit",
                        "application/json",
                        JsonConvert.SerializeObject(payload));
                    var (good, msg) = JudgeWrite(json);
                    if (good)
                    {
                        succ++;
                        // Both price bounds of the local row are set to the new price, without a
                        // re-query.
                        row.PriceLower = newPrice;
                        row.PriceHigher = newPrice;
                    }
                    else
                    {
                        fail.Add($"{row.ProductId}: {msg}");
                        // 风控拦截：后面的商品打不通，没必要白刷了
                        if (msg.Contains("10001010A"))
                        {
                            // Here only the risk code stops the loop; other failures continue with
                            // the next product.
                            blocked = true;
                            break;
                        }
                    }

                    await Task.Delay(400);
                }

                Log($"批量改价完成：成功 {succ}，失败 {fail.Count}" + (blocked ? "（被风控中止）" : ""));
                foreach (var f in fail.Take(10)) Log("  失败 " + f);

                SetProgress(100, $"改价完成：成功 {succ} / {rows.Count}，失败 {fail.Count}");
                if (blocked)
                {
                    Log("改价接口被风控拦截（10001010A）：改价请走「打开抖店后台」里的批量改价，其余功能（上下架/换运费模板）不受影响。");
                    var go = MessageBox.Show(
                        "抖店把「批量改价」接口拦了（10001010A 当前环境存在风险）。\n\n"
                        + "上下架、换运费模板都能正常用，只有改价这一步要去后台网页做。\n\n"
                        + "现在打开抖店后台的商品管理页？",
                        "改价被平台拦截", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (go == MessageBoxResult.Yes)
                    {
                        // Opens the backend window directly, the same way the button does.
                        BtnOpenBackend_Click(this, new RoutedEventArgs());
                    }
                }
                else
                {
                    MessageBox.Show($"改价完成：成功 {succ}，失败 {fail.Count}"
                                    + (fail.Count > 0 ? "\n\n" + string.Join("\n", fail.Take(5)) : ""),
                        "抖店商品管理", MessageBoxButton.OK, fail.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
                }
            });
        }

        #endregion

        #region 同步运费模板（商品 ↔ 模板对应关系）

        private async void BtnSyncTemplate_Click(object sender, RoutedEventArgs e)
        {
            // Two steps: the template list, whose failure is only logged, and then the
            // product-to-template map, whose failure ends the sync.
            await RunBusyAsync("读商品运费模板…", async () =>
            {
                // 1) 模板清单（模板列表下拉用）
                var tplRes = await DouyinFreightTemplateService.FetchAsync(_cookiePath);
                if (tplRes.Ok)
                {
                    // The list is replaced only on success; after a failure the old list stays in
                    // use.
                    _templates.Clear();
                    _templates.AddRange(tplRes.Templates);
                    _templateLoaded = true;
                    Log($"模板清单 {_templates.Count} 个：" + string.Join("、", _templates.Select(t => t.Name)));
                }
                else
                {
                    Log("模板清单读取失败：" + tplRes.Error);
                }

                // 2) item→template 对应关系
                var mapRes = await DouyinProductAdminService.FetchTemplateMapAsync(
                    _cookiePath, null, new Progress<string>(s => Stage(s)));
                if (!mapRes.Ok)
                {
                    Log("商品模板对应关系读取失败：" + mapRes.Error);
                    MessageBox.Show(mapRes.Error, "同步运费模板", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Stage("同步失败");
                    return;
                }

                var hit = 0;
                // The cache is rebuilt only from rows loaded now; products that are mapped but not
                // loaded are not cached.
                _templateCache.Clear();
                foreach (var row in _all)
                {
                    if (mapRes.Map.TryGetValue(row.ProductId, out var tpl))
                    {
                        // Item1 is the template id and Item2 its name, stored in the cache in the
                        // same order.
                        ApplyTemplate(row, tpl.Item1, tpl.Item2);
                        _templateCache[row.ProductId] = tpl;
                        hit++;
                    }
                }

                RebuildTemplateFilter();
                ApplyView();

                Stage($"已同步 {hit} 个商品的运费模板");
                Log($"已同步 {hit}/{_all.Count} 个商品的运费模板");
            });
        }

        /// <summary>商品 ID → 运费模板（id, 名称）的缓存。</summary>
        private Dictionary<string, (string Id, string Name)> GetRowTemplateCache() => _templateCache;

        private static void ApplyTemplate(DyProductRow row, string id, string name)
        {
            row.TemplateId = id;
            row.TemplateName = name;
            // The row's display text is refreshed after both fields are set, since it reads both.
            row.RefreshTemplateText();
        }

        #endregion

        #region 批量换运费模板

        private async void BtnBindTemplate_Click(object sender, RoutedEventArgs e)
        {
            var rows = SelectedRows();
            if (rows.Count == 0)
            {
                MessageBox.Show("请先勾选商品。", "抖店商品管理");
                return;
            }

            // 模板清单：先复用已经读过的，没有才去拉。
            if (!_templateLoaded || _templates.Count == 0)
            {
                // This fetch runs before RunBusyAsync, so the list is ready for the picker dialog.
                var tplRes = await DouyinFreightTemplateService.FetchAsync(_cookiePath);
                if (!tplRes.Ok)
                {
                    MessageBox.Show(tplRes.Error, "换运费模板", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                _templates.Clear();
                _templates.AddRange(tplRes.Templates);
                _templateLoaded = true;
            }

            var pick = DouyinTemplatePickDialog.Pick(Window.GetWindow(this), rows, _templates);
            if (pick == null)
            {
                return;
            }

            // Rows already bound to the chosen template are skipped; comparing by Id means an
            // empty Id matches rows that have no template.
            var targets = rows.Where(r => r.TemplateId != pick.Id).ToList();
            if (targets.Count == 0)
            {
                MessageBox.Show("勾选的商品都已经绑这个模板了，无需处理。", "换运费模板");
                return;
            }

            await RunBusyAsync("换运费模板中…", async () =>
            {
                Log($"换模板：{pick.Name}（{pick.Id}），目标 {targets.Count} 个（跳过已匹配 {rows.Count - targets.Count} 个）");

                // All targets go to the service in one call, which reports successes, failures and
                // progress.
                var result = await DouyinProductAdminService.BindTemplateAsync(
                    _cookiePath,
                    targets.Select(r => r.ProductId).ToList(),
                    pick.Id,
                    new Progress<string>(s => Stage(s)));

                // A failure of the whole call leaves every row unchanged.
                if (!result.Ok)
                {
                    Log("换模板失败：" + result.Error);
                    MessageBox.Show(result.Error, "换运费模板", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // 成功的那批行直接落新模板，不用再全量刷一遍
                var okRows = new HashSet<string>(result.SuccessIds, StringComparer.Ordinal);
                // Only ids the service reports as successful get the new template locally and in
                // the cache, so a later re-query keeps it.
                foreach (var row in targets)
                {
                    if (okRows.Contains(row.ProductId))
                    {
                        ApplyTemplate(row, pick.Id, pick.Name);
                        _templateCache[row.ProductId] = (pick.Id, pick.Name);
                    }
                }

                // Only the view is applied again, so changed rows may leave a template filter; the
                // filter list itself is not rebuilt.
                ApplyView();

                Stage($"换模板完成：成功 {result.SuccessCount}，失败 {result.FailCount}");
                Log($"换模板完成：成功 {result.SuccessCount}，失败 {result.FailCount}");
                foreach (var f in result.Failures.Take(10)) Log($"  失败 {f.Key}: {f.Value}");

                MessageBox.Show($"换模板完成：成功 {result.SuccessCount}，失败 {result.FailCount}"
                                + (result.FailCount > 0 ? "\n\n" + string.Join("\n", result.Failures.Take(5).Select(kv => $"{kv.Key}: {kv.Value}")) : ""),
                    "换运费模板", MessageBoxButton.OK, result.FailCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            });
        }

        #endregion

        #region 其他

        private void BtnOpenBackend_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 在应用内独立窗口里打开抖店后台
                var win = new BrowserWindow(_cookiePath, BackendListUrl, _shopName + " - 抖店商品管理", false, "", true, _shopName)
                {
                    Owner = Window.GetWindow(this)
                };
                win.Show();
            }
            catch (Exception ex)
            {
                // Any error while creating or showing the window is shown to the user instead of
                // being thrown.
                MessageBox.Show(ex.Message, "打开抖店后台");
            }
        }

        #endregion
    }
}
