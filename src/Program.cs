/*
 * Starts a bundled program by unpacking an embedded zip resource into a per-user folder named from
 * the resource's SHA-256 hash, then launching the unpacked executable. EnsurePayload holds a named
 * mutex while it checks each zip entry against the archive's SHA256SUMS.txt manifest, and it
 * rewrites only files whose hash on disk differs. With the single argument --verify-package, Main
 * stops after extraction and reports the result only through the exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace VelteVik {
internal static class Launcher {
    [STAThread]
    private static void Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try {
            string root = EnsurePayload();
            // In verify mode, a successful extraction exits with code 0 and starts nothing.
            if (args.Length == 1 && args[0]=="--verify-package") return;
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(root, "fentaVio.exe")) { WorkingDirectory=root, UseShellExecute=true };
            Process.Start(psi);
        } catch (Exception ex) {
            Environment.ExitCode = 1;
            // In verify mode no dialog is shown, so the exit code of 1 is the only sign of
            // failure.
            if (args.Length == 1 && args[0]=="--verify-package") return;
            MessageBox.Show(ex.Message, "fentaVio", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private static Stream Payload() {
        return Assembly.GetExecutingAssembly().GetManifestResourceStream("FentaVioWindows.Payload.zip") ?? throw new InvalidDataException("运行包资源缺失。");
    }

    internal static string EnsurePayload() {
        string packageHash;
        // The hash covers the whole resource, so a changed package gets a new runtime folder and
        // mutex name, both built from the first 24 hex characters.
        using (Stream s = Payload()) using (SHA256 sha=SHA256.Create()) packageHash = Hex(sha.ComputeHash(s));
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "fentaVio", "Runtime", packageHash.Substring(0, 24));
        Directory.CreateDirectory(root);
        using (Mutex mutex=new Mutex(false, "Local\\fentaVio.Extract."+packageHash.Substring(0,24))) {
            bool ownsMutex=false;
            try {
                // An abandoned mutex still grants ownership, so extraction can proceed after an
                // earlier holder died. A two-minute timeout becomes an IOException.
                try { ownsMutex=mutex.WaitOne(TimeSpan.FromMinutes(2)); }
                catch (AbandonedMutexException) { ownsMutex=true; }
                if (!ownsMutex) throw new IOException("另一个进程正在准备运行组件，请稍后重试。");
                using (Stream s = Payload()) using (ZipArchive z=new ZipArchive(s, ZipArchiveMode.Read, false)) {
            var manifestEntry = z.GetEntry("SHA256SUMS.txt") ?? throw new InvalidDataException("运行包文件校验表缺失。");
            Dictionary<string,string> manifest=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            using (StreamReader reader=new StreamReader(manifestEntry.Open(), System.Text.Encoding.UTF8)) {
                while (!reader.EndOfStream) {
                    string line=reader.ReadLine();
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    // Each line must hold a 64-character hash, two spaces, then a path; the
                    // minimum length of 67 ensures the path has at least one character. A
                    // duplicate path makes Add throw.
                    if (line.Length<67 || line.Substring(64,2)!="  ") throw new InvalidDataException("运行包校验表格式错误。");
                    manifest.Add(line.Substring(66), line.Substring(0,64));
                }
            }
            foreach (ZipArchiveEntry e in z.Entries) {
                // Entries ending in a slash are directories and are skipped. Any other entry
                // missing from the manifest aborts extraction.
                if (e.FullName=="SHA256SUMS.txt" || e.FullName.EndsWith("/", StringComparison.Ordinal)) continue;
                string expected;
                if (!manifest.TryGetValue(e.FullName, out expected)) throw new InvalidDataException("运行包存在未验证文件。");
                string target=SafePath(root, e.FullName);
                bool needsWrite=true;
                if (File.Exists(target)) {
                    needsWrite=!string.Equals(FileHash(target), expected, StringComparison.OrdinalIgnoreCase);
                }
                if (needsWrite) {
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // The entry is written and verified under a unique temporary name before it
                    // replaces the target, so a corrupt file never reaches the final path. The
                    // finally block deletes the temporary file on failure.
                    string temp=target+".tmp."+Guid.NewGuid().ToString("N");
                    try {
                        using (Stream input=e.Open(), output=new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) input.CopyTo(output);
                        if (!string.Equals(FileHash(temp), expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("运行包校验失败："+e.FullName);
                        if (File.Exists(target)) File.Delete(target);
                        File.Move(temp, target);
                    } finally {
                        if (File.Exists(temp)) File.Delete(temp);
                    }
                }
            }
            // This check only confirms that each manifest path exists in the folder, so a file
            // left by earlier extraction also satisfies it.
            foreach (string relative in manifest.Keys) if (!File.Exists(SafePath(root, relative))) throw new InvalidDataException("运行包缺少文件："+relative);
                }
                if (!File.Exists(Path.Combine(root, "fentaVio.exe"))) throw new FileNotFoundException("运行包主程序缺失。");
                return root;
            } finally {
                if (ownsMutex) mutex.ReleaseMutex();
            }
        }
    }
    private static string SafePath(string root, string name) {
        // The prefix check below also rejects any combined path that resolves outside root.
        if (name.IndexOf(':')>=0 || name.IndexOf('\\')>=0 || name.Split('/').Any(s=>s==".." || s==".")) throw new InvalidDataException("运行包路径非法。");
        string p=Path.GetFullPath(Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar)));
        // Adding the separator stops a sibling folder, for example root followed by "x", from
        // passing the prefix test.
        if (!p.StartsWith(root+Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("运行包路径超出目标目录。");
        return p;
    }
    private static string FileHash(string path) {
        using (FileStream fs=File.OpenRead(path)) using (SHA256 sha=SHA256.Create()) return Hex(sha.ComputeHash(fs));
    }
    private static string Hex(byte[] bytes){return BitConverter.ToString(bytes).Replace("-","" ).ToLowerInvariant();}
}
}
