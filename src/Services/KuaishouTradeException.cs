using Newtonsoft.Json.Linq;

namespace KuaishouUploader.Services;

/// <summary>A buyer-side trade failure of the "动销" feature set, which is not provided.</summary>
public class KuaishouTradeException : Exception
{
    public JObject? RespData { get; set; }
    public int Status { get; set; }
}
