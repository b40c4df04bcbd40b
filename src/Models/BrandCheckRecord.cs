using System;

namespace KuaishouUploader.Models;

/// <summary>
/// The brand check's answer for one product, as kept in the records file. Title is stored so that
/// a product whose title was edited since is checked again.
/// </summary>
public class BrandCheckRecord
{
    public BrandCheckStatus Status { get; set; }
    public string ResultText { get; set; } = "";
    public string Title { get; set; } = "";
    public string Brand { get; set; } = "";
    public DateTime CheckedAt { get; set; }
}
