/*
 * Runs the launcher executable as a child process under mono and checks its exit code, standard
 * output and trimmed standard error for each command-line case. The launcher and stubs paths come
 * from assembly metadata attributes, so the test build must embed the keys "Launcher" and "Stubs".
 * Each test makes its own temp folder, so the tests share only those paths. By the expected codes,
 * 0 is success, 1 a bad disc or missing build, 2 an option error and 3 a launcher file or helper
 * problem.
 */
using System.Diagnostics;
using System.Reflection;
using Xunit;

public class LauncherTests
{
    /// <summary>
    /// A missing "Launcher" key or a duplicate key throws during type initialization, which fails
    /// every test in the class.
    /// </summary>
    static readonly Dictionary<string, string?> Paths = typeof(LauncherTests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().ToDictionary(a => a.Key, a => a.Value);
    static readonly string Exe = Paths["Launcher"]!;

    // Starts the exe under mono the way a user does, by default from stubs/.
    static (int Code, string Out, string Err) Run(string[] args, string? folder = null, string? exe = null)
    {
        var info = new ProcessStartInfo("mono") { WorkingDirectory = folder ?? Paths["Stubs"], RedirectStandardOutput = true, RedirectStandardError = true };
        // The exe path goes first, so mono runs it and the test arguments follow it; ArgumentList
        // passes each entry as one argument, so a disc name with a space and a quote arrives
        // intact.
        foreach (var arg in args.Prepend(exe ?? Exe)) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        // Stderr is read asynchronously while stdout is read to the end, so a child that fills one
        // pipe cannot stall while the test waits on the other.
        var err = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Only stderr is trimmed, so error messages compare exactly, while stdout keeps its final
        // newline, which is why the version check expects "\n".
        return (process.ExitCode, output, err.Result.Trim());
    }

    /// <summary>
    /// Each call returns a new, unique folder, and nothing here deletes it.
    /// </summary>
    static string NewFolder() => Directory.CreateTempSubdirectory("toca").FullName;

    /// <summary>
    /// The empty InlineData runs with no arguments, so a bare call and --help after an unknown
    /// option both print usage and exit 0.
    /// </summary>
    [Theory]
    [InlineData]
    [InlineData("--bogus", "--help")]
    public void HelpPrintsUsage(params string[] args)
    {
        var (code, output, _) = Run(args);
        Assert.Equal(0, code);
        Assert.StartsWith("Usage: TocaRecomp.exe --disc PATH", output);
    }

    [Fact]
    public void VersionWorksOnlyAlone()
    {
        var (code, output, _) = Run(["--version"]);
        Assert.Equal(0, code);
        Assert.EndsWith(" Recompilation 0.1.0-preview.1\n", output);
        // Any other option next to --version makes it an unknown option, with exit 2 and empty
        // stdout.
        Assert.Equal((2, "", "Unknown option --version. Run --help for usage."), Run(["--version", "--no-save"]));
    }

    [Theory]
    [InlineData("Provide your disc path with --disc.", "--no-save")]
    [InlineData("--disc requires a path.", "--disc")]
    [InlineData("--data-dir requires a path.", "--disc", "d", "--data-dir", "--no-save")]
    [InlineData("Choose either --windowed or --fullscreen.", "--windowed", "--fullscreen")]
    [InlineData("Choose either --direct or --setup-only.", "--disc", "d", "--direct", "--setup-only")]
    [InlineData("--frame-limit requires a nonnegative integer.", "--frame-limit", "-1")]
    [InlineData("Unknown option --bogus. Run --help for usage.", "--disc", "d", "--bogus")]
    public void OptionErrorsExitTwo(string message, params string[] args) =>
        Assert.Equal((2, "", message), Run(args));

    [Fact]
    public void MissingScriptExitsThree()
    {
        var folder = NewFolder();
        var exe = Path.Combine(folder, "TocaRecomp.exe");
        // The exe is copied alone into an empty folder, so support/Launch-Windows.ps1 is absent
        // beside it.
        File.Copy(Exe, exe);
        Assert.Equal((3, "", "Could not access the launcher files. Missing support/Launch-Windows.ps1 next to the launcher."),
            Run(["--disc", folder], folder, exe));
    }

    // Launches on a new disc folder with --frame-limit 3; returns the disc, the data directory and the exit code.
    static (string Disc, string Data, int Code) Launch(string name, params string[] args)
    {
        var folder = NewFolder();
        var disc = Directory.CreateDirectory(Path.Combine(folder, name)).FullName;
        var data = Path.Combine(folder, "data");
        // The frame limit of 3 keeps each run short and is what the log later reports.
        return (disc, data, Run([.. args, "--disc", disc, "--data-dir", data, "--frame-limit", "3"]).Code);
    }

    static string Log(string data) => File.ReadAllText(Path.Combine(data, "logs", "game.log"));

    static bool CardWritten(string data) => File.Exists(Path.Combine(data, "saves", "memory-card.mcd"));

    [Fact]
    public void LaunchRunsTheGame()
    {
        // The name holds a space and a double quote, to check that the path reaches the game
        // unchanged.
        var (disc, data, code) = Launch("my \"disc");
        Assert.Equal(0, code);
        Assert.Equal($"disc: {disc}\ndisplay: window\nframes: 3\n", Log(data));
        Assert.True(CardWritten(data));
    }

    [Fact]
    public void OptionsReachTheGame()
    {
        var (_, data, code) = Launch("disc", "--fullscreen", "--no-save");
        Assert.Equal(0, code);
        Assert.Contains("display: fullscreen\n", Log(data));
        Assert.False(CardWritten(data));
    }

    [Fact]
    public void SetupOnlyThenDirect()
    {
        var (disc, data, code) = Launch("disc", "--setup-only");
        Assert.Equal(0, code);
        Assert.True(File.Exists(Path.Combine(data, "setup", "build", "game")));
        // With --setup-only the build is produced but the game never runs, so no logs folder
        // exists.
        Assert.False(Directory.Exists(Path.Combine(data, "logs")));

        // --direct then runs the game from the build left in the data directory.
        Assert.Equal(0, Run(["--disc", disc, "--data-dir", data, "--direct", "--frame-limit", "1"]).Code);
        Assert.Contains("frames: 1\n", Log(data));

        var fresh = Path.Combine(data, "fresh");
        Assert.Equal((1, "", $"No build in {fresh}/build yet. Run once without --direct."),
            Run(["--disc", disc, "--setup-dir", fresh, "--direct"]));
    }

    [Theory]
    [InlineData("nope", "Disc not found: ")]
    [InlineData("disc.txt", "The disc must be an ISO, a DVD CHD or a folder of extracted disc files: ")]
    public void BadDiscExitsOne(string name, string message)
    {
        var disc = Path.Combine(NewFolder(), name);
        // Only the .txt case creates a file; "nope" stays absent.
        if (name.EndsWith(".txt")) File.WriteAllText(disc, "");
        Assert.Equal((1, "", message + disc), Run(["--disc", disc]));
    }

    [Fact]
    public void NoPowerShellExitsThree()
    {
        var folder = NewFolder();
        var (code, _, err) = Run(["--disc", folder], folder);
        Assert.Equal(3, code);
        // Only the start of the helper error is checked.
        Assert.StartsWith("Could not start the Windows launcher helper.", err);
    }
}
