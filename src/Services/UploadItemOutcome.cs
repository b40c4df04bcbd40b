namespace KuaishouUploader.Services;

/// <summary>How one product ended in one shop (MultiShopProductView folds these into the row status).</summary>
public enum UploadItemOutcome
{
    None, Success, Failed, Skipped, Canceled
}
