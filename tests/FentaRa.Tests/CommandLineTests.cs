using Xunit;

namespace FentaRa.Tests;

public class CommandLineTests
{
    /// <summary>
    /// Nothing listens on port 1, so any command that reaches the server fails with a refused
    /// connection.
    /// </summary>
    const string Login = "-s http://127.0.0.1:1/Designer -u admin -p pw";

    [Theory]
    [InlineData("")]
    [InlineData("-?")]
    [InlineData("-df 2 -?")] // No debug-support assembly here: the arguments stay as given.
    public void UsageShowsHeaderAndEachOption(string args)
    {
        // Removing empty entries makes "" an empty command line, which shows the usage.
        var (code, output) = Cli.Run(args.Split(' ', StringSplitOptions.RemoveEmptyEntries));

        Assert.Equal(0, code);
        Assert.Contains("Syntax/usage overview:", output);
        Assert.Contains("The -l main command lists customization sets", output);
        Assert.Contains("-q specifies the absolute path to the SQLCMD.EXE", output);
        Assert.DoesNotContain("FATAL", output);
    }

    [Theory]
    [InlineData("-l", "-s, --server is mandatory")]
    [InlineData("-e " + Login, "-e requires -c.")]
    [InlineData("-i " + Login + " -r pkg.xml -c X", "-c can't be specified with -i or -g.")]
    [InlineData("-l " + Login + " -T soon", "Invalid value 'soon' for argument -t")]
    [InlineData("-e " + Login + " -c X -w /no/such/folder", "Directory '/no/such/folder' does not exist.")]
    [InlineData("-l " + Login + " --colour red", "Unknown argument '--colour'.")]
    [InlineData("-i -g " + Login + " -r pkg.xml", "Exactly one of -l, -i, -e or -g must be specified.")]
    [InlineData("-l " + Login + " -z db -d VelbeVanDB", "-z requires -i or -g.")]
    [InlineData("-l " + Login + " extra", "Unknown argument 'extra'.")]
    public void BadCommandLineSaysWhyAndFails(string args, string why)
    {
        // A plain split is enough here because no test case has two spaces in a row.
        var (code, output) = Cli.Run(args.Split(' '));

        Assert.Equal(80, code);
        Assert.Contains(why, output);
        Assert.Contains("Command line argument parsing failed.", output);
    }

    [Fact]
    public void DebugFlag4ShowsParsedArguments()
    {
        var (_, output) = Cli.Run(("-df 4 -l " + Login + " --timeout 7").Split(' '));

        Assert.Contains("DEBUG: ShowParsedArguments {", output);
        Assert.Contains("-s, --server: http://127.0.0.1:1/Designer", output);
        Assert.Contains("-t, --timeout: 7", output);
        Assert.Contains("-x, --to-file: (omitted)", output);
    }

    [Fact]
    public void DebugFlag1WaitsForEnter()
    {
        // The newline on standard input answers the wait for Enter, so the run ends.
        var (code, output) = Cli.RunIn(null, "\n", null, "-df", "1", "-?");

        Assert.Equal(0, code);
        Assert.Contains("DEBUG: Press <ENTER> to exit...", output);
    }

    [Fact]
    public void DebugFlagWithoutNumberFailsBeforeLogging()
    {
        // Exit code 90 and no version banner show that the failure came before logging started.
        var (code, output) = Cli.Run("-df", "-l");

        Assert.Equal(90, code);
        Assert.Contains("FATAL L0 ERROR", output);
        Assert.DoesNotContain("FentaRa v", output);
    }

    [Fact]
    public void ConsoleGetsTheReasonAndTheLogFileTheDetails()
    {
        // Unique user and password pick out this run in the shared log file, and make it certain
        // that a password found in the log comes from this run. Searching from the user's position
        // ignores older runs; if the user is missing, IndexOf gives -1 and Substring throws.
        string user = "u-" + Guid.NewGuid(), password = "pw-" + Guid.NewGuid();
        var (code, output) = Cli.Run("-l", "-s", "http://127.0.0.1:1/Designer", "-u", user, "-p", password);

        string log = File.ReadAllText(Path.Combine(Cli.ProgramDir, "logs", "FentaRa.log"));
        Assert.Equal(80, code);
        Assert.Contains("FATAL ERROR: ", output);
        Assert.Contains("Connection refused", output);
        Assert.DoesNotContain("at EvraRio.", output);
        Assert.Contains("at EvraRio.BrivemexApiWrapper", log.Substring(log.IndexOf(user)));
        Assert.DoesNotContain(password, log);
    }
}
