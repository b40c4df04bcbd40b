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

public partial class DouyinFreightTemplateService
{
    public static Task<FetchResult> FetchAsync(string cookiePath, CancellationToken ct = default) => throw new NotImplementedException();
    public static Task<FetchResult> FetchViaJstAsync(string jstCookiePath, string shopId, CancellationToken ct) => throw new NotImplementedException();
    public static Task<RegionsResult> FetchRegionsAsync(string shopId, CancellationToken ct) => throw new NotImplementedException();
    public static Task<CreateResult> CreateAsync(string cookiePath, CreateOptions options, CancellationToken ct) => throw new NotImplementedException();
    public static string? ReadToken(string cookiePath) => throw new NotImplementedException();

    public partial class FetchResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        public List<DyTemplateOption> Templates { get; set; } = new();
    }

    public partial class RegionNode
    {
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public List<RegionNode> Children { get; set; } = new();
    }

    public partial class RegionsResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        public List<RegionNode> Provinces { get; set; } = new();
    }

    public partial class CreateOptions
    {
        public string Name { get; set; } = "";
        public int Mode { get; set; }
        public int DefaultStartNum { get; set; }
        public string DefaultStartAmount { get; set; } = "";
        public int DefaultStepNum { get; set; }
        public string DefaultStepAmount { get; set; } = "";
        public List<string> RemoteProvinceCodes { get; set; } = new();
        public int RemoteStartNum { get; set; }
        public string RemoteStartAmount { get; set; } = "";
        public int RemoteStepNum { get; set; }
        public string RemoteStepAmount { get; set; } = "";
        public string ProvinceCode { get; set; } = "";
        public string CityCode { get; set; } = "";
    }

    public partial class CreateResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        public string PayloadPreview { get; set; } = "";
        public string TemplateId { get; set; } = "";
        public string TemplateName { get; set; } = "";
    }
}
