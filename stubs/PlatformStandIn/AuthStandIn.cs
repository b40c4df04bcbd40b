// Plain stand-in for the program's own sign-in and activation server (auth.ksu-app.example). It
// refuses every sign-in, registration, activation code and session: nothing here lets anyone past
// the sign-in window.
using Newtonsoft.Json.Linq;

namespace PlatformStandIn;

public sealed class AuthStandIn
{
    public const string Host = "auth.ksu-app.example";

    public AuthStandIn(StandInServer server)
    {
        // Registered first so the specific routes below win; any other sign-in path is refused too.
        server.Map(Host, "*", "/api/*", r => Refuse("请求被拒绝"));
        server.Map(Host, "POST", "/api/auth/login", r =>
        {
            var username = r.Json["username"]?.ToString() ?? "";
            return Refuse(username.Trim().Length == 0 ? "请输入用户名" : $"账号 {username.Trim()} 不存在或密码错误");
        });
        server.Map(Host, "POST", "/api/auth/register", r =>
        {
            var code = r.Json["activation_code"]?.ToString() ?? "";
            return Refuse(code.Length != 16 ? "激活码格式不正确" : $"激活码 {code[..4]}-**** 无效或已被使用");
        });
        server.Map(Host, "POST", "/api/auth/validate", r =>
            Refuse($"账号 {r.Json["username"]} 的登录已失效，请重新登录"));
    }

    private static StandInResponse Refuse(string message) =>
        StandInResponse.Json(new JObject { ["success"] = false, ["message"] = message });
}
