using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using CommandLineParser.Arguments;
using CommandLineParser.Validation;
using System.Data.SqlClient;
using System.Diagnostics;

namespace EvraRio
{
    // ExactlyOneUsed makes -l, -i, -e and -g exclusive; the DistinctGroups rules below also bar
    // -z, -c, -r, -w, -x, -o and --ignore-audit-config from the conflicting commands.
    [ArgumentGroupCertification("l,i,e,g", EArgumentGroupCondition.ExactlyOneUsed, Description = "Exactly one of -l, -i, -e or -g must be specified.")]
    [ArgumentRequiresOtherArgumentsCertification("e", "c", Description = "-e requires -c.")]
    [ArgumentRequiresOtherArgumentsCertification("i", "r", Description = "-i requires -r.")]
    [ArgumentRequiresOtherArgumentsCertification("g", "r", Description = "-g requires -r.")]
    [DistinctGroupsCertification("z", "l,e", Description = "-z requires -i or -g.")]
    [ArgumentRequiresOtherArgumentsCertification("z", "d", Description = "-z requires -d.")]
    [ArgumentRequiresOtherArgumentsCertification("k", "z", Description = "-k requires -z.")]
    [ArgumentRequiresOtherArgumentsCertification("k", "v", Description = "-k requires -v.")]
    [ArgumentRequiresOtherArgumentsCertification("v", "z", Description = "-v requires -z.")]
    [ArgumentRequiresOtherArgumentsCertification("q", "z", Description = "-q requires -z.")]

    [DistinctGroupsCertification("c", "i,g", Description = "-c can't be specified with -i or -g.")]
    [DistinctGroupsCertification("r", "l,e", Description = "-r can't be specified with -l or -e.")]
    [DistinctGroupsCertification("w", "x", Description = "-w can't be specified with -x.")]
    [DistinctGroupsCertification("w,x", "l,i,g", Description = "-w or -x can't be specified with -l, -i or -g.")]
    [DistinctGroupsCertification("o", "l,i,g", Description = "-o can't be specified with -l, -i or -g.")]
    [DistinctGroupsCertification("ignore-audit-config", "l,e", Description = "--ignore-audit-config can't be specified with -l or -e.")]
    class CliOptions
    {
        // Shown before the per-option help. The syntax lines group -z, -v, -k, -d and -q because
        // the certification attributes tie them together.
        public const string UsageHeader =
@"FentaRa is a tool for importing & exporting
system customization sets in & from VelbeVan servers.

Syntax/usage overview:
  FentaRa.exe -l -s <value> -u <value> -p <value> [-t <value>]

  Or:
  FentaRa.exe -i -s <value> -u <value> -p <value> [-t <value>]
                         -r <value> [...n] [--ignore-audit-config {true|false}]
                         [
                           -z <value> [-v <value> -k <value>] -d <value>
                           [-q <value>]
                         ]

  Or:
  FentaRa.exe -e -s <value> -u <value> -p <value> [-t <value>]
                         -c <value> [...n] {-x|-w} <value> [-o]
";

        public const string UsageFooter = "";

