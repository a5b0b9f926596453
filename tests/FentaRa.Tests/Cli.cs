using System.Diagnostics;

namespace FentaRa.Tests;

/// <summary>Runs the built FentaRa.dll as a user does and hands back its exit code and console output.</summary>
static class Cli
{
    public static readonly string Root = FindRoot();

    // The program is built in the same configuration as these tests.
    public static readonly string ProgramDir = Path.Combine(Root, "src", "bin",
        new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent.Name, "net10.0");

    /// <summary>The mode and the login to the VelbeVan server stand-in's account.</summary>
    public static string[] Login(int port, string mode) =>
        new[] { mode, "-s", $"http://127.0.0.1:{port}/Designer", "-u", "admin", "-p", "secret" };

    /// <summary>
    /// Runs the program from the repository root, with empty standard input and the inherited PATH.
    /// </summary>
    public static (int Code, string Output) Run(params string[] args) => RunIn(null, null, null, args);

    public static (int Code, string Output) RunIn(string workDir, string input, string path, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = workDir ?? Root,
        };
        // The dll path comes first, so every argument here reaches the program as given, with no
        // shell quoting or splitting.
        start.ArgumentList.Add(Path.Combine(ProgramDir, "FentaRa.dll"));
        foreach (string arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        if (path != null)
        {
            // Replaces PATH only in the child's environment, so the program looks for tools in the
            // given folders alone.
            start.Environment["PATH"] = path;
        }
        using Process process = Process.Start(start);
        process.StandardInput.Write(input ?? "");
        // Closing standard input gives the program end of input, so any read of the console
        // returns instead of waiting.
        process.StandardInput.Close();
        // Standard error is drained in the background while standard output is read, so neither
        // pipe can fill and stall the program. The output returned is all of stdout followed by
        // all of stderr, not the two interleaved.
        Task<string> error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    static string FindRoot()
    {
        // Walks up from the test output folder to the first folder that holds FentaRa.sln. If no
        // parent has it, Parent becomes null and this throws.
        DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "FentaRa.sln")))
        {
            dir = dir.Parent;
        }
        return dir.FullName;
    }
}

/// <summary>A stand-in from stubs/, started on a free port; what it writes to stderr is kept.</summary>
sealed class StandIn : IDisposable
{
    readonly Process process;
    readonly System.Text.StringBuilder log = new();

    public StandIn(string script, params string[] args)
    {
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in new[] { Path.Combine(Cli.Root, "stubs", script), "--port", "0" }.Concat(args))
        {
            start.ArgumentList.Add(arg);
        }
        process = Process.Start(start);
        // Lines arrive on another thread, so every append and every read of Log takes the same
        // lock.
        process.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        process.BeginErrorReadLine();
        Port = int.Parse(process.StandardOutput.ReadLine().Split(' ').Last());
    }

    public int Port { get; }

    public string Log { get { lock (log) return log.ToString(); } }

    public void Dispose()
    {
        process.Kill(true);
        process.Dispose();
    }
}

static class Files
{
    public static string NewFolder() => Directory.CreateTempSubdirectory("fentara-").FullName;

    public static string Package(string dir, string file, string name, string type = "Basic")
    {
        // Name and type go into the XML unescaped. The text is returned so that tests can compare
        // exported files with it.
        string xml = $"<CustomizationSet name=\"{name}\" type=\"{type}\"><Entity name=\"E\" /></CustomizationSet>";
        File.WriteAllText(Path.Combine(dir, file), xml);
        return xml;
    }

    public static void Zip(string path, params string[] entriesAndContents)
    {
        using var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create);
        // Takes entry name and content in pairs. An odd count fails on the last name.
        for (int i = 0; i < entriesAndContents.Length; i += 2)
        {
            using var writer = new StreamWriter(zip.CreateEntry(entriesAndContents[i]).Open());
            writer.Write(entriesAndContents[i + 1]);
        }
    }
}
