/*
 * Finds a Node executable by checking, in order, an explicit environment variable, every PATH
 * entry, standard install folders and finally a per-user versions folder. The first hit, or null,
 * is cached for the rest of the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace KuaishouUploader.Services
{
    /// <summary>
    /// 定位 node.exe（1688 现价复核等环节要启子进程跑 Node 脚本）。
    ///
    /// <para>解析顺序：环境变量 <c>KS_NODE</c>（显式指定 node.exe 全路径）→ PATH 上的 node.exe / node
    /// → ProgramFiles\nodejs → %LocalAppData%\Programs\nodejs → %LocalAppData%\nodejs
    /// → %USERPROFILE%\.workbuddy\binaries\node\versions。全部找不到就返回 null，
    /// 由调用端给出明确可操作的提示。</para>
    /// </summary>
    public static class NodeResolver
    {
        /// <summary>
        /// Serialises Resolve so the search runs once, even when several threads call it at the
        /// same time.
        /// </summary>
        private static readonly object Lock = new object();
        private static string? _cached;
        /// <summary>
        /// Separates "not searched yet" from a cached null, so a missing Node is not searched for
        /// again.
        /// </summary>
        private static bool _resolved;

        /// <summary>解析结果的用户可读提示（找不到时）。</summary>
        public const string MissingMessage =
            "未找到 node.exe，无法做 1688 现价复核。\n\n" +
            "任选其一：\n" +
            "1) 安装 Node.js（https://nodejs.org，装完重启本程序）；\n" +
            "2) 设环境变量 KS_NODE 指向 node.exe 的完整路径。";

        /// <summary>返回 node.exe 全路径；找不到返回 null。结果缓存（一次解析全程复用）。</summary>
        public static string? Resolve()
        {
            lock (Lock)
            {
                if (_resolved) return _cached;
                // The flag is set before the search, so the result, even null, stays fixed until
                // restart, and a Node installed later is not picked up.
                _resolved = true;
                _cached = ResolveCore();
                return _cached;
            }
        }

        private static string? ResolveCore()
        {
            // 1) 显式环境变量
            var env = Environment.GetEnvironmentVariable("KS_NODE");
            // The variable is used only if it names an existing file; otherwise the search moves
            // on.
            if (!string.IsNullOrWhiteSpace(env) && File.Exists(env)) return env;

            // 2) PATH
            var path = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                // A malformed PATH entry that makes Path.Combine or File.Exists throw is skipped
                // instead of ending the scan.
                try
                {
                    // In each directory, node.exe is tried before the extensionless node.
                    foreach (var name in new[] { "node.exe", "node" })
                    {
                        var cand = Path.Combine(dir.Trim(), name);
                        if (File.Exists(cand)) return cand;
                    }
                }
                catch { }
            }

            // 3) Windows 常见安装目录
            var candidates = new List<string>();
            var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // A blank special-folder path adds no candidate.
            if (!string.IsNullOrWhiteSpace(pf)) candidates.Add(Path.Combine(pf, "nodejs", "node.exe"));
            if (!string.IsNullOrWhiteSpace(local))
            {
                candidates.Add(Path.Combine(local, "Programs", "nodejs", "node.exe"));
                candidates.Add(Path.Combine(local, "nodejs", "node.exe"));
            }
            foreach (var cand in candidates)
                if (File.Exists(cand)) return cand;

            // 4) 兜底：扫描 %USERPROFILE%\.workbuddy\binaries\node\versions 下各版本的 node.exe
            try
            {
                var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                var wbRoot = Path.Combine(userProfile, ".workbuddy", "binaries", "node", "versions");
                if (Directory.Exists(wbRoot))
                {
                    // Version folders are ranked by their names as text, highest first, e.g.
                    // v20.1.0 before v18.2.0.
                    var pick = Directory.GetDirectories(wbRoot)
                        .Select(d => Path.Combine(d, "node.exe"))
                        .Where(File.Exists)
                        .OrderByDescending(p => p, StringComparer.OrdinalIgnoreCase) // 版本号字典序
                        .FirstOrDefault();
                    if (!string.IsNullOrEmpty(pick)) return pick;
                }
            }
            catch { }

            // Null means no location held Node; Resolve caches it like a found path.
            return null;
        }
    }
}