        // Main cmd 1.
        [SwitchArgument('l', "list", false, Optional = true,
            FullDescription =
@"  The -l main command lists customization sets from the server specified
  via -s.
  Usage examples:
    FentaRa.exe -l -s http://BrivemexHost:81/Designer -u admin1 -p xxx")]
        public bool RunList { get; set; }


        // Main cmd 2.
        [SwitchArgument('i', "import", false, Optional = true,
            FullDescription =
@"  The -i main command imports in the server specified via -s customization
  sets from package files specified via -r.
  Usage examples:
    FentaRa.exe -i -s http://BrivemexHost:81/Designer -u admin1 -p xxx
                           -t 7200 -r c:\tmp1\base.xml -r c:\tmp1\appX.xml
                           -r c:\tmp2\app*.xml
    FentaRa.exe -i -s http://BrivemexHost:81/Designer -u admin1 -p xxx
                           -r c:\tmp1\sysAppX.xml
                           -z 192.168.1.9 -v sa -k xxx -d VelbeVanDB")]
        public bool RunImport { get; set; }


        // Main cmd 3.
        [SwitchArgument('e', "export", false, Optional = true,
            FullDescription =
@"  The -e main command exports from the server specified via -s customization
  sets specified via -c and writes them either to the package file specified
  via -x or to the directory specified via -w.
  Usage examples:
    FentaRa.exe -e -s http://BrivemexHost:81/Designer -u admin1 -p xxx
                           -c customizationsetA -x c:\tmp\export-package.xml
    FentaRa.exe -e -s http://BrivemexHost:81/Designer -u admin1 -p xxx
                           -c customizationsetB* -c customizationsetC -w c:\tmp
                           -o")]
        public bool RunExport { get; set; }


        // Main cmd 4.
        [SwitchArgument('g', "import-data", false, Optional = true,
            FullDescription =
@"  The -g main command imports in the server specified via -s, data configuration
  from package files specified via -r.
  Usage examples:
    FentaRa.exe -g -s http://BrivemexHost:81/Designer -u admin1 -p xxx
                           -t 7200 -r c:\tmp1\base.xml -r c:\tmp1\appX.xml
                           -r c:\tmp2\app*.xml
    FentaRa.exe -g -s http://BrivemexHost:81/Designer -u admin1 -p xxx
                           -r c:\tmp1\sysAppX.xml
                           -z 192.168.1.9 -v sa -k xxx -d VelbeVanDB")]
        public bool RunImportDataConfig { get; set; }



        // Mandatory options.
        [ValueArgument(typeof(string), 's', "server", Optional = false, ValueOptional = false,
            FullDescription =
@"  -s specifies the VelbeVan server to operate against.
  Usage examples: See examples for -l, -i or -e.")]
        public string Server { get; set; }


        [ValueArgument(typeof(string), 'u', "user", Optional = false, ValueOptional = false,
            FullDescription =
@"  -u specifies the VelbeVan admin user used to authenticate against the
  server specified via -s.
  Usage examples: See examples for -l, -i or -e.")]
        public string User { get; set; }


        [ValueArgument(typeof(string), 'p', "password", Optional = false, ValueOptional = false,
            FullDescription =
@"  -p specifies the password for the user specified via -u.
  Usage examples: See examples for -l, -i or -e.")]
        public string Password { get; set; }



        // Optional options.
        [ValueArgument(typeof(int), 't', "timeout", Optional = true, ValueOptional = false,
            FullDescription =
@"  -t specifies the maximum duration, in seconds, to wait for any operation
  against the server specified via -s. If -t elapses then this tool will
  terminate its own execution with a timeout error. There is no guarantee the
  operation will also immediately stop in the server.
  Default value: 3600
  Usage examples: See examples for -i.",
            DefaultValue = 3600)]
        public int TimeOut { get; set; }


        // Validated by CliOptionsCustomProcessor.CheckFromFileForImport before use; a pattern must
        // match at least one file, otherwise the run stops with an error.
        [ValueArgument(typeof(string), 'r', "from-file", Optional = true, ValueOptional = false, AllowMultiple = true,
            FullDescription =
@"  -r specifies the name of a local package file containing a customization
  set to be imported by -i or -g or a name selection pattern that could match
  multiple such files.
  The pattern will not search subdirectories and supports only these wildcard
  characters:
    ? meaning any one character
    * meaning zero or more of any character
  You can specify -r multiple times. Each -r is processed in the order it's
  given on the command line but the files it matches will be sorted naturally
  by name.
  Usage examples: See examples for -i or -g.")]
        public string[] FromFile { get; set; }


        [ValueArgument(typeof(bool), "ignore-audit-config", Optional = true, ValueOptional = false,
            FullDescription =
@"  When ""true"", --ignore-audit-config specifies that -i does not import audit
  configurations even if they are defined in the package file(s). When ""false""
  or not specified, -i operates normally and imports audit configurations if
  they are defined in package file(s).
  Usage examples: See examples for -i.")]
        public bool IgnoreAuditConfig { get; set; }


        [ValueArgument(typeof(string), 'c', "customization-set-name", Optional = true, ValueOptional = false, AllowMultiple = true,
            FullDescription =
@"  -c specifies the name of a customization sets to be exported by -e or a
  name selection pattern that could match multiple customization sets.
  The pattern supports only these wildcard characters:
    ? meaning any one character
    * meaning zero or more of any character
  You can specify -c multiple times.
  Usage examples: See examples for -e.")]
        public string[] CustomizationSetName { get; set; }


        [DirectoryArgument('w', "to-dir", Optional = true, DirectoryMustExist = true,
            FullDescription =
@"  -w specifies a local directory where package files containing the
  customization sets exported by -e are to be written to. File names are
  autogenerated by the server specified via -s based on exported customization
  set names.
  Usage examples: See examples for -e.")]
        public DirectoryInfo ToDir { get; set; }


        [FileArgument('x', "to-file", Optional = true, FileMustExist = false,
            FullDescription =
@"  -x specifies a local package file where the customization set exported by -e
  is to be written to. -x can be specified instead of -w only when -e certainly
  exports a single customization set.
  Usage examples: See examples for -e.")]
        public System.IO.FileInfo ToFile { get; set; }


        [SwitchArgument('o', "overwrite", false, Optional = true,
            FullDescription =
@"  When -o is specified, if the local file specified via -x exists or a local
  file exists in the directory specified via -w having the same name as that of
  a package file being exported, then any such local files are overwritten by
  the exported package files.
  When -o is not specified local files are not overwritten and execution is
  interrupted with an error.
  Usage examples: See examples for -e.")]
        public bool Overwrite { get; set; }



        // Only used for the database identity check and SQLCMD work during -i or -g; -z requires
        // -d, so a connection always names a catalog.
        [ValueArgument(typeof(string), 'z', "db-server", Optional = true, ValueOptional = false,
            FullDescription =
@"  -z specifies the SQL Server instance hosting the db specified via -d.
  The full format for -z value is <MachineNameOrIP>\<InstanceName>,<Port> but
  only <MachineNameOrIP> must always be specified.
  Usage examples: See examples for -i.")]
        public string DbServer { get; set; }


        // Presence of -v switches the connection from integrated to SQL authentication; -k
        // requires -v, and -v requires -z.
        [ValueArgument(typeof(string), 'v', "db-user", Optional = true, ValueOptional = false,
            FullDescription =
@"  -v specifies that SQL Server [built-in] authentication must be used to
  connect to the server specified via -z. -v value specifies the user/login.
  If you want to use Windows [integrated] authentication instead, then don't
  specify -v.
  Usage examples: See examples for -i.")]
        public string DbUser { get; set; }


        [ValueArgument(typeof(string), 'k', "db-password", Optional = true, ValueOptional = false,
            FullDescription =
@"  -k specifies the password for the user specified via -v.
  Usage examples: See examples for -i.")]
        public string DbPassword { get; set; }


        [ValueArgument(typeof(string), 'd', "database", Optional = true, ValueOptional = false,
            FullDescription =
@"  -d specifies the name of the VelbeVan db to operate on.
  This must be the same db used by the server specified via -s.
  Usage examples: See examples for -i.")]
        public string Database { get; set; }


        // When left out, EnsureSqlCmdIsSpecified fills this in from PATH and sets
        // SqlCmdExeAutoDetected.
        [FileArgument('q', "sqlcmd-exe", Optional = true, FileMustExist = true,
            FullDescription =
@"  -q specifies the absolute path to the SQLCMD.EXE instance to be used by
  -i behind the scenes when applying package scripts. If -q is not specified,
  an attempt will be made to auto-detect SQLCMD.EXE on PATH (it will work if
  SQL Server client tools or SSMS are installed; you can test this by running
  ""where sqlcmd.exe"" in CMD.EXE). The first SQLCMD.EXE will be used if more
  than one is found on PATH.
  -q must be specified only if auto-detection fails or if you need to use a
  very specific SQLCMD.exe version.
  Usage examples: See examples for -i.")]
        public System.IO.FileInfo SqlCmdExe { get; set; }

        // Not bound to any argument; set to true only when SqlCmdExe came from PATH detection
        // rather than -q.
        public bool SqlCmdExeAutoDetected { get; set; }

    }

    class CliOptionsCustomProcessor
    {
        public const string ErrMsgInvalidToDirOrToFileOneRequiredForExport =
            "Exactly one of -w or -x must be specified with -e.";
        public const string ErrMsgInvalidToFileWithMultipleCustomizationSetNames =
            "-x can't be specified when you specify multiple -c or when you specify a -c with a selection pattern.";

        public const string ErrMsgInvalidFromFilePatternNoMatches = "No files were found matching the pattern.";
        public const string ErrMsgInvalidFromFileNotExists = "File not found.";
        public const string ErrMsgInvalidFromFileMustBeFileOrDirWithFilePattern =
            @"Invalid -r value ""{0}"". Must be either an existent package file's path or an existent directory's path plus a package file selection pattern. Details: {1}";

        public const string ErrMsgBrivemexServerDbIdNotEqDbServerDbId =
            @"Invalid -d ""{0}"" vs -s ""{1}"" values. -s reports it's connected to a different db than the one specified via -d.";

        public const string ErrMsgCantAutoFindSqlCmd =
            "Unable to auto-detect SQLCMD location. Try specifying it via -q. Details: {0}";

        private const string ErrMsgNonSuccessExitCodeFromChildWinProcess =
            @"Non-success exit code ({0}) returned by child process.";
        private const string ErrMsgUnableToFindAnySqlCmdOnPath = @"Unable to find any SQLCMD instance on PATH.";

        private static log4net.ILog logger =
            log4net.LogManager.GetLogger("Main." + typeof(CliOptionsCustomProcessor));

        public static void CheckToFileAndToDirForExport(CliOptions cliOptions)
        {
            // Exactly one destination is required: both null or both set are rejected alike,
            // because the parser attributes only enforce that -w and -x are not combined, not that
            // one of them is present.
            if (((cliOptions.ToDir == null) && (cliOptions.ToFile == null)) || ((cliOptions.ToDir != null) && (cliOptions.ToFile != null)))
            {
                throw new Exception(ErrMsgInvalidToDirOrToFileOneRequiredForExport);
            }
            // A single -c without '*' or '?' is the only case where -x is allowed; any wildcard or
            // repeated -c could yield several sets, which cannot share one target file. Assumes -c
            // holds at least one value, which the -e requires -c rule ensures.
            if ((cliOptions.ToFile != null) && (((cliOptions.CustomizationSetName.Length > 1) || cliOptions.CustomizationSetName[0].Contains('*')) || cliOptions.CustomizationSetName[0].Contains('?')))
            {
                throw new Exception(ErrMsgInvalidToFileWithMultipleCustomizationSetNames);
            }
        }

        public static void CheckFromFileForImport(CliOptions cliOptions)
        {
            foreach (string fromFileValue in cliOptions.FromFile)
            {
                try
                {
                    if (fromFileValue.Contains('*') || fromFileValue.Contains('?'))
                    {
                        // The directory part is searched without recursion. For c:\tmp2\app*.xml,
                        // path is c:\tmp2 and searchPattern is app*.xml; a bare app*.xml searches the
                        // current folder.
                        string path = Path.GetDirectoryName(Path.GetFullPath(fromFileValue));
                        string searchPattern = Path.GetFileName(fromFileValue);
                        // Zero matches is treated as an error, so every -r pattern must contribute
                        // at least one file.
                        if (Directory.GetFiles(path, searchPattern).Length == 0)
                        {
                            throw new Exception(ErrMsgInvalidFromFilePatternNoMatches);
                        }
                    }
                    else
                    {
                        FileInfo fileInfo = new FileInfo(fromFileValue);
                        if (!fileInfo.Exists)
                        {
                            throw new Exception(ErrMsgInvalidFromFileNotExists);
                        }

                    }
                }
                catch (Exception e)
                {
                    // Wraps every failure for this value, including the two exceptions above and
                    // I/O errors such as a missing directory, so the message names the offending
                    // -r value; the inner exception's full text goes in the details.
                    throw new Exception(string.Format(ErrMsgInvalidFromFileMustBeFileOrDirWithFilePattern, fromFileValue, e.ToString()));
                }
            }
        }

        /// <summary>
        /// Guards against importing through -s while running scripts against a different database:
        /// both sides must report the same unique id.
        /// </summary>
        public static void CheckBrivemexServerDbIdEqDbServerDbId(CliOptions cliOptions)
        {
            Guid brivemexServerDbId;
            {
                BrivemexApiWrapper brivemexApiWrapper = new BrivemexApiWrapper(cliOptions.Server, cliOptions.User, cliOptions.Password, cliOptions.TimeOut);
                brivemexServerDbId = brivemexApiWrapper.GetDbId();
            }

            Guid dbServerDbId;
            {
                SqlConnectionStringBuilder sqlConnectionStringBuilder = new SqlConnectionStringBuilder
                {
                    DataSource = cliOptions.DbServer
                };
                // With no -v, Windows authentication of the current process is used and -k is
                // never consulted.
                if (string.IsNullOrEmpty(cliOptions.DbUser))
                {
                    sqlConnectionStringBuilder.IntegratedSecurity = true;
                }
                else
                {
                    sqlConnectionStringBuilder.IntegratedSecurity = false;
                    sqlConnectionStringBuilder.UserID = cliOptions.DbUser;
                    // A blank or whitespace-only -k is left out of the connection string rather
                    // than sent as an empty password.
                    if (!string.IsNullOrWhiteSpace(cliOptions.DbPassword))
                    {
                        sqlConnectionStringBuilder.Password = cliOptions.DbPassword;
                    }
                }

                sqlConnectionStringBuilder.InitialCatalog = cliOptions.Database;

                using (SqlConnection sqlConnection = new SqlConnection(sqlConnectionStringBuilder.ToString()))
                {
                    sqlConnection.Open();
                    using (SqlCommand sqlCommand = sqlConnection.CreateCommand())
                    {
                        sqlCommand.CommandType = System.Data.CommandType.StoredProcedure;
                        sqlCommand.CommandText = "EbsMetadata.spVelbeVan_GetDatabaseInformation";

                        // Reads only the first row; if the procedure returns no rows, GetGuid
                        // throws instead of returning a default id.
                        SqlDataReader sqlDataReader = sqlCommand.ExecuteReader();
                        sqlDataReader.Read();
                        dbServerDbId = sqlDataReader.GetGuid(sqlDataReader.GetOrdinal("UniqueId"));
                    }
                }
            }

            // The message names -d and -s because either of them may point at the wrong database.
            if (brivemexServerDbId != dbServerDbId)
            {
                throw new Exception(string.Format(CliOptionsCustomProcessor.ErrMsgBrivemexServerDbIdNotEqDbServerDbId, cliOptions.Database, cliOptions.Server));
            }
        }

        public static void EnsureSqlCmdIsSpecified(CliOptions cliOptions)
        {
            // An explicit -q always wins; its existence was already checked by FileMustExist.
            if (cliOptions.SqlCmdExe != null)
            {
                return;
            }

            logger.Debug("-q not specified. Trying to auto-detect its value.");
            try
            {
                cliOptions.SqlCmdExe = GetFirstSqlCmdOnPath();
                cliOptions.SqlCmdExeAutoDetected = true;
            }
            catch (Exception e)
            {
                // The inner message is put in the text so the user sees why detection failed, and
                // the original exception is kept for logging.
                throw new Exception(string.Format(ErrMsgCantAutoFindSqlCmd, e.Message), e);
            }
        }

        private static FileInfo GetFirstSqlCmdOnPath()
        {
            // Uses where.exe from the system directory by absolute path so a different where.exe
            // on PATH is not picked up.
            WinProcessExecutionHelper whereSqlCmdWinProcHelper = new WinProcessExecutionHelper(
                new FileInfo(Path.Combine(Environment.SystemDirectory, "where.exe")), "SQLCMD.EXE");
            string stdout;
            int exitCode = whereSqlCmdWinProcHelper.Start(true, out stdout);
            // where.exe exits non-zero when nothing matches, so this covers the no-SQLCMD case
            // too.
            if (exitCode != 0)
            {
                throw new Exception(string.Format(ErrMsgNonSuccessExitCodeFromChildWinProcess, exitCode));
            }
            List<FileInfo> sqlcmdInstances = new List<FileInfo>();
            // where.exe prints one path per line in PATH order; blank lines, including the
            // trailing one, are skipped.
            foreach (string item in stdout.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                if (string.IsNullOrWhiteSpace(item.Trim()))
                {
                    continue;
                }
                sqlcmdInstances.Add(new FileInfo(item.Trim()));
            }
            if (sqlcmdInstances.Count == 0)
            {
                throw new Exception(ErrMsgUnableToFindAnySqlCmdOnPath);
            }

            // The first hit in PATH order is chosen, matching what the -q help promises.
            return sqlcmdInstances[0];
        }
    }
}
