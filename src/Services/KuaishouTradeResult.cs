using Newtonsoft.Json.Linq;

namespace KuaishouUploader.Services;

/// <summary>A buyer-side trade answer of the "动销" feature set, which is not provided.</summary>
public class KuaishouTradeResult
{
    public bool Ok { get; set; }
    public int Status { get; set; }
    public JObject? Data { get; set; }
    public JObject? RespData { get; set; }
    public string? Error { get; set; }
}
