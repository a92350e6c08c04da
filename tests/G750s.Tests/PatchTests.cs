/*
 * Each test builds a temporary Program Files tree with a Splendid folder, an empty icm folder and
 * copies of a program that only sleeps, saved under both service names. It then runs G750s.exe
 * through a shell with ProgramFiles(x86) pointing at that tree and checks the log, the icm files
 * and which processes from the tree are running. Processes are matched to the tree through their
 * /proc exe link, so these checks rely on Linux procfs. Dispose kills whatever still runs from the
 * tree and deletes the tree, so no test sees another test's processes.
 */
using System.Diagnostics;

namespace G750s.Tests;

// Runs the built G750s.exe under mono, as a user does, on a temporary Program Files tree. All tests
// sit in this one class so that they run one at a time: the program kills the services by name.
public class PatchTests : IDisposable
{
    const string Completed = "ASUS G750 patch install completed, press any key to return.";
    static readonly string[] Profiles = { "G750JH_10DE_AF0D1720.icm", "G750JW_10DE_AF0D1720.icm" };
    static readonly string[] Services = { "ACMON.exe", "ColorUService.exe" };

    // tests/G750s.Tests/bin/<Configuration>/net10.0/
    static readonly string TestBin = AppContext.BaseDirectory;
    /// <summary>
    /// The folder above net10.0 gives the configuration name, for example Debug for
    /// bin/Debug/net10.0, and the patch and service builds are looked up under that same name.
    /// </summary>
    static readonly string Configuration = new DirectoryInfo(TestBin).Parent!.Name;
    /// <summary>
    /// Five levels up from tests/G750s.Tests/bin/&lt;Configuration&gt;/net10.0/ is the repository
    /// root.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(TestBin, "../../../../.."));
    static readonly string PatchBin = Path.Combine(Root, "src/bin", Configuration, "net48");
    static readonly string StubBin = Path.Combine(Root, "stubs/Splendid/bin", Configuration, "net10.0");

    /// <summary>
    /// As a field initializer this runs once per test instance, before the constructor, so each
    /// test gets a fresh directory.
    /// </summary>
    readonly string programFiles = Directory.CreateTempSubdirectory("g750s-").FullName;
    readonly string splendid;

    public PatchTests()
    {
        splendid = Path.Combine(programFiles, "ASUS", "Splendid");
        Directory.CreateDirectory(Path.Combine(splendid, "icm"));
        File.Copy(Path.Combine(StubBin, "Splendid.dll"), Path.Combine(splendid, "Splendid.dll"));
        File.Copy(Path.Combine(StubBin, "Splendid.runtimeconfig.json"), Path.Combine(splendid, "Splendid.runtimeconfig.json"));
        // The Splendid executable is copied under each service name and needs Splendid.dll and its
        // runtimeconfig beside it, which are copied above.
        foreach (string service in Services)
            File.Copy(Path.Combine(StubBin, "Splendid"), Path.Combine(splendid, service));
    }

    public void Dispose()
    {
        foreach (Process p in RunningFromTree())
            p.Kill();
        Directory.Delete(programFiles, true);
    }

    [Fact]
    public void ReplacesProfilesAndRestartsRunningServices()
    {
        foreach (string profile in Profiles)
            File.WriteAllText(IcmPath(profile), "old profile");
        // Starting the services first lets the test check that these exact processes were ended
        // and replaced.
        Process[] first = Services.Select(s => Process.Start(Path.Combine(splendid, s))!).ToArray();

        (int exitCode, string output) = RunPatch(PatchBin);

        Assert.Equal(0, exitCode);
        Assert.Contains(Completed, output);
        AssertProfilesBundled();
        Assert.All(first, p => Assert.True(p.HasExited));
        // RunningServiceNames sorts its names, and Services is already in that order, so each
        // service must be running exactly once.
        Assert.Equal(Services, RunningServiceNames());
    }

    [Fact]
    public void CopiesProfilesAndStartsServicesWhenNoneArePresent()
    {
        (int exitCode, string output) = RunPatch(PatchBin);

        Assert.Equal(0, exitCode);
        Assert.Contains(Completed, output);
        AssertProfilesBundled();
        Assert.Equal(Services, RunningServiceNames());
    }

    [Fact]
    public void KeepsProfilesAndReportsFailureWhenBundledProfilesAreMissing()
    {
        // The working directory has no icm folder, so UpdateICM fails before deleting the old files.
        foreach (string profile in Profiles)
            File.WriteAllText(IcmPath(profile), "old profile");

        (int exitCode, string output) = RunPatch(programFiles);

        // This failure shows up only in the output, not in the exit code.
        Assert.Equal(0, exitCode);
        Assert.DoesNotContain(Completed, output);
        Assert.Contains("UpdateICM failed: Bundled icm files not found", output);
        Assert.Contains("ASUS G750 patch install failed, press any key to return.", output);
        Assert.All(Profiles, profile => Assert.Equal("old profile", File.ReadAllText(IcmPath(profile))));
        Assert.Equal(Services, RunningServiceNames());
    }

    [Fact]
    public void FailsWithoutCompletionWhenAServiceExecutableIsMissing()
    {
        File.Delete(Path.Combine(splendid, "ColorUService.exe"));

        (int exitCode, string output) = RunPatch(PatchBin);

        Assert.NotEqual(0, exitCode);
        Assert.DoesNotContain(Completed, output);
        // A missing executable must also leave the service that does exist stopped.
        Assert.Empty(RunningServiceNames());
    }

    string IcmPath(string profile) => Path.Combine(splendid, "icm", profile);

    void AssertProfilesBundled()
    {
        // The expected bytes come from the icm folder next to the built G750s.exe.
        foreach (string profile in Profiles)
            Assert.Equal(File.ReadAllBytes(Path.Combine(PatchBin, "icm", profile)), File.ReadAllBytes(IcmPath(profile)));
    }

    // The services the program starts inherit its output, so it goes to a file and only the
    // program's own exit is waited for; standard input is closed, so Console.ReadKey returns.
    (int, string) RunPatch(string workingDirectory)
    {
        // Inside the shell command, $0 is the path to G750s.exe and $1 is the temporary tree.
        var start = new ProcessStartInfo("/bin/sh")
        {
            // The README's start command; env sets ProgramFiles(x86), a name the shell drops.
            ArgumentList = { "-c", "exec env MONO_IOMAP=all \"ProgramFiles(x86)=$1\" mono \"$0\" > \"$1/patch.log\" 2>&1 < /dev/null",
                Path.Combine(PatchBin, "G750s.exe"), programFiles },
            WorkingDirectory = workingDirectory,
        };
        using Process patch = Process.Start(start)!;
        // If the program is still running after 60 seconds, the test fails here instead of
        // hanging.
        Assert.True(patch.WaitForExit(60_000));
        return (patch.ExitCode, File.ReadAllText(Path.Combine(programFiles, "patch.log")));
    }

    string[] RunningServiceNames() =>
        RunningFromTree().Select(p => Path.GetFileName(ExecutableOf(p)!)).Order().ToArray();

    IEnumerable<Process> RunningFromTree() =>
        Process.GetProcesses().Where(p => ExecutableOf(p)?.StartsWith(splendid + "/") == true).ToList();

    static string? ExecutableOf(Process p)
    {
        // The exe link cannot be read for other users' processes or ones that have already exited,
        // so those return null and are skipped.
        try { return new FileInfo($"/proc/{p.Id}/exe").LinkTarget; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}
