/*
 * Parses the launcher's command-line options, checks them, and forwards them to a PowerShell
 * script in the launcher's support folder, returning the script's exit code as its own. Main
 * answers help and version requests and turns argument, process-start and file errors into exit
 * codes 2 and 3. Launch parses options and starts the child process. ReadPath makes path options
 * absolute, and Quote escapes each forwarded argument so the child reads back the same strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

// A small Windows bootstrapper. Provisioning and game launch remain a PowerShell
// script that this native .exe starts.
internal static class TocaRecomp
{
    private const string Version = "0.1.0-preview.1";
    private const string Usage =
        "Usage: TocaRecomp.exe --disc PATH [--data-dir PATH] [--setup-dir PATH]\n" +
        "                     [--windowed | --fullscreen] [--direct | --setup-only]\n" +
        "                     [--no-save] [--frame-limit COUNT]\n\n" +
        "Run TOCA Race Driver 3 for Windows 11 x64 using your PS2 disc (SLUS-21182 v1.02).\n" +
        "--disc PATH          ISO, DVD CHD, or folder containing the extracted disc files.\n" +
        "--data-dir PATH      Saves, settings, caches, and runtime logs. Defaults to the launcher folder.\n" +
        "--setup-dir PATH     Portable toolchain and build files. Defaults to setup under the data folder.\n" +
        "--windowed          Open a window (default).\n" +
        "--fullscreen        Open fullscreen.\n" +
        "--direct            Launch an existing build without running setup.\n" +
        "--setup-only        Prepare or validate the local build and exit.\n" +
        "--no-save           Run without a memory card.\n" +
        "--frame-limit COUNT Stop after this many guest frames (0 means no limit).\n" +
        "--help              Show this help message.\n" +
        "--version           Show the launcher version.";

    /// <summary>
    /// Exit codes are 0 for help or version, 2 for bad options, 3 when the script is missing or
    /// PowerShell cannot start, and otherwise whatever the script returns.
    /// </summary>
    private static int Main(string[] args)
    {
        // --help anywhere in the list wins over every other option, even invalid ones.
        if (args.Length == 0 || Array.IndexOf(args, "--help") >= 0)
        {
            Console.WriteLine(Usage);
            return 0;
        }

        // --version is honoured only as the sole argument; combined with anything else it reaches
        // Launch and is rejected as an unknown option.
        if (args.Length == 1 && args[0] == "--version")
        {
            Console.WriteLine("TOCA Race Driver 3 Recompilation " + Version);
            return 0;
        }

        try
        {
            return Launch(args);
        }
        catch (ArgumentException e)
        {
            Console.Error.WriteLine(e.Message);
            return 2;
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            Console.Error.WriteLine("Could not start the Windows launcher helper. " + e.Message);
            return 3;
        }
        catch (IOException e)
        {
            Console.Error.WriteLine("Could not access the launcher files. " + e.Message);
            return 3;
        }
    }

    private static int Launch(string[] args)
    {
        String disc = null;
        String dataDirectory = AppDomain.CurrentDomain.BaseDirectory;
        String setupDirectory = null;
        // Stays null when neither display flag is given, which means windowed because nothing
        // extra is forwarded.
        String mode = null;
        bool direct = false;
        bool setupOnly = false;
        bool useSave = true;
        uint frameLimit = 0;

        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--disc":
                    disc = ReadPath(args, ref i);
                    break;
                case "--data-dir":
                    dataDirectory = ReadPath(args, ref i);
                    break;
                case "--setup-dir":
                    setupDirectory = ReadPath(args, ref i);
                    break;
                case "--windowed":
                case "--fullscreen":
                    // Repeating the same display flag is accepted; only mixing the two is an
                    // error.
                    if (mode != null && mode != args[i])
                        throw new ArgumentException("Choose either --windowed or --fullscreen.");
                    mode = args[i];
                    break;
                case "--direct":
                    direct = true;
                    break;
                case "--setup-only":
                    setupOnly = true;
                    break;
                case "--no-save":
                    useSave = false;
                    break;
                case "--frame-limit":
                    i++;
                    // NumberStyles.None rejects signs, spaces and separators, so "-1", "+5" and "
                    // 5" all fail; 0 is accepted and means no limit.
                    if (i == args.Length || !uint.TryParse(args[i], NumberStyles.None,
                        CultureInfo.InvariantCulture, out frameLimit))
                        throw new ArgumentException("--frame-limit requires a nonnegative integer.");
                    break;
                default:
                    throw new ArgumentException("Unknown option " + args[i] + ". Run --help for usage.");
            }
        }

        // These checks run after the loop, so option order does not matter; for example,
        // --setup-dir still defaults under a --data-dir given later.
        if (disc == null) throw new ArgumentException("Provide your disc path with --disc.");
        if (direct && setupOnly) throw new ArgumentException("Choose either --direct or --setup-only.");
        if (setupDirectory == null) setupDirectory = Path.Combine(dataDirectory, "setup");

        String script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "support", "Launch-Windows.ps1");
        if (!File.Exists(script))
            throw new IOException("Missing " + Path.Combine("support", "Launch-Windows.ps1") +
                " next to the launcher.");

        // The path values are already absolute, so the script does not depend on the current
        // directory to find them.
        var childArgs = new List<string> {
            "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", script,
            "-Disc", disc, "-DataDirectory", dataDirectory, "-SetupDirectory", setupDirectory
        };
        if (direct) childArgs.Add("-Direct");
        if (setupOnly) childArgs.Add("-SetupOnly");
        if (!useSave) childArgs.Add("-NoSave");
        if (mode == "--fullscreen") childArgs.Add("-Fullscreen");
        // A limit of 0 is left out entirely rather than passed as "-FrameLimit 0".
        if (frameLimit != 0) {
            childArgs.Add("-FrameLimit");
            childArgs.Add(frameLimit.ToString(CultureInfo.InvariantCulture));
        }

        // Start from an absolute Windows PowerShell path, independent of PATH.
        String powershellDir = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0");
        String powershell = Path.Combine(powershellDir, "powershell.exe");
        // The arguments are joined into one string, so each one is escaped first to survive the
        // child's command-line splitting.
        var info = new ProcessStartInfo(powershell, String.Join(" ", childArgs.ConvertAll(Quote)));
        info.UseShellExecute = false;
        // This replaces any inherited module path with the system module folder; other inherited
        // variables pass through unchanged.
        info.EnvironmentVariables["PSModulePath"] = Path.Combine(powershellDir, "Modules");
        using (var process = Process.Start(info))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    private static string ReadPath(string[] args, ref int index)
    {
        // Moves index onto the value, so the caller's loop increment then steps past it.
        string option = args[index++];
        // A value starting with "--" is treated as a forgotten path rather than a path, so "--disc
        // --windowed" fails here.
        if (index == args.Length || String.IsNullOrWhiteSpace(args[index]) ||
            args[index].StartsWith("--", StringComparison.Ordinal))
            throw new ArgumentException(option + " requires a path.");
        return Path.GetFullPath(args[index]);
    }

    private static string Quote(string value)
    {
        // Plain values are returned unquoted; an empty value falls through and becomes "" so it
        // still counts as an argument.
        if (value.Length != 0 && value.IndexOfAny(new char[] { ' ', '\t', '"' }) == -1)
            return value;

        var quoted = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char ch in value) {
            if (ch == '\\') backslashes++;
            else {
                // Backslashes before a quote are doubled and one more escapes the quote, so a\"b
                // becomes a\\\"b.
                if (ch == '"')
                    quoted.Append('\\', backslashes + 1);
                quoted.Append('\\', backslashes).Append(ch);
                backslashes = 0;
            }
        }
        // Trailing backslashes are doubled so the closing quote is not escaped; for example, C:\a
        // b\ becomes "C:\a b\\".
        return quoted.Append('\\', backslashes * 2).Append('"').ToString();
    }
}
