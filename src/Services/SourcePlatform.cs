namespace KuaishouUploader.Services;

/// <summary>The two upload tabs; each keeps its own set of source product lists.</summary>
public enum SourcePlatform
{
    Kuaishou, Douyin
}
