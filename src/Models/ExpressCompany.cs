namespace KuaishouUploader.Models;

public class ExpressCompany
{
    /// <summary>The site's courier code, sent with the shipment.</summary>
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";

    // The courier combo lists these objects; the name is what the user should see.
    public override string ToString() => Name;
}
