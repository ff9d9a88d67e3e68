using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using Xunit;

// Each run starts its own Xvfb; parallel xvfb-run -a calls can race for a display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LauncherTests {
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static readonly string Launcher = Path.Combine(Root, "src/bin/Debug/net48/FentaVioWindows.exe");

    static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
    static string NewHome() => Directory.CreateTempSubdirectory().FullName;
    static string RuntimeOf(string home, byte[] package) => Path.Combine(home, ".local/share/fentaVio/Runtime", Hash(package)[..24]);

    // Runs a launcher the way the README does, with its own HOME; Code is null when it did not end by itself.
    static (int? Code, string Output) Run(string exe, string home, params string[] args) {
        var psi = new ProcessStartInfo("xvfb-run") { RedirectStandardOutput = true };
        foreach (string a in new[] { "-a", "mono", exe }) psi.ArgumentList.Add(a);
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = home;
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEndAsync();
        if (!p.WaitForExit(60000)) { p.Kill(true); return (null, ""); }
        output.Wait(60000);
        return (p.ExitCode, output.Result);
    }

    static byte[] BuiltPackage() => File.ReadAllBytes(Path.Combine(Root, "src/obj/Debug/net48/FentaVioWindows.Payload.zip"));

    [Fact]
    public void VerifyPackageUnpacksEveryListedFile() {
        string home = NewHome();
        Assert.Equal(0, Run(Launcher, home, "--verify-package").Code);
        byte[] package = BuiltPackage();
        using var z = new ZipArchive(new MemoryStream(package));
        string[] table = new StreamReader(z.GetEntry("SHA256SUMS.txt")!.Open()).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        Assert.Contains(table, l => l.EndsWith("  fentaVio.exe"));
        foreach (string line in table) Assert.Equal(line[..64].ToLowerInvariant(), Hash(File.ReadAllBytes(Path.Combine(RuntimeOf(home, package), line[66..]))));
    }

    [Fact]
    public void LaunchStartsTheMainProgramInTheRuntimeFolder() {
        string home = NewHome();
        var (code, output) = Run(Launcher, home);
        Assert.Equal(0, code);
        Assert.Contains("fentaVio stand-in, working folder: " + RuntimeOf(home, BuiltPackage()), output);
    }
}
