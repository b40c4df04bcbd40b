namespace KuaishouUploader.Services;

/// <summary>What writing the receiver into the 1688 address book did.</summary>
public class AddressResult
{
    public string Message { get; set; } = "";
}
