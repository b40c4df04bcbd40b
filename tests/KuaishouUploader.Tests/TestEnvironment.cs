using KuaishouUploader.Services;
using PlatformStandIn;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace KuaishouUploader.Tests;

/// <summary>
/// Each test gets a fresh stand-in server (KSU_STANDIN_BASE points at it) and a fresh per-user
/// data folder (XDG_DATA_HOME, which the local application data folder follows on Linux).
/// Tests run one at a time because both settings are process-wide.
/// </summary>
public abstract class TestEnvironment : IDisposable
{
    protected TestEnvironment()
    {
        DataHome = Path.Combine(Path.GetTempPath(), "ksu-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        Server = new StandInServer();
        Environment.SetEnvironmentVariable(PlatformHttp.StandInVariable, Server.BaseUrl);
    }

    protected StandInServer Server { get; }
    protected string DataHome { get; }

    public virtual void Dispose()
    {
        Environment.SetEnvironmentVariable(PlatformHttp.StandInVariable, null);
        Server.Dispose();
        try { Directory.Delete(DataHome, recursive: true); } catch (IOException) { }
    }
}
