namespace KuaishouUploader.Models;

/// <summary>One step of a JST quota cleanup: what is happening, and how far of how many.</summary>
public record JstCleanupProgress(string Stage, int Current, int Total)
{
    /// <summary>0-100; a zero total reads as 0 so the bar never divides by zero.</summary>
    public int Percent => Total <= 0 ? 0 : Math.Clamp(Current * 100 / Total, 0, 100);
}
