// Plain stand-in for the AI chat-completions APIs the brand check uses (NVIDIA
// integrate.api.nvidia.com and Zhipu open.bigmodel.cn). The answer is computed from the request's
// text: a brand word that a test put in BrandWords found in the title or a picture URL gives
// has_brand true.
using Newtonsoft.Json.Linq;

namespace PlatformStandIn;

public sealed class AiStandIn
{
    public AiStandIn(StandInServer server)
    {
        server.Map("integrate.api.nvidia.com", "POST", "/v1/chat/completions", Complete);
        server.Map("open.bigmodel.cn", "POST", "/api/paas/v4/chat/completions", Complete);
    }

    /// <summary>Words that count as brands.</summary>
    public List<string> BrandWords { get; } = new();

    /// <summary>Keys that the API accepts; the others get 401.</summary>
    public HashSet<string> ValidKeys { get; } = new();

    private StandInResponse Complete(StandInRequest request)
    {
        request.Headers.TryGetValue("Authorization", out var auth);
        var key = (auth ?? "").Replace("Bearer ", "").Trim();
        if (!ValidKeys.Contains(key))
            return StandInResponse.Json(new JObject { ["error"] = new JObject { ["message"] = "invalid api key" } }, 401);

        // Every text and picture URL the user message carries.
        var text = string.Join(" ", request.Json.SelectTokens("messages[?(@.role == 'user')].content")
            .SelectMany(c => c is JArray parts ? parts.ToList() : new List<JToken> { c })
            .Select(part => part is JValue v ? (string?)v ?? ""
                : (string?)part["text"] ?? (string?)part["image_url"]?["url"] ?? ""));
        var brand = BrandWords.FirstOrDefault(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));
        var reply = new JObject { ["has_brand"] = brand != null, ["brand"] = brand ?? "" };
        return StandInResponse.Json(new JObject
        {
            ["model"] = (string?)request.Json["model"],
            ["choices"] = new JArray(new JObject
            {
                ["index"] = 0,
                ["message"] = new JObject { ["role"] = "assistant", ["content"] = reply.ToString() }
            })
        });
    }
}
