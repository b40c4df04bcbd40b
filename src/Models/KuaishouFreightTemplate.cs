namespace KuaishouUploader.Models;

/// <summary>One freight template of a Kuaishou shop, as the merchant site lists it.</summary>
public class KuaishouFreightTemplate
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>The template the shop uses by default; the picker preselects it.</summary>
    public bool Used { get; set; }

    // The id is shown because shops often keep several templates with the same name.
    public string DisplayName => $"{Name} ({Id})" + (Used ? " · 默认" : "");
}
