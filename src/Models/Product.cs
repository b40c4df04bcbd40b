/*
 * Holds one product row for a data-bound table and turns its raw fields into display text, colors
 * and state flags. Each backing field becomes an observable property through the toolkit's source
 * generator. Derived properties such as StatusColor or EstPriceText have no storage of their own
 * and are recomputed on every read. The partial change hooks at the end re-raise them when the
 * fields they read change. Everything about upload state is inferred from keywords found in the
 * free-text Status, not from a separate enum.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace KuaishouUploader.Models;

/// <summary>
/// 商品数据模型
/// </summary>
public partial class Product : ObservableObject
{
    [ObservableProperty]
    private int _rowIndex;

    [ObservableProperty]
    private string _sourceId = "";

    [ObservableProperty]
    private string _productId = "";

    [ObservableProperty]
    private string _articleNo = "";

    [ObservableProperty]
    private string _title = "";

    [ObservableProperty]
    private decimal _price;

    [ObservableProperty]
    private decimal _priceLow;

    [ObservableProperty]
    private decimal _priceHigh;

    [ObservableProperty]
    private decimal _promotionPrice;

    /// <summary>
    /// Stock starts at 999 when no value is supplied.
    /// </summary>
    [ObservableProperty]
    private int _stock = 999;

    [ObservableProperty]
    private List<string> _images = new();

    [ObservableProperty]
    private List<string> _detailImages = new();

    [ObservableProperty]
    private string _skusJson = "";

    [ObservableProperty]
    private string _rawJson = "";

    /// <summary>
    /// Status is the only source for IsUploaded, IsFailed, IsUploading and IsSkipped, so any text
    /// written here must contain the expected keywords to be classified.
    /// </summary>
    [ObservableProperty]
    private string _status = "待上货";

    [ObservableProperty]
    private bool _isSelected = true;

    [ObservableProperty]
    private int _progressPercent;

    [ObservableProperty]
    private string _filePath = "";

    [ObservableProperty]
    private string _targetShop = "";

    [ObservableProperty]
    private string _jstSpuId = "";

    [ObservableProperty]
    private string _xhsProductId = "";

    [ObservableProperty]
    private string _douyinProductId = "";

    [ObservableProperty]
    private string _errorMessage = "";

    [ObservableProperty]
    private string _uploadDuration = "";

    [ObservableProperty]
    private string _progressText = "";

    [ObservableProperty]
    private string _brandCheckResult = "";

    /// <summary>
    /// The default label lacks the keyword checked by IsAiMainSource, so a new product shows the
    /// plain label colors.
    /// </summary>
    [ObservableProperty]
    private string _sourceLabel = "普通货源";

    [ObservableProperty]
    private string _sourceUrl = "";

    [ObservableProperty]
    private bool _priceAuditBad;

    [ObservableProperty]
    private string _priceAuditNote = "";

    /// <summary>
    /// Returns an empty string when there are no images, so callers never index an empty list.
    /// </summary>
    public string MainImageUrl => Images.Count > 0 ? Images[0] : "";

    public string SourceUrlText
    {
        get
        {
            // An explicit SourceUrl wins; otherwise a URL is rebuilt from the id and file path.
            if (!string.IsNullOrWhiteSpace(SourceUrl)) return SourceUrl;
            return BuildSourceUrlFromId(SourceId, FilePath);
        }
    }

    /// <summary>
    /// Returns an empty string unless the trimmed id is non-blank and all digits. For example, "
    /// 12345 " with a file path containing 淘 yields the Taobao item URL for 12345; any other path
    /// yields the 1688 offer URL.
    /// </summary>
    public static string BuildSourceUrlFromId(string sourceId, string filePath)
    {
        var id = (sourceId ?? "").Trim();
        if (string.IsNullOrWhiteSpace(id) || !id.All(char.IsDigit)) return "";
        var path = (filePath ?? "").Replace('\\', '/');
        if (path.Contains("淘")) return $"https://item.taobao.com/item.htm?id={id}";
        return $"https://detail.1688.com/offer/{id}.html";
    }

    /// <summary>
    /// Null text is treated as empty and the match ignores case, so a null Status simply matches
    /// nothing.
    /// </summary>
    private static bool ContainsAny(string? text, params string[] values)
    {
        var source = text ?? "";
        return values.Any(value => source.Contains(value, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// These four flags are checked independently, so a status containing keywords from two groups
    /// can set two flags at once.
    /// </summary>
    public bool IsUploaded => ContainsAny(Status, "成功", "已完成");
    public bool IsFailed => ContainsAny(Status, "失败", "错误");
    public bool IsUploading => ContainsAny(Status, "上传中", "处理中", "等待中");
    public bool IsSkipped => ContainsAny(Status, "跳过", "去重");
    public bool IsAiMainSource => (SourceLabel ?? "").Contains("已生图");

    public string SourceLabelColor => IsAiMainSource ? "#6B4FD8" : "#8A92A6";
    public string SourceLabelBg => IsAiMainSource ? "#F1EDFB" : "#F1F4F8";

    /// <summary>
    /// 是否有价格审计备注
    /// </summary>
    public bool HasPriceAuditNote => !string.IsNullOrWhiteSpace(PriceAuditNote);

    /// <summary>
    /// 主图列预估售价。有多 SKU 价区间时显示 ¥下限~¥上限。
    /// </summary>
    public string EstPriceText
    {
        get
        {
            // A zero bound falls back to Price. For example, Price 10, PriceLow 0 and PriceHigh 20
            // give a range from 10 to 20.
            var lo = PriceLow > 0 ? PriceLow : Price;
            var hi = PriceHigh > 0 ? PriceHigh : Price;
            // A range is shown only when the bounds differ and the lower one is positive;
            // otherwise the single Price is formatted by DyPricePreview.
            if (hi > lo && lo > 0)
            {
                var elo = DyPricePreview.Calc(lo);
                var ehi = DyPricePreview.Calc(hi);
                // If the preview cannot compute either end, a dash is shown instead of a partial
                // range.
                if (elo == null || ehi == null) return "-";
                // Two different source prices may map to the same selling price, in which case a
                // single value is shown.
                return elo.Value.selling == ehi.Value.selling
                    ? $"¥{elo.Value.selling:F2}"
                    : $"¥{elo.Value.selling:F2}~¥{ehi.Value.selling:F2}";
            }
            return DyPricePreview.Format(Price);
        }
    }

    /// <summary>
    /// 表格「价格」列：货源售价区间
    /// </summary>
    public string PriceDisplay
    {
        get
        {
            var lo = PriceLow > 0 ? PriceLow : Price;
            var hi = PriceHigh > 0 ? PriceHigh : Price;
            // Uses the same bound rules as EstPriceText but shows source prices without any
            // conversion.
            return hi > lo && lo > 0 ? $"¥{lo:F2}~¥{hi:F2}" : $"¥{Price:F2}";
        }
    }

    public string EstPriceTip
    {
        get
        {
            var lo = PriceLow > 0 ? PriceLow : Price;
            var hi = PriceHigh > 0 ? PriceHigh : Price;
            if (hi > lo && lo > 0)
            {
                var elo = DyPricePreview.Calc(lo);
                var ehi = DyPricePreview.Calc(hi);
                // The tooltip falls back to an empty string, not a dash, when either end cannot be
                // computed.
                if (elo == null || ehi == null) return "";
                return $"货源价区间 ¥{lo:F2}~¥{hi:F2}\n上架价区间 ¥{elo.Value.selling:F2}~¥{ehi.Value.selling:F2}（多SKU实际以各SKU价为准）";
            }
            return DyPricePreview.Tip(Price);
        }
    }

    /// <summary>
    /// Raises the two estimate notifications without any price field changing, so callers can
    /// refresh the preview on demand.
    /// </summary>
    public void RaiseEstPrice()
    {
        OnPropertyChanged(nameof(EstPriceText));
        OnPropertyChanged(nameof(EstPriceTip));
    }

    public bool HasBrandCheckResult => !string.IsNullOrWhiteSpace(BrandCheckResult);
    public bool IsBrandCheckFailed => ContainsAny(BrandCheckResult, "品牌检测未通过", "品牌检测不通过", "已拦截");
    public bool IsBrandCheckPassed => ContainsAny(BrandCheckResult, "品牌检测通过", "已放行", "未发现品牌风险");

    /// <summary>
    /// The failed check takes priority over the error keyword, which takes priority over passed;
    /// anything else gets the neutral color.
    /// </summary>
    public string BrandCheckColor => IsBrandCheckFailed ? "#E8516F" : ContainsAny(BrandCheckResult, "品牌检测异常") ? "#B45309" : IsBrandCheckPassed ? "#4778DF" : "#8A92A6";
    public string BrandCheckBg => IsBrandCheckFailed ? "#FFF5F5" : ContainsAny(BrandCheckResult, "品牌检测异常") ? "#FFF4D8" : IsBrandCheckPassed ? "#EEF6FF" : "#F5F8FD";

    // 状态颜色
    public string StatusColor
    {
        get
        {
            // The groups are tested in a fixed order and the first match wins, so a status that
            // also contains a failure keyword still shows as success. StatusBg and StatusIcon
            // follow the same order.
            var s = Status;
            if (ContainsAny(s, "成功", "已完成")) return "#087C45";
            if (ContainsAny(s, "失败", "错误")) return "#E8516F";
            if (ContainsAny(s, "上传中", "处理中", "等待中")) return "#4778DF";
            if (ContainsAny(s, "跳过", "去重")) return "#B45309";
            return "#8A92A6";
        }
    }

    public string StatusBg
    {
        get
        {
            var s = Status;
            if (ContainsAny(s, "成功", "已完成")) return "#EAF8F2";
            if (ContainsAny(s, "失败", "错误")) return "#FFF5F5";
            if (ContainsAny(s, "上传中", "处理中", "等待中")) return "#EEF6FF";
            if (ContainsAny(s, "跳过", "去重")) return "#FFF4D8";
            return "#F5F8FD";
        }
    }

    public string StatusIcon
    {
        get
        {
            var s = Status;
            if (ContainsAny(s, "成功", "已完成")) return "OK";
            if (ContainsAny(s, "失败", "错误")) return "!";
            if (ContainsAny(s, "上传中", "处理中", "等待中")) return "...";
            if (ContainsAny(s, "跳过", "去重")) return "-";
            return "";
        }
    }

    /// <summary>
    /// 表格「状态」列：指定店铺且已进入处理流程时显示「店铺 状态」
    /// </summary>
    public string StatusDisplay
    {
        get
        {
            // The shop prefix is added only once the row is in one of the four tracked states; a
            // pending row shows just its status.
            var shop = (TargetShop ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(shop)
                && (IsUploading || IsUploaded || IsFailed || IsSkipped))
                return $"{shop} {Status}";
            return Status;
        }
    }

    /// <summary>
    /// 表格「标题」列：标题 + [货号]
    /// </summary>
    public string TitleDisplay
    {
        get
        {
            // The article number goes on a second line in brackets, and only when it is not blank.
            if (string.IsNullOrWhiteSpace(ArticleNo)) return Title;
            return $"{Title}\n[{ArticleNo}]";
        }
    }

    /// <summary>
    /// Each of the three price fields feeds all three price displays, so every price hook raises
    /// the same set.
    /// </summary>
    partial void OnPriceChanged(decimal value)
    {
        OnPropertyChanged(nameof(PriceDisplay));
        OnPropertyChanged(nameof(EstPriceText));
        OnPropertyChanged(nameof(EstPriceTip));
    }

    partial void OnPriceLowChanged(decimal value)
    {
        OnPropertyChanged(nameof(PriceDisplay));
        OnPropertyChanged(nameof(EstPriceText));
        OnPropertyChanged(nameof(EstPriceTip));
    }

    partial void OnPriceHighChanged(decimal value)
    {
        OnPropertyChanged(nameof(PriceDisplay));
        OnPropertyChanged(nameof(EstPriceText));
        OnPropertyChanged(nameof(EstPriceTip));
    }

    /// <summary>
    /// Every property derived from Status is listed here; a new Status-based property must be added
    /// to this list or the table will not refresh it.
    /// </summary>
    partial void OnStatusChanged(string value)
    {
        OnPropertyChanged(nameof(IsUploaded));
        OnPropertyChanged(nameof(IsFailed));
        OnPropertyChanged(nameof(IsUploading));
        OnPropertyChanged(nameof(IsSkipped));
        OnPropertyChanged(nameof(StatusColor));
        OnPropertyChanged(nameof(StatusBg));
        OnPropertyChanged(nameof(StatusIcon));
        OnPropertyChanged(nameof(StatusDisplay));
    }

    /// <summary>
    /// StatusDisplay also depends on TargetShop, so this hook raises it too.
    /// </summary>
    partial void OnTargetShopChanged(string value)
    {
        OnPropertyChanged(nameof(StatusDisplay));
    }

    /// <summary>
    /// Keeps the brand badge visibility, flags and colors in step with BrandCheckResult.
    /// </summary>
    partial void OnBrandCheckResultChanged(string value)
    {
        OnPropertyChanged(nameof(HasBrandCheckResult));
        OnPropertyChanged(nameof(IsBrandCheckFailed));
        OnPropertyChanged(nameof(IsBrandCheckPassed));
        OnPropertyChanged(nameof(BrandCheckColor));
        OnPropertyChanged(nameof(BrandCheckBg));
    }

    partial void OnPriceAuditNoteChanged(string value)
    {
        OnPropertyChanged(nameof(HasPriceAuditNote));
    }

    /// <summary>
    /// TitleDisplay reads both Title and ArticleNo, so it is raised from both hooks.
    /// </summary>
    partial void OnTitleChanged(string value)
    {
        OnPropertyChanged(nameof(TitleDisplay));
    }

    partial void OnArticleNoChanged(string value)
    {
        OnPropertyChanged(nameof(TitleDisplay));
    }

    /// <summary>
    /// Keeps the AI-source flag and its two colors in step with SourceLabel.
    /// </summary>
    partial void OnSourceLabelChanged(string value)
    {
        OnPropertyChanged(nameof(IsAiMainSource));
        OnPropertyChanged(nameof(SourceLabelColor));
        OnPropertyChanged(nameof(SourceLabelBg));
    }
}
