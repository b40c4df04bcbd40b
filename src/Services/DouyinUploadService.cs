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

public partial class DouyinUploadService
{
    public string TitlePrefix { get; set; } = "";
    public bool PriceTail99 { get; set; }
    public bool EnableThreeFourMainImage { get; set; }
    public int DropMainFirst { get; set; }
    public int DropMainLast { get; set; }
    public int DropDetailFirst { get; set; }
    public int DropDetailLast { get; set; }
    public bool IsDyDailyLimitReached { get; set; }
    public void SetConcurrency(int n) => throw new NotImplementedException();
    public void ResetCounters() => throw new NotImplementedException();
    public void Stop() => throw new NotImplementedException();
    public Task<MultiShopUploadResult> StartMultiShopUploadAsync(List<DouyinShopUploadJob> jobs) => throw new NotImplementedException();
    public List<DouyinCertCredential> LoadCertCredentials() => throw new NotImplementedException();
    public void SaveCertCredentials(List<DouyinCertCredential> credentials) => throw new NotImplementedException();

    public partial class DouyinShopUploadJob
    {
        public DouyinShop Shop { get; set; }
        public List<Product> Products { get; set; } = new();
        public string CookieFilePath { get; set; } = "";
        public string AccountKey { get; set; } = "";
        public string AccountName { get; set; } = "";
        public int Concurrency { get; set; }
        public string CostTemplateId { get; set; } = "";
        public string LimitCostTemplateId { get; set; } = "";
        public Action<Product, string, string>? OnProductSucceeded { get; set; }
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
