/*
 * Plain property bag for one saved product row, covering its identifiers, prices, stock, image
 * lists, SKU text, source, target shop and upload status. It holds no logic. Every string defaults
 * to empty except the source label and the status, which start with fixed texts.
 */
using System.Collections.Generic;
using System.Windows;
using KuaishouUploader.ViewModels;

namespace KuaishouUploader.Services
{
    /// <summary>
    /// 产品保存数据结构
    /// </summary>
    public class ProductSaveData
    {
        public int RowIndex { get; set; }
        public string SourceId { get; set; } = "";
        public string ProductId { get; set; } = "";
        public string ArticleNo { get; set; } = "";
        public string Title { get; set; } = "";
        public decimal Price { get; set; }
        public decimal PriceLow { get; set; }
        public decimal PriceHigh { get; set; }
        public decimal PromotionPrice { get; set; }
        public int Stock { get; set; }
        /// <summary>
        /// Both image lists start as empty lists rather than null, so callers can add to them or
        /// loop over them directly.
        /// </summary>
        public List<string> Images { get; set; } = new();
        public List<string> DetailImages { get; set; } = new();
        /// <summary>
        /// SKU details are kept as one raw string here and are not parsed by this class.
        /// </summary>
        public string SkusJson { get; set; } = "";
        public string FilePath { get; set; } = "";
        public string SourceLabel { get; set; } = "普通货源"; // 货源标签
        public string SourceUrl { get; set; } = ""; // 货源链接
        public string TargetShop { get; set; } = "";
        public string JstSpuId { get; set; } = "";
        public string XhsProductId { get; set; } = "";
        /// <summary>
        /// A new record starts with the fixed status text "待上货" (awaiting upload) until a caller
        /// sets another.
        /// </summary>
        public string Status { get; set; } = "待上货";
        public string ErrorMessage { get; set; } = "";
        public string UploadDuration { get; set; } = "";
        /// <summary>
        /// Selection and progress fields sit in the same saved record as the product data.
        /// </summary>
        public bool IsSelected { get; set; } = false;
        public string ProgressText { get; set; } = "";
        public int ProgressPercent { get; set; } = 0;
        public string BrandCheckResult { get; set; } = ""; // 商品管理页品牌检测结果
    }
}
