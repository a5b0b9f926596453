using System.Diagnostics;
using Xunit;

namespace FentaRa.Tests;

/// <summary>Import with SQL scripts, against the VelbeVan server, SQL Server and SQLCMD stand-ins.</summary>
public class SqlImportTests : IDisposable
{
    const string DbId = "6f1c2a3e-0d4b-4b8e-9a51-3c1f2e7d8b90";
    const string Password = "s3 \"x\\";

    readonly string dir = Files.NewFolder();
    readonly string packages;
    readonly StandIn server = new("velbevan_server.py", "--user", "admin", "--password", "secret", "--db-id", DbId);
    readonly StandIn sqlServer;

    public SqlImportTests()
    {
        sqlServer = new("sqlserver.py", "--user", "sa", "--password", Password, "--data", Path.Combine(dir, "data"),
            "--database", "VelbeVanDB=" + DbId, "--database", "OtherDB=" + Guid.NewGuid());
        // Spaces and quotes in the scripts' path and in the password go through QuoteSqlCmdArg.
        packages = Directory.CreateDirectory(Path.Combine(dir, "my \"packages\"")).FullName;
        // More than two scripts, so that the file system's own order is unlikely to be name order.
        Package("Pkg", "001_create.sql", "CREATE TABLE Log (Step INTEGER);\nGO\n", "002_insert.sql", "INSERT INTO Log VALUES (2);\nGO\n",
            "003_insert.sql", "INSERT INTO Log VALUES (3);", "004_insert.sql", "INSERT INTO Log VALUES (4);");
        // The table does not exist, so SQLCMD reports an error on the first script.
        Package("Bad", "001_bad.sql", "INSERT INTO Missing VALUES (1);\n");
    }

    void Package(string name, params string[] scriptsAndTexts)
    {
        Files.Package(packages, name + ".xml", name);
        string sql = Directory.CreateDirectory(Path.Combine(packages, name, "SQL")).FullName;
        for (int i = 0; i < scriptsAndTexts.Length; i += 2)
        {
            File.WriteAllText(Path.Combine(sql, scriptsAndTexts[i]), scriptsAndTexts[i + 1]);
        }
    }

    public void Dispose()
    {
        server.Dispose();
        sqlServer.Dispose();
        Directory.Delete(dir, true);
    }

    (int Code, string Output) Import(string package, string change = "", bool sqlcmdOption = true, string path = null)
    {
        // Each change of the form "option value" replaces one entry, and "no-db" drops them all,
        // including -q. The change is split on single spaces, so its value cannot contain a space.
        var db = new Dictionary<string, string> { ["-z"] = $"127.0.0.1,{sqlServer.Port}", ["-v"] = "sa", ["-k"] = Password, ["-d"] = "VelbeVanDB" };
        if (sqlcmdOption)
        {
            db["-q"] = Path.Combine(Cli.Root, "stubs", "sqlcmd.exe");
        }
        if (change == "no-db")
        {
            db.Clear();
        }
        else if (change != "")
        {
            db[change.Split(' ')[0]] = change.Split(' ')[1];
        }
        var args = Cli.Login(server.Port, "-i").Concat(new[] { "-r", Path.Combine(packages, package + ".xml") }).Concat(db.SelectMany(o => new[] { o.Key, o.Value }));
        return Cli.RunIn(dir, null, path, args.ToArray());
    }

    string Query(string sql)
    {
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        foreach (string arg in new[] { "-c", "import sqlite3, sys; print(sqlite3.connect(sys.argv[1]).execute(sys.argv[2]).fetchall())", Path.Combine(dir, "data", "VelbeVanDB.db"), sql })
        {
            start.ArgumentList.Add(arg);
        }
        using Process process = Process.Start(start);
        return process.StandardOutput.ReadToEnd().Trim();
    }

    [Fact]
    public void ImportAppliesThePackageScriptsInNameOrder()
    {
        var (code, output) = Import("Pkg");

        Assert.Equal(0, code);
        Assert.Contains("Applying 004_insert.sql...", output);
        // Rowid order is insertion order, so this shows the order in which the scripts ran.
        Assert.Equal("[(2,), (3,), (4,)]", Query("SELECT Step FROM Log ORDER BY rowid"));
    }

    [Fact]
    public void WithoutQTheFirstSqlcmdOnPathIsFoundThroughWhereExe()
    {
        // where.exe sits in the working folder, while the empty SQLCMD.EXE in later comes after
        // stubs on PATH. Success therefore means the first match on PATH was used. The ':'
        // separator is the Unix one.
        File.Copy(Path.Combine(Cli.Root, "stubs", "where.exe"), Path.Combine(dir, "where.exe"));
        string later = Directory.CreateDirectory(Path.Combine(dir, "later")).FullName;
        File.WriteAllText(Path.Combine(later, "SQLCMD.EXE"), "");
        string path = string.Join(":", Path.Combine(Cli.Root, "stubs"), later, Environment.GetEnvironmentVariable("PATH"));

        var (code, _) = Import("Pkg", sqlcmdOption: false, path: path);

        Assert.Equal(0, code);
        Assert.Equal("[(2,), (3,), (4,)]", Query("SELECT Step FROM Log ORDER BY rowid"));
    }

    [Theory]
    [InlineData("Pkg", "-d OtherDB", "Invalid -d \"OtherDB\" vs -s", 0)]
    [InlineData("Pkg", "-k wrong", "Login failed for user 'sa'.", 0)]
    [InlineData("Pkg", "no-db", "Db connection arguments are not specified", 0)]
    [InlineData("Bad", "", "Error reported by SQLCMD.EXE while applying the script.", 1)]
    public void ImportWithSqlStopsOnAnError(string package, string change, string why, int setsPosted)
    {
        var (code, output) = Import(package, change);

        Assert.Equal(80, code);
        Assert.Contains(why, output);
        // The Bad package's set is posted before its script fails, so one set is listed. The other
        // failures happen before anything is posted.
        Assert.Contains($"Listing {setsPosted} customization sets", Cli.Run(Cli.Login(server.Port, "-l")).Output);
    }
}
