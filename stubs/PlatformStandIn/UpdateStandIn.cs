// Plain stand-in for the program's update server (update.ksu-app.example): answers the check with
// the version, log and file manifest a test sets, and serves those files.
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace PlatformStandIn;

public sealed class UpdateStandIn
{
    public const string Host = "update.ksu-app.example";

    /// <summary>The released version; empty means nothing is released.</summary>
    public string Version { get; set; } = "";
    public string Log { get; set; } = "";
    public bool Force { get; set; }
    /// <summary>The released files by path relative to the program folder ("/" separated); the manifest is computed from them.</summary>
    public Dictionary<string, byte[]> Files { get; } = new(StringComparer.OrdinalIgnoreCase);

    public UpdateStandIn(StandInServer server)
    {
        server.Map(Host, "GET", "/api/update/latest", _ =>
        {
            if (Version.Length == 0)
                return StandInResponse.Json(new JObject { ["success"] = false, ["message"] = "暂无可用版本" });
            var files = new JArray(Files.Select(f => new JObject
            {
                ["path"] = f.Key,
                ["size"] = f.Value.LongLength,
                ["sha256"] = Convert.ToHexString(SHA256.HashData(f.Value)).ToLowerInvariant()
            }));
            return StandInResponse.Json(new JObject
            {
                ["success"] = true,
                ["data"] = new JObject { ["version"] = Version, ["log"] = Log, ["force"] = Force, ["files"] = files }
            });
        });
        server.Map(Host, "GET", "/api/update/files/*", r =>
        {
            // Path: /api/update/files/{version}/{relative path}
            var rest = Uri.UnescapeDataString(r.Path["/api/update/files/".Length..]).Split('/', 2);
            return rest.Length == 2 && rest[0] == Version && Files.TryGetValue(rest[1], out var body)
                ? StandInResponse.Bytes(body)
                : StandInResponse.NotFound();
        });
    }
}
