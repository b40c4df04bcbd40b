/*
 * Settings page that copies the service's Settings object into its controls when built, then
 * copies the controls back and persists them on save. Saving happens when the Save-and-close
 * button is clicked, when the host window is closing, and after a successful Alipay web login.
 * Loading and saving use matching mappings, such as "global" or "shop" for dedupe mode and combo
 * index 1 for fail-open, so a value survives a round trip. Numeric boxes go through ToCount or
 * ToDropCount so that an emptied box never reaches the settings as NaN.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using ModernWpf.Controls;
using KuaishouUploader.Services;

namespace KuaishouUploader.Views;

public partial class SettingsPage : System.Windows.Controls.Page
{
    /// <summary>
    /// The service owns the Settings object; this page changes its fields in place and then asks
    /// the service to persist them.
    /// </summary>
    private readonly UploadSettingsService _settingsService;

    public SettingsPage(UploadSettingsService settingsService)
    {
        _settingsService = settingsService;
        // Must run before LoadCurrentSettings, because the named controls it fills are created
        // here.
        InitializeComponent();
        LoadCurrentSettings();

        // The host window can only be found once the page is in a window's tree, so the Closing
        // hook is attached on Loaded rather than here.
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Builds its own settings service when none is passed in.
    /// </summary>
    public SettingsPage() : this(new UploadSettingsService())
    {
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // 窗口关闭前自动保存设置
        var window = Window.GetWindow(this);
        if (window != null)
        {
            // Saves whatever the controls currently hold, so closing the window by any route keeps
            // the edits.
            window.Closing += (s, args) => SaveSettings();
        }
    }

    private void LoadCurrentSettings()
    {
        var settings = _settingsService.Settings;

        AlipayAccountBox.Text   = settings.AlipayAccount ?? "";
        AlipayCookieBox.Text    = settings.AlipayCookie ?? "";
        // Any other value, null included, selects per-shop dedupe.
        if (settings.DedupeMode == "global")
            DedupeGlobal.IsChecked = true;
        else
            DedupeShop.IsChecked = true;
        AutoStopCountBox.Value  = settings.AutoStopCount;
        AutoDedupOnImportCb.IsChecked = settings.AutoDedupOnImport;
        PersistProductListCb.IsChecked = settings.PersistProductList;
        if (MultiShopAssignment.IsSingleShopMode(settings.MultiShopAssignMode))
            AssignSingleShopRb.IsChecked = true;
        else
            AssignAllShopsRb.IsChecked = true;

        ZhipuApiKeyBox.Text     = settings.ZhipuApiKeys ?? "";
        NvidiaApiKeyBox.Text    = settings.NvidiaApiKeys ?? "";
        BrandCheckEnabledCb.IsChecked = settings.BrandCheckEnabled;
        AiTitleOptimizeCb.IsChecked    = settings.AiTitleOptimizeEnabled;

        // Picks the first combo item whose text contains the saved model id; when none matches, or
        // no model is saved, the selection set in XAML stays.
        if (!string.IsNullOrEmpty(settings.BrandCheckModel))
        {
            for (int i = 0; i < BrandCheckModelCombo.Items.Count; i++)
            {
                if (BrandCheckModelCombo.Items[i] is ComboBoxItem item &&
                    item.Content?.ToString()?.Contains(settings.BrandCheckModel) == true)
                {
                    BrandCheckModelCombo.SelectedIndex = i;
                    break;
                }
            }
        }
        // Index 1 is fail-open and index 0 is not; SaveSettings reads the index back the same way.
        BrandCheckStrategyCombo.SelectedIndex = settings.BrandCheckFailOpen ? 1 : 0;
        BrandCheckTimeoutBox.Value  = settings.BrandCheckTimeoutSeconds;
        BrandCheckMaxRetriesBox.Value = settings.BrandCheckMaxRetries;
        BrandCheckCooldownBox.Value = settings.BrandCheckKeyCooldownSeconds;
        BrandCheckFailureThresholdBox.Value = settings.BrandCheckKeyFailureDisableThreshold;

        ConcurrencyBox.Value        = settings.Concurrency;
        PerProductTimeoutBox.Value  = settings.PerProductTimeout;
        RetryOnFailCb.IsChecked     = settings.RetryOnFail;
        SkipUploadedCb.IsChecked    = settings.SkipUploaded;

        EnableThreeFourMainImageCb.IsChecked = settings.EnableThreeFourMainImage;
        DropMainFirstBox.Value = settings.DropMainFirst;
        DropMainLastBox.Value = settings.DropMainLast;
        DropDetailFirstBox.Value = settings.DropDetailFirst;
        DropDetailLastBox.Value = settings.DropDetailLast;
        // Runs after the four drop boxes are filled so the hint shows the loaded values.
        UpdateDropImageHint();

        NoSevenDayReturnCb.IsChecked = settings.NoSevenDayReturn;
        PriceTail99Cb.IsChecked      = settings.PriceTail99;

        TitlePrefixBox.Text     = settings.TitlePrefix ?? "";
        FilterKeywordsBox.Text  = settings.FilterKeywords ?? "";
    }

    private void SaveSettings()
    {
        var settings = _settingsService.Settings;

        settings.AlipayAccount = AlipayAccountBox.Text?.Trim() ?? "";
        settings.AlipayCookie  = AlipayCookieBox.Text?.Trim() ?? "";
        // An unset radio button counts as unchecked, which saves "shop".
        settings.DedupeMode    = (DedupeGlobal.IsChecked ?? false) ? "global" : "shop";
        settings.AutoStopCount = ToCount(AutoStopCountBox.Value, settings.AutoStopCount);
        settings.AutoDedupOnImport = AutoDedupOnImportCb.IsChecked ?? false;
        settings.PersistProductList = PersistProductListCb.IsChecked ?? false;
        settings.MultiShopAssignMode = (AssignSingleShopRb.IsChecked ?? false) ? MultiShopAssignment.ModeSingle : MultiShopAssignment.ModeAll;
        settings.ZhipuApiKeys   = ZhipuApiKeyBox.Text?.Trim() ?? "";
        settings.NvidiaApiKeys  = NvidiaApiKeyBox.Text?.Trim() ?? "";
        settings.BrandCheckEnabled    = BrandCheckEnabledCb.IsChecked ?? false;
        settings.AiTitleOptimizeEnabled = AiTitleOptimizeCb.IsChecked ?? false;

        // Maps the shown item text back to a model id by substring. When nothing is selected or no
        // keyword matches, the previous model stays, and the item text must contain these ids for
        // LoadCurrentSettings to reselect it.
        if (BrandCheckModelCombo.SelectedItem is ComboBoxItem modelItem)
        {
            var content = modelItem.Content?.ToString() ?? "";
            if (content.Contains("qwen"))
                settings.BrandCheckModel = "qwen/qwen3.5-122b-a10b";
            else if (content.Contains("glm-4.6v"))
                settings.BrandCheckModel = "glm-4.6v-flash";
            else if (content.Contains("glm-4-flash"))
                settings.BrandCheckModel = "glm-4-flash";
        }

        settings.BrandCheckFailOpen      = BrandCheckStrategyCombo.SelectedIndex == 1;
        // No range check here; a fractional value is truncated toward zero, so 2.7 saves as 2.
        settings.BrandCheckTimeoutSeconds = ToCount(BrandCheckTimeoutBox.Value, settings.BrandCheckTimeoutSeconds);
        settings.BrandCheckMaxRetries     = ToCount(BrandCheckMaxRetriesBox.Value, settings.BrandCheckMaxRetries);
        settings.BrandCheckKeyCooldownSeconds = ToCount(BrandCheckCooldownBox.Value, settings.BrandCheckKeyCooldownSeconds);
        settings.BrandCheckKeyFailureDisableThreshold = ToCount(BrandCheckFailureThresholdBox.Value, settings.BrandCheckKeyFailureDisableThreshold);

        settings.Concurrency        = ToCount(ConcurrencyBox.Value, settings.Concurrency);
        settings.PerProductTimeout  = ToCount(PerProductTimeoutBox.Value, settings.PerProductTimeout);
        settings.RetryOnFail        = RetryOnFailCb.IsChecked ?? false;
        settings.SkipUploaded       = SkipUploadedCb.IsChecked ?? false;

        settings.EnableThreeFourMainImage = EnableThreeFourMainImageCb.IsChecked ?? false;
        // Unlike the counts above, an emptied drop box saves 0 rather than the old value.
        settings.DropMainFirst = ToDropCount(DropMainFirstBox.Value);
        settings.DropMainLast = ToDropCount(DropMainLastBox.Value);
        settings.DropDetailFirst = ToDropCount(DropDetailFirstBox.Value);
        settings.DropDetailLast = ToDropCount(DropDetailLastBox.Value);

        settings.NoSevenDayReturn   = NoSevenDayReturnCb.IsChecked ?? false;
        settings.PriceTail99        = PriceTail99Cb.IsChecked ?? false;

        settings.TitlePrefix    = TitlePrefixBox.Text?.Trim() ?? "";
        settings.FilterKeywords = FilterKeywordsBox.Text?.Trim() ?? "";

        _settingsService.SaveSettings();
    }

    private void SaveAndClose_Click(object sender, RoutedEventArgs e)
    {
        SaveSettings();
        // Closing fires the Closing handler hooked in OnLoaded, so the settings are saved a second
        // time.
        Window.GetWindow(this)?.Close();
    }

    private void DropImageCount_Changed(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        // Keeps the hint in step while the user edits any of the four drop counts.
        UpdateDropImageHint();
    }

    /// <summary>
    /// An emptied box (NaN) keeps the saved value: cast to int, NaN would save as int.MinValue.
    /// </summary>
    private static int ToCount(double value, int saved) => double.IsNaN(value) ? saved : (int)value;

    /// <summary>
    /// Rounds with Math.Round's default to-even rule and clamps to 0..20: 2.5 gives 2, 3.5 gives 4,
    /// 25 gives 20, -3 gives 0, and NaN gives 0.
    /// </summary>
    private static int ToDropCount(double value)
    {
        if (double.IsNaN(value))
            return 0;
        return Math.Clamp((int)Math.Round(value), 0, 20);
    }

    private void UpdateDropImageHint()
    {
        // Nothing is updated while the hint text block is null.
        if (DropImageHint == null)
            return;

        var mainHint = BuildImageDropHint(ReadDropCount(DropMainFirstBox), ReadDropCount(DropMainLastBox));
        var detailHint = BuildImageDropHint(ReadDropCount(DropDetailFirstBox), ReadDropCount(DropDetailLastBox));
        var parts = new List<string>();

        if (mainHint.Length > 0)
            parts.Add($"主图去{mainHint}");
        if (detailHint.Length > 0)
            parts.Add($"详情图去{detailHint}");

        // Parts are joined with a full-width semicolon; for example main first 2 with no detail
        // drops gives a single part for the main images followed by the fixed note on the
        // five-image limit.
        DropImageHint.Text = parts.Count == 0
            ? "当前不去任何图片。"
            : $"当前：{string.Join("；", parts)}（主图最多 5 张、详情图最多 5 张参与判断，并保留最低张数）。";
    }

    internal static int ReadDropCount(NumberBox? box)
    {
        // A missing box counts as 0, like an empty one.
        return box == null ? 0 : ToDropCount(box.Value);
    }

    /// <summary>
    /// For example (2, 1) gives both parts, (0, 3) only the last part, and (0, 0) an empty string,
    /// which the caller leaves out.
    /// </summary>
    internal static string BuildImageDropHint(int first, int last)
    {
        if (first > 0 && last > 0)
            return $"前 {first} 张、后 {last} 张";
        if (first > 0)
            return $"前 {first} 张";
        if (last > 0)
            return $"后 {last} 张";
        return "";
    }

    private void AlipayWebLogin_Click(object sender, RoutedEventArgs e)
    {
        // Starts the login with the account typed in the box, and the dialog is owned by this
        // page's window.
        var loginWindow = new AlipayLoginWindow(AlipayAccountBox.Text?.Trim() ?? "")
        {
            Owner = Window.GetWindow(this)
        };
        // Only a true dialog result copies anything back; a cancelled or closed dialog leaves the
        // fields alone.
        if (loginWindow.ShowDialog() == true)
        {
            // A blank returned name keeps the typed account, while the cookie is always replaced.
            if (!string.IsNullOrWhiteSpace(loginWindow.AccountName))
                AlipayAccountBox.Text = loginWindow.AccountName;
            AlipayCookieBox.Text = loginWindow.CookieHeader;
            // Saves at once so the new cookie is kept even if the window is not closed through
            // Save.
            SaveSettings();
            MessageBox.Show("支付宝 Cookie 已保存", "支付宝登录", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
