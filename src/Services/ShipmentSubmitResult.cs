namespace KuaishouUploader.Services;

public class ShipmentSubmitResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
}
