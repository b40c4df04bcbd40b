using System.Collections.Generic;

namespace KuaishouUploader.Models;

/// <summary>One page of the AI-video product query, reported as soon as it arrives.</summary>
public class KuaishouAiVideoQueryProgress
{
    public List<KuaishouAiVideoProductItem> NewProducts { get; set; } = new();
    public int PageNum { get; set; }
}
