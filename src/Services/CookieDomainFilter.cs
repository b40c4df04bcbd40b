namespace KuaishouUploader.Services;

/// <summary>
/// Which cookie domains belong to a Kuaishou shop's login, so the login window saves those and not
/// the other sites the browser profile has visited.
/// </summary>
public static class CookieDomainFilter
{
    // The merchant site lives on kwaixiaodian.com; the sign-in passport sets its cookies on
    // kuaishou.com.
    private static readonly string[] KuaishouDomains = { "kwaixiaodian.com", "kuaishou.com" };

    public static bool IsKuaishou(string? domain)
    {
        if (string.IsNullOrWhiteSpace(domain)) return false;
        var host = domain.Trim().TrimStart('.');
        // A match must end on a dot boundary, so "notkuaishou.com" is not taken for the real one.
        return KuaishouDomains.Any(d =>
            host.Equals(d, StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith("." + d, StringComparison.OrdinalIgnoreCase));
    }
}
