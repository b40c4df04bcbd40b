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

public partial class DouyinProductAdminService
{
    public static Task<ListResult> FetchAsync(string cookiePath, ListQuery query, IProgress<string>? progress) => throw new NotImplementedException();
    public static Task<TemplateMapResult> FetchTemplateMapAsync(string cookiePath, IEnumerable<string>? productIds, IProgress<string>? progress) => throw new NotImplementedException();
    public static Task<BindResult> BindTemplateAsync(string cookiePath, List<string> productIds, string templateId, IProgress<string>? progress) => throw new NotImplementedException();

    public partial class ListQuery
    {
        public DyProductStatusKind Status { get; set; }
        public string Keyword { get; set; } = "";
        public decimal? PriceMin { get; set; }
        public decimal? PriceMax { get; set; }
        public DateTime? CreateFrom { get; set; }
        public DateTime? CreateTo { get; set; }
        public int MaxPages { get; set; }
    }

    public partial class ListResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        public List<DyProductRow> Rows { get; set; } = new();
        public int ServerTotal { get; set; }
    }

    public partial class TemplateMapResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        public Dictionary<string, (string Id, string Name)> Map { get; set; }
    }

    public partial class BindResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        public List<string> SuccessIds { get; set; } = new();
        public Dictionary<string, string> Failures { get; set; }
        public int SuccessCount { get; set; }
        public int FailCount { get; set; }
    }
}
