namespace KuaishouUploader.Models;

/// <summary>Pending = not yet answered; only Passed and Failed are kept in the records file.</summary>
public enum BrandCheckStatus
{
    Pending, Passed, Failed
}
