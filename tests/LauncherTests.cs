/*
 * These tests run the launcher under xvfb-run and mono, each with a fresh temporary HOME, and then
 * inspect what it unpacked under .local/share/fentaVio/Runtime. A test uses either the package the
 * build embedded or a small zip made by Zip, whose checksum table comes from Line and which
 * Compile builds into a new launcher with mcs. RuntimeOf predicts the unpack folder from the
 * package's exact bytes, so every test needs the same bytes the launcher holds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// Each run starts its own Xvfb; parallel xvfb-run -a calls can race for a display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LauncherTests {
    /// <summary>
    /// Four folders up from the test assembly's folder; src must sit directly under this root.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static readonly string Launcher = Path.Combine(Root, "src/bin/Debug/net48/FentaVioWindows.exe");

    static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
    static string NewHome() => Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// The folder name is the first 24 of the 64 lowercase hex characters of the package's SHA-256,
    /// so changing one byte of the package moves the folder.
    /// </summary>
    static string RuntimeOf(string home, byte[] package) => Path.Combine(home, ".local/share/fentaVio/Runtime", Hash(package)[..24]);

    // Runs a launcher the way the README does, with its own HOME; Code is null when it did not end by itself.
    static (int? Code, string Output) Run(string exe, string home, params string[] args) {
        var psi = new ProcessStartInfo("xvfb-run") { RedirectStandardOutput = true };
        foreach (string a in new[] { "-a", "mono", exe }) psi.ArgumentList.Add(a);
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = home;
        using var p = Process.Start(psi)!;
        // Reading starts before waiting so that a full output pipe cannot stall the child until
        // the timeout.
        var output = p.StandardOutput.ReadToEndAsync();
        // On timeout the whole process tree is killed, which covers xvfb-run, its display server
        // and mono, and the null code marks the run as hung.
        if (!p.WaitForExit(60000)) { p.Kill(true); return (null, ""); }
        output.Wait(60000);
        return (p.ExitCode, output.Result);
    }

    // A package whose files each hold their own name, with the given checksum table.
    static byte[] Zip(string table, params string[] files) {
        var ms = new MemoryStream();
        // leaveOpen keeps the stream usable, and the archive must be disposed before ToArray
        // because disposal writes the zip's central directory.
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true)) {
            using (var w = new StreamWriter(z.CreateEntry("SHA256SUMS.txt").Open())) w.Write(table);
            foreach (string name in files) using (var w = new StreamWriter(z.CreateEntry(name).Open())) w.Write(name);
        }
        return ms.ToArray();
    }
    /// <summary>
    /// Builds one table line as 64 hex characters, two spaces, the name and a newline. The hash is
    /// of the name itself because Zip writes each file's name as its content.
    /// </summary>
    static string Line(string name) => Hash(Encoding.UTF8.GetBytes(name)) + "  " + name + "\n";

    // The launcher's own source, compiled with a test's package as its resource.
    static string Compile(byte[] package) {
        string dir = NewHome();
        File.WriteAllBytes(Path.Combine(dir, "p.zip"), package);
        // The package is embedded under the resource name FentaVioWindows.Payload.zip, the same
        // one the build output uses.
        using var p = Process.Start("mcs", $"-target:winexe -r:System.Windows.Forms.dll -r:System.IO.Compression.dll -resource:\"{dir}/p.zip\",FentaVioWindows.Payload.zip -out:\"{dir}/l.exe\" \"{Root}/src/Program.cs\"")!;
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return dir + "/l.exe";
    }

    static byte[] BuiltPackage() => File.ReadAllBytes(Path.Combine(Root, "src/obj/Debug/net48/FentaVioWindows.Payload.zip"));

    [Fact]
    public void VerifyPackageUnpacksEveryListedFile() {
        string home = NewHome();
        Assert.Equal(0, Run(Launcher, home, "--verify-package").Code);
        byte[] package = BuiltPackage();
        using var z = new ZipArchive(new MemoryStream(package));
        // Splitting drops blank lines and trims each line, so a trailing newline or a CR leaves no
        // empty entry.
        string[] table = new StreamReader(z.GetEntry("SHA256SUMS.txt")!.Open()).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        Assert.Contains(table, l => l.EndsWith("  fentaVio.exe"));
        // Characters 0 to 63 are the hash and the name starts at 66, after the two spaces.
        foreach (string line in table) Assert.Equal(line[..64].ToLowerInvariant(), Hash(File.ReadAllBytes(Path.Combine(RuntimeOf(home, package), line[66..]))));
    }

    [Fact]
    public void LaunchStartsTheMainProgramInTheRuntimeFolder() {
        string home = NewHome();
        var (code, output) = Run(Launcher, home);
        Assert.Equal(0, code);
        Assert.Contains("fentaVio stand-in, working folder: " + RuntimeOf(home, BuiltPackage()), output);
    }

    public static TheoryData<string, string[]> Broken() {
        string exe = Line("fentaVio.exe");
        return new() {
            { exe, new[] { "fentaVio.exe", "extra.txt" } },                  // an archive file the table doesn't list
            { Line("other")[..66] + "fentaVio.exe\n", new[] { "fentaVio.exe" } }, // content that doesn't match its hash
            { exe.Replace("  ", " "), new[] { "fentaVio.exe" } },             // one space instead of two
            { exe + Line("../x"), new[] { "fentaVio.exe", "../x" } },        // a name that leaves the folder
            { exe + Line("y.txt"), new[] { "fentaVio.exe" } },               // a listed name the archive doesn't hold
            { Line("a.txt"), new[] { "a.txt" } },                              // no fentaVio.exe
        };
    }

    [Theory, MemberData(nameof(Broken))]
    public void VerifyPackageRejectsABrokenPackage(string table, string[] files) {
        byte[] package = Zip(table, files);
        string home = NewHome();
        Assert.Equal(1, Run(Compile(package), home, "--verify-package").Code);
        // After a rejection, files may exist only inside this package's own runtime folder, so
        // "../x" must not have been written beside it, and no temporary file may be left over.
        foreach (string f in Directory.GetFiles(Path.Combine(home, ".local/share/fentaVio"), "*", SearchOption.AllDirectories)) {
            Assert.StartsWith(RuntimeOf(home, package) + "/", f);
            Assert.DoesNotContain(".tmp.", f);
        }
    }

    [Fact]
    public void RelaunchRewritesADamagedFile() {
        byte[] package = Zip(Line("fentaVio.exe"), "fentaVio.exe");
        string exe = Compile(package), home = NewHome(), file = Path.Combine(RuntimeOf(home, package), "fentaVio.exe");
        Assert.Equal(0, Run(exe, home, "--verify-package").Code);
        // Overwrites the unpacked file so that the second run must notice the hash mismatch and
        // write the file again from the package.
        File.WriteAllText(file, "damaged");
        Assert.Equal(0, Run(exe, home, "--verify-package").Code);
        Assert.Equal("fentaVio.exe", File.ReadAllText(file));
        Assert.Empty(Directory.GetFiles(RuntimeOf(home, package), "*.tmp.*"));
    }
}
