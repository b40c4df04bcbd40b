namespace KuaishouUploader.Services;

/// <summary>The answer of the "88" tracking-number service, which is not provided.</summary>
public class DanHaoResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string Number { get; set; } = "";
    public string ExpressType { get; set; } = "";
}
