using Xunit;

namespace FentaRa.Tests;

/// <summary>List, import, export and data-configuration import against the VelbeVan server stand-in.</summary>
public class ServerJobTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own server with no sets
    /// and its own folder.
    /// </summary>
    readonly StandIn server = new("velbevan_server.py", "--user", "admin", "--password", "secret");
    readonly string dir = Files.NewFolder();

    (int Code, string Output) Run(string mode, params string[] rest) =>
        Cli.RunIn(dir, null, null, Cli.Login(server.Port, mode).Concat(rest).ToArray());

    public void Dispose()
    {
        server.Dispose();
        Directory.Delete(dir, true);
    }

    [Fact]
    public void ListShowsImportedSetsSortedByName()
    {
        // Zeta is imported first, so the sorted listing comes from the program and not from the
        // import order.
        Files.Package(dir, "z.xml", "Zeta");
        Files.Package(dir, "a.xml", "Alpha");
        Assert.Equal(0, Run("-i", "-r", "z.xml").Code);
        Assert.Equal(0, Run("-i", "-r", "a.xml").Code);

        var (code, output) = Run("-l");

        Assert.Equal(0, code);
        Assert.Contains("Listing 2 customization sets\n  Alpha\n  Zeta\n", output);
    }

    [Fact]
    public void ImportPostsXmlZipAndWildcardPackagesInNaturalOrder()
    {
        Files.Package(dir, "Pkg10.xml", "Ten");
        Files.Package(dir, "Pkg2.xml", "Two");
        Files.Zip(Path.Combine(dir, "Zipped.zip"), "Inner.xml", "<CustomizationSet name=\"Zipped\" type=\"Basic\" />");

        var (code, output) = Run("-i", "-r", "Pkg*.xml", "-r", "Zipped.zip", "--ignore-audit-config", "true");

        Assert.Equal(0, code);
        // Pkg2 comes before Pkg10 in natural order. Ordinal order would put Pkg10 first, because
        // '1' sorts before '2'.
        Assert.True(output.IndexOf("Pkg2.xml") < output.IndexOf("Pkg10.xml"));
        Assert.Contains("Sending customization set \"Zipped\" (package \"Inner.xml\") to server...", output);
        Assert.Contains("ignoreAuditConfig=True", server.Log);
        Assert.Contains("  Ten\n  Two\n  Zipped\n", Run("-l").Output);
    }

    [Fact]
    public void ExportWritesFilesThatImportAgain()
    {
        string xml = Files.Package(dir, "in.xml", "Alpha");
        Files.Package(dir, "b1.xml", "Beta1");
        Files.Package(dir, "b2.xml", "Beta2");
        Assert.Equal(0, Run("-i", "-r", "*.xml").Code);
        string outDir = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;

        Assert.Equal(0, Run("-e", "-c", "Alpha", "-x", "alpha.xml").Code);
        // A wildcard exports every matching set to its own file in the folder, named after the
        // set.
        Assert.Equal(0, Run("-e", "-c", "Beta*", "-w", "out").Code);

        Assert.Equal(xml, File.ReadAllText(Path.Combine(dir, "alpha.xml")));
        Assert.Equal(new[] { "Beta1.xml", "Beta2.xml" }, Directory.GetFiles(outDir).Select(Path.GetFileName).Order());
        Assert.Equal(0, Run("-i", "-r", "alpha.xml").Code);
        // Exporting again into the same folder stops at the first file that already exists.
        // Without -o, -x also refuses to replace an existing file.
        var (code, output) = Run("-e", "-c", "Beta*", "-w", "out");
        Assert.Equal(80, code);
        Assert.Contains("Beta1.xml' already exists!", output);
        File.WriteAllText(Path.Combine(dir, "alpha.xml"), "old");
        Assert.Equal(80, Run("-e", "-c", "Alpha", "-x", "alpha.xml").Code);
        Assert.Equal(0, Run("-e", "-c", "Alpha", "-x", "alpha.xml", "-o").Code);
        Assert.Equal(xml, File.ReadAllText(Path.Combine(dir, "alpha.xml")));
    }

    [Fact]
    public void ImportDataConfigurationPostsXmlAndZipPackages()
    {
        // Cfg1 has a namespaced root and Cfg2 does not, so both forms must be accepted.
        File.WriteAllText(Path.Combine(dir, "Cfg1.xml"), "<DataConfigDeploymentPackageClass xmlns=\"urn:cfg\"><Name>Cfg1</Name></DataConfigDeploymentPackageClass>");
        Files.Zip(Path.Combine(dir, "Cfg2.zip"), "Cfg2.xml", "<DataConfigDeploymentPackageClass><Name>Cfg2</Name></DataConfigDeploymentPackageClass>");

        var (code, output) = Run("-g", "-r", "Cfg1.xml", "-r", "Cfg2.zip");

        Assert.Equal(0, code);
        Assert.Contains("Sending data configuration set \"Cfg1\" to server...", output);
        Assert.Contains("Sending data configuration set \"Cfg2\" (package \"Cfg2.zip\"->\"Cfg2.xml\") to server...", output);
        // Split gives one more part than there are matches, so this counts exactly two imports.
        Assert.Equal(2, output.Split("Data Configuration set was imported with id").Length - 1);
    }

    [Fact]
    public void WrongPasswordFailsAuthentication()
    {
        // Goes through Cli.Run and not Run, so the wrong password is the only change from the good
        // login.
        var (code, output) = Cli.Run("-l", "-s", $"http://127.0.0.1:{server.Port}/Designer", "-u", "admin", "-p", "wrong");

        Assert.Equal(80, code);
        Assert.Contains("Authentication failed with the provided credentials", output);
    }

    [Theory]
    [InlineData("advanced.xml", "Unsupported customization set type: Advanced")]
    [InlineData("noname.xml", "Invalid package file")]
    [InlineData("none.zip", "contains no xml file.")]
    [InlineData("two.zip", "contains multiple xml files.")]
    [InlineData("missing*.xml", "No files were found matching the pattern.")]
    public void BadPackageStopsTheImport(string package, string why)
    {
        Files.Package(dir, "advanced.xml", "Adv", "Advanced");
        File.WriteAllText(Path.Combine(dir, "noname.xml"), "<CustomizationSet type=\"Basic\" />");
        // The only xml sits in a subfolder of the zip, and that counts as no xml file.
        Files.Zip(Path.Combine(dir, "none.zip"), "sub/a.xml", "<a />");
        Files.Zip(Path.Combine(dir, "two.zip"), "a.xml", "<a />", "b.xml", "<b />");

        var (code, output) = Run("-i", "-r", package);

        Assert.Equal(80, code);
        Assert.Contains(why, output);
        // No set was posted, so a bad package leaves the server unchanged.
        Assert.Contains("Listing 0 customization sets", Run("-l").Output);
    }

    [Theory]
    [InlineData("-c Alpha -c Beta -x a.xml", "-x can't be specified when you specify multiple -c")]
    [InlineData("-c Al* -x a.xml", "-x can't be specified when you specify multiple -c")]
    [InlineData("-c Alpha", "Exactly one of -w or -x must be specified with -e.")]
    public void BadExportTargetStopsTheExport(string args, string why)
    {
        var (code, output) = Run("-e", args.Split(' '));

        Assert.Equal(80, code);
        Assert.Contains(why, output);
    }
}
