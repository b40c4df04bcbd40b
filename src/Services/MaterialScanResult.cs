namespace KuaishouUploader.Services;

/// <summary>A scan of a Douyin shop's material space, as the cleanup window shows it and the report file keeps it.</summary>
public class MaterialScanResult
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
    /// <summary>How many of the candidates the scan's scope and age let the cleanup move.</summary>
    public int Eligible { get; set; }
    public double EligibleMb { get; set; }
    /// <summary>The eligible items.</summary>
    public List<MaterialCleanItem> Items { get; set; } = new();
    public string ReportPath { get; set; } = "";
}
