using System.Diagnostics;

namespace FentaRa.Tests;

/// <summary>Runs the built FentaRa.dll as a user does and hands back its exit code and console output.</summary>
static class Cli
{
    public static readonly string Root = FindRoot();

    // The program is built in the same configuration as these tests.
    public static readonly string ProgramDir = Path.Combine(Root, "src", "bin",
        new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent.Name, "net10.0");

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
        start.ArgumentList.Add(Path.Combine(ProgramDir, "FentaRa.dll"));
        foreach (string arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        if (path != null)
        {
            start.Environment["PATH"] = path;
        }
        using Process process = Process.Start(start);
        process.StandardInput.Write(input ?? "");
        process.StandardInput.Close();
        Task<string> error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    static string FindRoot()
    {
        DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "FentaRa.sln")))
        {
            dir = dir.Parent;
        }
        return dir.FullName;
    }
}
