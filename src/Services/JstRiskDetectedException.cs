namespace KuaishouUploader.Services;

/// <summary>JST answered with a risk check (verification, abnormal operation); cleanup must stop.</summary>
public class JstRiskDetectedException : Exception
{
    public JstRiskDetectedException(string message) : base(message) { }
}
