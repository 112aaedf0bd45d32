/*
 * Helpers for the runtime bootstrapper: hashing files, re-enabling site in the embedded .pth file,
 * and deciding whether a directory holds a usable runtime. Validation starts the interpreter
 * itself, so it checks more than the presence of files.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace AIDesktopTools.Agent
{
    public static class Sha256Util
    {
        /// <summary>文件的 SHA-256，小写十六进制。</summary>
        public static string OfFile(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
            {
                byte[] hash = sha.ComputeHash(fs);
                var sb = new StringBuilder(hash.Length * 2);
                // Two lowercase hex digits per byte give a 64-character string for the 32-byte
                // digest.
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }

    /// <summary>
    /// Multiline mode anchors each line, so a line such as #import site or # import site is
    /// rewritten as exactly import site. Other lines are kept.
    /// </summary>
    public static class PthPatcher
    {
        /// <summary>把 pth 里被注释掉的 import site 恢复。</summary>
        public static string EnableSite(string pthContent)
            => Regex.Replace(pthContent, @"(?m)^\s*#\s*import\s+site\s*$", "import site");
    }

    public static class RuntimeValidator
    {
        /// <summary>目录里有 python.exe、版本戳匹配且能 import pip,site 才算可用。</summary>
        public static bool TryGetValidRuntime(string dir, string expectedStamp, out string pythonPath)
        {
            pythonPath = null;
            // Any exception, such as an unreadable stamp file or a process that fails to start,
            // makes the result false with pythonPath left null.
            try
            {
                string exe = Path.Combine(dir, "python.exe");
                string stampFile = Path.Combine(dir, "version.txt");
                if (!File.Exists(exe) || !File.Exists(stampFile)) return false;
                if (File.ReadAllText(stampFile).Trim() != expectedStamp) return false;

                // Imports pip and site in a child process; a non-zero exit means the import
                // failed.
                var psi = new ProcessStartInfo { FileName = exe, Arguments = "-c \"import pip,site\"", UseShellExecute = false,
                    RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
                using (var p = new Process { StartInfo = psi })
                {
                    p.OutputDataReceived += (_, __) => { };
                    p.ErrorDataReceived += (_, __) => { };
                    p.Start();
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // Five-second limit: a hung interpreter is killed, given a short wait to exit,
                    // and counted as invalid.
                    if (!p.WaitForExit(5000))
                    {
                        try { p.Kill(); } catch { }
                        try { p.WaitForExit(500); } catch { }
                        return false;
                    }
                    // The parameterless wait after a successful timed wait lets the redirected
                    // output finish draining before ExitCode is read.
                    p.WaitForExit();
                    if (p.ExitCode != 0) return false;
                }
                pythonPath = exe;
                return true;
            }
            catch { return false; }
        }
    }
}
