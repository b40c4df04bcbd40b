using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using KuaishouUploader.Models;
using KuaishouUploader.Services;

namespace KuaishouUploader.Services;

public partial class UploadService
{
    public event Action<int, int, string>? ProgressChanged;
    public event Action<string>? LogMessage;
    public event Action<Product, int>? ProductProgressChanged;
    public event Action<Product, string>? ProductProgressTextChanged;
    public bool IsUploading { get; set; }
    public bool EnableThreeFourMainImage { get; set; }
    public bool BrandCheckEnabled { get; set; }
    public string BrandCheckModel { get; set; } = "";
    public bool BrandCheckFailOpen { get; set; }
    public int BrandCheckTimeoutSeconds { get; set; }
    public string NvidiaApiKeys { get; set; } = "";
    public string ZhipuApiKeys { get; set; } = "";
    public string TitlePrefix { get; set; } = "";
    public bool NoSevenDayReturn { get; set; }
    public bool PriceTail99 { get; set; }
    public int DropMainFirst { get; set; }
    public int DropMainLast { get; set; }
    public int DropDetailFirst { get; set; }
    public int DropDetailLast { get; set; }
    public Func<Product, CancellationToken, Task<BrandCheckRecord?>>? BrandCheckBeforeUploadAsync { get; set; }
    public void SetConcurrency(int n) => throw new NotImplementedException();
    public void Stop() => throw new NotImplementedException();
    public Task<MultiShopUploadResult> StartMultiShopUploadAsync(List<ShopUploadJob> jobs, int totalSkipped) => throw new NotImplementedException();

    public partial class ShopUploadJob
    {
        public Shop Shop { get; set; }
        public List<Product> Products { get; set; } = new();
        public JstAccount Account { get; set; }
        public BoundShop BoundShop { get; set; }
        public decimal PriceMultiply { get; set; }
        public decimal PriceAdd { get; set; }
        public decimal PriceDiscount { get; set; }
        public int Concurrency { get; set; }
        public Action<Product>? OnProductSucceeded { get; set; }
    }

    public partial class ShopUploadResult
    {
        public string ShopName { get; set; } = "";
        public int Success { get; set; }
        public int Failed { get; set; }
        public bool DailyLimitReached { get; set; }
    }

    public partial class MultiShopUploadResult
    {
        public int TotalSuccess { get; set; }
        public int TotalFailed { get; set; }
        public List<ShopUploadResult> PerShop { get; set; } = new();
    }
}
