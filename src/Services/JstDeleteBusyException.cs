namespace KuaishouUploader.Services;

/// <summary>JST is still running an earlier delete task; the caller waits and tries again.</summary>
public class JstDeleteBusyException : Exception
{
    public JstDeleteBusyException(string message) : base(message) { }
}
