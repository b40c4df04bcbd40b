using System;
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

public partial class MaterialScanResult
{
    public int Products { get; set; }
    public double UsedGb { get; set; }
    public double LimitGb { get; set; }
    public int MaterialNum { get; set; }
    public int Scanned { get; set; }
    public double TotalSizeMb { get; set; }
    public int UniqueImages { get; set; }
    public int Orphan { get; set; }
    public double OrphanMb { get; set; }
    public int Duplicate { get; set; }
    public double DuplicateMb { get; set; }
    public int Eligible { get; set; }
    public double EligibleMb { get; set; }
    public List<MaterialCleanItem> Items { get; set; } = new();
    public string ReportPath { get; set; } = "";
}
