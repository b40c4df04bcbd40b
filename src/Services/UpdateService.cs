using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace KuaishouUploader.Services;

/// <summary>
/// Update check and incremental update against the program's update server: only the files whose
/// hash differs from the program folder are downloaded, staged, and copied over by a small helper
/// script after this process has ended (a running program cannot overwrite its own files).
/// </summary>
public class UpdateService
{
    private const string UpdateBaseUrl = "https://update.ksu-app.example";
    private readonly AuthService _auth;

    public UpdateService(AuthService auth)
    {
        _auth = auth;
    }

    public string CurrentVersion { get; } = typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// True when the program runs from a build output of the source tree (…/bin/… beside a project
    /// file): overwriting that with released files would clobber the developer's build.
    /// </summary>
    public bool IsSourceBuild { get; } = DetectSourceBuild(AppContext.BaseDirectory);

    private static string ProgramDir => AppContext.BaseDirectory;

    public async Task<UpdateCheckResult> CheckAsync()
    {
        try
        {
            using var client = CreateClient();
            var url = $"{UpdateBaseUrl}/api/update/latest?version={Uri.EscapeDataString(CurrentVersion)}";
            var answer = await PlatformHttp.GetJsonAsync(client, url);
            if (answer["success"]?.Type != JTokenType.Boolean || !(bool)answer["success"]!)
            {
                var message = answer["message"]?.ToString();
                return new UpdateCheckResult { Message = string.IsNullOrWhiteSpace(message) ? "更新服务器返回了无法识别的响应" : message };
            }

            var data = answer["data"] as JObject ?? new JObject();
            var latest = data["version"]?.ToString() ?? "";
            if (!TryParseVersion(latest, out var latestVersion))
                return new UpdateCheckResult { Message = "更新服务器返回的版本号无效: " + latest };
            TryParseVersion(CurrentVersion, out var current);

            return new UpdateCheckResult
            {
                Success = true,
                HasUpdate = latestVersion > current,
                LatestVersion = latest,
                UpdateLog = data["log"]?.ToString() ?? "",
                ForceUpdate = data["force"]?.Type == JTokenType.Boolean && (bool)data["force"]!,
                Files = (data["files"] as JArray ?? new JArray()).OfType<JObject>()
                    .Select(f => new UpdateManifestFile
                    {
                        Path = f["path"]?.ToString() ?? "",
                        Size = f["size"]?.Type == JTokenType.Integer ? (long)f["size"]! : 0,
                        Hash = f["sha256"]?.ToString() ?? ""
                    })
                    .Where(f => f.Path.Length > 0)
                    .ToList()
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new UpdateCheckResult { Message = "无法连接更新服务器: " + ex.Message };
        }
    }

    /// <summary>
    /// Downloads the files of the manifest that are missing or differ from the program folder into
    /// a fresh staging folder, checking each against its hash. Progress is reported in percent
    /// (0..100), the unit UpdateProgressWindow.SetProgress shows.
    /// </summary>
    public async Task<IncrementalUpdatePlan> PrepareIncrementalUpdateAsync(UpdateCheckResult result, IProgress<double> progress)
    {
        var versionDir = Path.Combine(UserDataService.Current.DataRoot, "update", SafeFolderName(result.LatestVersion));
        var plan = new IncrementalUpdatePlan
        {
            Version = result.LatestVersion,
            StagingDir = Path.Combine(versionDir, "files"),
            TargetDir = ProgramDir
        };
        // A folder left by an earlier, interrupted attempt must not add stale files to this one.
        if (Directory.Exists(versionDir)) Directory.Delete(versionDir, recursive: true);
        Directory.CreateDirectory(plan.StagingDir);

        var needed = result.Files.Where(f => !HashEquals(Sha256OfFile(InsideFolder(plan.TargetDir, f.Path)), f.Hash)).ToList();
        var total = Math.Max(1, needed.Sum(f => Math.Max(1, f.Size)));
        long done = 0;
        progress?.Report(0);

        using var client = CreateClient(TimeSpan.FromMinutes(10));
        foreach (var file in needed)
        {
            var url = $"{UpdateBaseUrl}/api/update/files/{Uri.EscapeDataString(result.LatestVersion)}/"
                      + string.Join("/", file.Path.Replace('\\', '/').Split('/').Select(Uri.EscapeDataString));
            using var response = await client.GetAsync(PlatformHttp.Resolve(url));
            response.EnsureSuccessStatusCode();
            var bytes = await response.Content.ReadAsByteArrayAsync();
            if (!HashEquals(Convert.ToHexString(SHA256.HashData(bytes)), file.Hash))
                throw new InvalidDataException($"文件 {file.Path} 校验失败，请稍后重试");

            var staged = InsideFolder(plan.StagingDir, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
            await File.WriteAllBytesAsync(staged, bytes);
            plan.NeededFiles.Add(file.Path);
            done += Math.Max(1, file.Size);
            progress?.Report(100.0 * done / total);
        }
        progress?.Report(100);
        return plan;
    }

    /// <summary>
    /// Writes a PowerShell helper beside the staged files that waits for this process to end,
    /// copies them over the program folder (retrying while files are still locked), and starts the
    /// program again; then ends this process.
    /// </summary>
    public void ApplyIncrementalUpdateAndExit(IncrementalUpdatePlan plan)
    {
        if (plan.NeededFiles.Count == 0 || !Directory.Exists(plan.StagingDir)) return;
        var exe = Environment.ProcessPath ?? Path.Combine(plan.TargetDir, "KuaishouUploader.exe");
        var script = Path.Combine(Path.GetDirectoryName(plan.StagingDir)!, "apply_update.ps1");
        static string Quote(string s) => "'" + s.Replace("'", "''") + "'";

        var text = $$"""
            Wait-Process -Id {{Environment.ProcessId}} -ErrorAction SilentlyContinue
            $source = {{Quote(plan.StagingDir)}}
            $target = {{Quote(plan.TargetDir)}}
            for ($i = 0; $i -lt 30; $i++) {
                try {
                    Get-ChildItem -LiteralPath $source | Copy-Item -Destination $target -Recurse -Force -ErrorAction Stop
                    break
                } catch {
                    Start-Sleep -Seconds 1
                }
            }
            Start-Process -FilePath {{Quote(exe)}} -WorkingDirectory $target
            """;
        // UTF-8 with BOM, so Windows PowerShell reads non-ASCII folder names correctly.
        File.WriteAllText(script, text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

        Process.Start(new ProcessStartInfo("powershell.exe",
            $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{script}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(script)!
        });
        Environment.Exit(0);
    }

    private HttpClient CreateClient(TimeSpan? timeout = null)
    {
        var client = PlatformHttp.CreateClient(null, timeout ?? TimeSpan.FromSeconds(20));
        // The update server serves signed-in users; the session token says who asks.
        var token = _auth.CurrentSession?.Token;
        if (!string.IsNullOrEmpty(token)) client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer " + token);
        return client;
    }

    /// <summary>The full path of a manifest entry inside a folder; an entry pointing outside it is refused.</summary>
    private static string InsideFolder(string folder, string relativePath)
    {
        var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(root, relativePath.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("更新清单包含无效的文件路径: " + relativePath);
        return full;
    }

    private static string Sha256OfFile(string path)
    {
        if (!File.Exists(path)) return "";
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static bool HashEquals(string a, string b) => a.Length > 0 && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static bool TryParseVersion(string text, out Version version)
    {
        var trimmed = text.Trim().TrimStart('v', 'V');
        if (!trimmed.Contains('.')) trimmed += ".0";
        if (Version.TryParse(trimmed, out var parsed))
        {
            // "1.0.0" and "1.0.0.0" are the same release; missing parts count as 0.
            version = new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build), Math.Max(0, parsed.Revision));
            return true;
        }
        version = new Version(0, 0, 0, 0);
        return false;
    }

    private static string SafeFolderName(string version)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(version.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        return safe.Length == 0 ? "latest" : safe;
    }

    private static bool DetectSourceBuild(string baseDirectory)
    {
        for (var dir = new DirectoryInfo(baseDirectory); dir?.Parent != null; dir = dir.Parent)
        {
            if (string.Equals(dir.Name, "bin", StringComparison.OrdinalIgnoreCase)
                && dir.Parent.EnumerateFiles("*.csproj").Any())
                return true;
        }
        return false;
    }
}
