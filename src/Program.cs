/*
 * Runs a command-line tool that lists, imports and exports customization sets and imports data
 * configuration sets, talking to a server through BrivemexApiWrapper. Main optionally consumes a
 * leading "-df <flags>" debug prefix, then configures log4net, parses the remaining arguments into
 * the shared static cliOptions, and hands over to InnerMain. InnerMain creates the shared
 * brivemexApiWrapper and dispatches to exactly one mode method, so cliOptions must be parsed and
 * the wrapper created before List, Import, Export or ImportDataConfiguration run. Import reads
 * each package file (a single XML file or a zip holding one root-level XML file), posts it, and
 * may then run the package's SQL scripts through sqlcmd.
 */
using CommandLineParser;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;


namespace EvraRio
{
	class Program
	{
		/// <summary>
		/// Message texts used with string.Format; the ones containing {0} expect the file path or
		/// exception message as their single argument.
		/// </summary>
		public const string ErrMsgLoggingRepositoryNotConfigured = "Logging repository not configured.";
		public const string ErrMsgLoggingInitializationFailed = "Logging initialization failed. Details: {0}";
		public const string ErrMsgCommandLineArgumentParsingFailed = "Command line argument parsing failed.";
		public const string ErrMsgInvalidPkgFile = @"Invalid package file '{0}'.";
		public const string ErrMsgPkgFileAlreadyExists = @"Target package file '{0}' already exists!";
		public const string ErrMsgSqlDirReqDbConn = @"Db connection arguments are not specified and they are required because package '{0}' seems to contain SQL scripts";
		public const string ErrMsgNon0ExitCodeReturnedBySqlCmd = @"Error reported by SQLCMD.EXE while applying the script. Full details are in file logs.";

		/// <summary>
		/// Formatted with the package file's full path when a zip package has zero or more than one
		/// root-level .xml entry.
		/// </summary>
		public const string ArchiveHasNoXmlFile = @"Deployment archive {0} contains no xml file.";
		public const string ArchiveHasMultipleXmlFiles = @"Deployment archive {0} contains multiple xml files.";

		public const string DataCfgArchiveHasNoXmlFile = @"Deployment archive {0} contains no xml file.";
		public const string DataCfgArchiveHasMultipleXmlFiles = @"Deployment archive {0} contains multiple xml files.";

		/// <summary>
		/// Fixed-width separator text kept alongside the messages.
		/// </summary>
		public const string SeventyFiveDashes = "---------------------------------------------------------------------------";

		/// <summary>
		/// Bit flags parsed from the second argument when Main sees "-df"; None unless that prefix
		/// is given.
		/// </summary>
		static DebugOptions debugOptions = DebugOptions.None;
		/// <summary>
		/// Set only by TryInitializeSpecialDebugSupport, and only when both the type and an
		/// instance of it were obtained, so InvokeSpecialDebugSupporterMethod can test either field
		/// for null.
		/// </summary>
		static Type specialDebugSupporterType = null;
		static object specialDebugSupporter = null;

		static log4net.ILog logger = log4net.LogManager.GetLogger($"Main.{typeof(Program)}");
		/// <summary>
		/// Filled in place by the command-line parser from its argument attributes in
		/// InitializeCliOptions; every mode method reads it afterwards.
		/// </summary>
		static CliOptions cliOptions = new CliOptions();

		/// <summary>
		/// Created in InnerMain before any mode method runs; List, Import, Export and the selection
		/// helpers all call through it.
		/// </summary>
		private static BrivemexApiWrapper brivemexApiWrapper;

		private static DirectoryInfo homeDir;
		/// <summary>
		/// Lazily resolves and caches the folder of the running assembly; the debug support DLL
		/// path is built relative to it.
		/// </summary>
		private static DirectoryInfo HomeDir { get
			{
				if (homeDir == null)
				{
					string executingAssemblyFileFullName = System.Reflection.Assembly.GetExecutingAssembly().Location;
					FileInfo executingAssemblyFileInfo = new FileInfo(executingAssemblyFileFullName);
					homeDir = executingAssemblyFileInfo.Directory;
				}
				return homeDir;
			} }
		private static Version ownScmVersionNo;
		/// <summary>
		/// Parsed from the assembly's file version once and cached; used for the start banner.
		/// </summary>
		private static Version OwnScmVersionNo
		{
			get
			{
				if (ownScmVersionNo == null)
				// Trap and ignore all exceptions because here it doesn't matter.
				{
					try
					{
						string executingAssemblyFileFullName = System.Reflection.Assembly.GetExecutingAssembly().Location;
						FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(executingAssemblyFileFullName);
						ownScmVersionNo = new Version(versionInfo.FileVersion);
					}
					catch
					{
						// Used when the file version is missing or not parseable as a Version, so
						// the banner still prints.
						ownScmVersionNo = new Version(0, 0, 0, 0);
					}
				}
				return ownScmVersionNo;
			}
		}

		/// <summary>
		/// Exit codes as the code sets them: 0 after a normal run or after usage was shown, 80 for
		/// an error caught once logging is up, 90 for an error raised during debug setup or logging
		/// initialization, or escaping the inner handler.
		/// </summary>
		public static int Main(string[] args) // Return: 0=success, 90=uncaughtException, 99=logicError; >0=caughtError (90+i && 80+j).
		{
			// Starts at 99 and is overwritten by each of the paths below.
			int r = 99;
			try // Alow for 100% uncaught fatal error logging.
			{

				// SPECIAL DEBUG SUPPORT

				if (args.Length > 0 && args[0] == "-df") // -df loadsDebugFlags
				{
					// Throws ArgumentException when the second argument is missing or not an
					// integer, which lands in the outer catch with code 90.
					LoadDebugOptions(args);

					// Once the debug options are loaded, we can initialize the special debug supporter (if it is available).
					TryInitializeSpecialDebugSupport(args);

					// Invoke the special debug supporter "on start" methods.
					ExecuteSpecialDebugSupportOnStartActions(ref args);
				}

				// ! Attention: Move this to the latest possible point to ensure max exception logging.
				InitializeLogging(args);

				// The doubled braces in the interpolated string print as a literal "{{", matched
				// by the "}}" logged in the finally block, so each run's log is bracketed.
				logger.Info($"FentaRa v{OwnScmVersionNo} {{{{");

				try
				{
					bool isUsageModeTriggered;
					// In usage mode the parser has already printed help, so InnerMain is skipped
					// and the run still counts as success.
					InitializeCliOptions(args, out isUsageModeTriggered);
					if (!isUsageModeTriggered)
					{
						InnerMain();
					}

					r = 0; // success
				}
				catch (Exception ex)
				{
					r = 80;

					logger.Fatal("");
					// GetMessagesFrom folds the whole inner-exception chain into one line for the
					// console, while the exception itself goes to the log appenders.
					logger.Fatal($"FATAL ERROR: {GetMessagesFrom(ex)}", ex);

					logger.Info("");
					logger.Info($"See file logs for full details. Use -? to show help.");
				}
				finally
				{
					logger.Info("}}");
				}
			}
			catch (Exception ex)
			{
				// Logging may not be configured here, so the error goes straight to the console.
				r = 90;

				if (ex.Message.StartsWith("OK_ACCEPTABLE_ERRORS"))
				{
					// An exception whose message starts with this marker is printed with ": "
					// inserted after the marker instead of the FATAL L0 prefix.
					Console.WriteLine("\r\n" + ex.ToString().Replace("OK_ACCEPTABLE_ERRORS", "OK_ACCEPTABLE_ERRORS: "));
				}
				else
				{
					Console.WriteLine("\r\nFATAL L0 ERROR: " + ex.ToString());
				}
			}

			// Lets a debug run keep its console window open; runs in every exit path since it is
			// outside both try blocks.
			if (debugOptions.HasFlag(DebugOptions.WaitForKeyPressBeforeExit))
			{
				Console.WriteLine("\r\nDEBUG: Press <ENTER> to exit...");
				Console.ReadLine();
			}

			return r;
		}

		/// <summary>
		/// Expects args[0] to be "-df" and args[1] to be an integer; for example "-df 3" sets the
		/// flags with values 1 and 2 of DebugOptions.
		/// </summary>
		private static void LoadDebugOptions(string[] args)
		{
			int debugOptionsBits;

			if (!(args.Length >= 2
				&& int.TryParse(args[1], out debugOptionsBits)))
			{
				throw new ArgumentException(args[0]);
			}

			Program.debugOptions = (DebugOptions)debugOptionsBits;
		}

		/// <summary>
		/// Replaces args by reference. When the supporter supplies arguments through GetDebugArgs
		/// they replace everything; otherwise the leading "-df &lt;flags&gt;" pair is dropped, so
		/// "-df 1 -l -s srv" becomes "-l -s srv" for the parser.
		/// </summary>
		private static void ExecuteSpecialDebugSupportOnStartActions(ref string[] args)
		{
			object invokeResultGetDebugArgs = null;

			// LoadHardcodedArgs
			if (debugOptions.HasFlag(DebugOptions.LoadHardcodedArgs))
			{
				// Yields null when the supporter was not loaded, which sends control to the
				// trimming branch below.
				InvokeSpecialDebugSupporterMethod("GetDebugArgs", out invokeResultGetDebugArgs);
			}
			if (invokeResultGetDebugArgs == null)
			{
				string[] actualCmdArgs = new string[args.Length - 2];
				Array.Copy(args, 2, actualCmdArgs, 0, args.Length - 2);
				args = actualCmdArgs;
			}
			else
			{
				// The cast throws if GetDebugArgs returns anything other than a string array.
				args = (string[])invokeResultGetDebugArgs;
			}
		}

		/// <summary>
		/// Parses args into cliOptions and reports whether the parser only showed usage. Parsing
		/// failure outside usage mode throws, so callers never see half-parsed options with
		/// showUsageWasTriggered false.
		/// </summary>
		private static void InitializeCliOptions(String[] args, out bool showUsageWasTriggered)
		{
			logger.Debug("InitializeCliOptions {");

			logger.Info("Parsing command line parameters");

			logger.Debug("args {");
			// Tracks the previous argument so the value that follows a secret switch is masked;
			// for "-u bob -p x" the log shows -u, bob, -p, ********.
			string previousArg = null;
			foreach (string arg in args)
			{
				logger.Debug(IsSecretArgSwitch(previousArg) ? "********" : arg);
				previousArg = arg;
			}
			logger.Debug("} args");

			CommandLineParser.CommandLineParser cliParser = new CommandLineParser.CommandLineParser
			{
				IgnoreCase = true,
				AllowShortSwitchGrouping = false,

				// Usage mode related.
				ShowUsageOnEmptyCommandline = true,
				ShowUsageHeader = "FentaRa is a tool for importing & exporting\r\n" +
					"system customization sets in & from VelbeVan servers.\r\n" +
					"\r\n" +
					"Syntax/usage overview:\r\n" +
					"  FentaRa.exe -l -s <value> -u <value> -p <value> [-t <value>]\r\n" +
					"\r\n" +
					"  Or:\r\n" +
					"  FentaRa.exe -i -s <value> -u <value> -p <value> [-t <value>]\r\n" +
					"                         -r <value> [...n] [--ignore-audit-config {true|false}]\r\n" +
					"                         [\r\n" +
					"                           -z <value> [-v <value> -k <value>] -d <value>\r\n" +
					"                           [-q <value>]\r\n" +
					"                         ]\r\n" +
					"\r\n" +
					"  Or:\r\n" +
					"  FentaRa.exe -e -s <value> -u <value> -p <value> [-t <value>]\r\n" +
					"                         -c <value> [...n] {-x|-w} <value> [-o]\r\n",
				ShowUsageFooter = @"",
			};

			// Any argument not bound to a cliOptions property makes parsing fail.
			cliParser.AdditionalArgumentsSettings.AcceptAdditionalArguments = false;

			cliParser.ShowUsageCommands.Add(@"-?");

			// Binds the parser to the attribute-decorated properties of the shared cliOptions
			// instance, which ParseCommandLine then fills.
			cliParser.ExtractArgumentAttributes(cliOptions);
			cliParser.ParseCommandLine(args);

			logger.Debug($"ParsingSucceeded: { cliParser.ParsingSucceeded }");

			DebugDumpCliOptions();

			if (debugOptions.HasFlag(DebugOptions.ShowCommandLineArgumentParserArgs))
			{
				Console.WriteLine("DEBUG: ShowParsedArguments {");
				cliParser.ShowParsedArguments(true);
				Console.WriteLine("DEBUG: } ShowParsedArguments");
			}

			// Check - success - error - usage mode triggered.
			showUsageWasTriggered = !(cliParser.ParsingSucceeded) && ((args.Length == 0) || (args.Length == 1 && cliParser.ShowUsageCommands.Contains(args[0])));

			if (!cliParser.ParsingSucceeded && !showUsageWasTriggered)
			{
				throw new Exception(ErrMsgCommandLineArgumentParsingFailed);
			}

			logger.Debug("} InitializeCliOptions");
		}

		/// <summary>
		/// Case-insensitive: "-p", "-P", "-k" and any argument containing "password" count as
		/// secret switches. A null argument, as for the first element, is never secret.
		/// </summary>
		private static bool IsSecretArgSwitch(string arg)
		{
			if (arg == null)
			{
				return false;
			}

			return arg.Equals("-p", StringComparison.OrdinalIgnoreCase)
				|| arg.Equals("-k", StringComparison.OrdinalIgnoreCase)
				|| arg.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0;
		}

		/// <summary>
		/// Logs the parsed options for troubleshooting; the password is reported only as whether it
		/// was given.
		/// </summary>
		internal static void DebugDumpCliOptions()
		{
			logger.Debug($"RunList: {cliOptions.RunList}");
			logger.Debug($"RunImport: {cliOptions.RunImport}");
			logger.Debug($"RunExport: {cliOptions.RunExport}");
			logger.Debug("Server: " + cliOptions.Server);
			logger.Debug("User: " + cliOptions.User);
			logger.Debug($"Password: {!string.IsNullOrWhiteSpace(cliOptions.Password)}");
			logger.Debug($"TimeOut: {cliOptions.TimeOut}");

			if (cliOptions.FromFile?.Length > 0)
			{
				foreach (string fromFile in cliOptions.FromFile)
				{
					logger.Debug($"FromFile: {fromFile}");
				}
			}

			logger.Debug($"IgnoreAuditConfig: {cliOptions.IgnoreAuditConfig}");

			if (cliOptions.CustomizationSetName?.Length > 0)
			{
				foreach (string csName in cliOptions.CustomizationSetName)
				{
					logger.Debug($"CustomizationSetName: {csName}");
				}
			}

			logger.Debug($"ToDir: {cliOptions.ToDir}");
			logger.Debug($"ToFile: {cliOptions.ToFile}");
			logger.Debug($"Overwrite: {cliOptions.Overwrite}");
		}

		/// <summary>
		/// Modes are checked in a fixed order, so if several flags were set, only the first of
		/// list, import, export, data configuration import runs. With none set it throws.
		/// </summary>
		private static void InnerMain()
		{
			logger.Info($"Connecting to VelbeVan server \"{cliOptions.Server}\" with user \"{cliOptions.User}\"");

			// The wrapper is created for every mode, so server, user, password and timeout are
			// needed even to list.
			brivemexApiWrapper = new BrivemexApiWrapper(cliOptions.Server, cliOptions.User, cliOptions.Password, cliOptions.TimeOut);

			if (cliOptions.RunList)
			{
				List();
			}
			else if (cliOptions.RunImport)
			{
				CliOptionsCustomProcessor.CheckFromFileForImport(cliOptions);

				// The database checks run only when a database server was given; Import later
				// refuses packages with SQL scripts when it was not.
				if (!string.IsNullOrWhiteSpace(cliOptions.DbServer))
				{
					CliOptionsCustomProcessor.EnsureSqlCmdIsSpecified(cliOptions);
					CliOptionsCustomProcessor.CheckBrivemexServerDbIdEqDbServerDbId(cliOptions);
				}
				Import();
			}
			else if (cliOptions.RunExport)
			{
				CliOptionsCustomProcessor.CheckToFileAndToDirForExport(cliOptions);
				Export();
			}
			else if (cliOptions.RunImportDataConfig)
			{
				CliOptionsCustomProcessor.CheckFromFileForImport(cliOptions);
				ImportDataConfiguration();
			}
			else
			{
				throw new Exception("Internal Error 190219151109");
			}
		}

		/// <summary>
		/// Only the names (Item2) of the server's sets are shown, sorted with the default string
		/// comparer.
		/// </summary>
		private static void List()
		{
			logger.Info(@"Listing customization sets found in server {");
			logger.Info(@"Getting customization set list from server...");
			List<string> customizationSetNamesActual = brivemexApiWrapper.GetCustomizationSetList()
				.Select(cs => cs.Item2)
				.ToList()
				;
			customizationSetNamesActual.Sort();
			logger.Info($"Listing {customizationSetNamesActual.Count} customization sets");
			customizationSetNamesActual.ForEach(name => logger.Info("  " + name));
			logger.Info($"Listed {customizationSetNamesActual.Count} customization sets");
			logger.Info("}");
		}

		/// <summary>
		/// Collects package files from all selectors first, then imports them one by one, stopping
		/// at the first error, so earlier packages stay imported.
		/// </summary>
		private static void Import()
		{
			logger.Info("Importing customization set(s) from package file(s), into server {");

			List<FileInfo> packageFiles = new List<FileInfo>();

			logger.Info("Listing matching package file(s):");
			NaturalComparer naturalComparer = new NaturalComparer();

			foreach (string fromFileSelector in cliOptions.FromFile)
			{
				logger.Info("  For selector: \"" + fromFileSelector + "\"");
				List<FileInfo> selectedPackageFiles = GetPackageFilesFromFileSelector(fromFileSelector);

				// Natural ordering sorts within one selector only; selectors keep their
				// command-line order, and a file matched by two selectors appears once per
				// selector.
				selectedPackageFiles.Sort((a, b) => naturalComparer.Compare(a.FullName, b.FullName));

				packageFiles.AddRange(selectedPackageFiles);
				selectedPackageFiles.ForEach(f => logger.Info("    " + f.FullName));
			}

			logger.Info("Importing...");
			foreach (FileInfo packageFile in packageFiles)
			{
				// The SQL folder check happens before anything is sent, so a package with scripts
				// but no database server fails without being posted.
				DirectoryInfo packageSqlDir = GetPackageSqlDir(packageFile);
				if (packageSqlDir != null && string.IsNullOrWhiteSpace(cliOptions.DbServer))
				{
					throw new Exception(string.Format(ErrMsgSqlDirReqDbConn, packageFile.FullName));
				}

				logger.Info("  From package file: " + packageFile.FullName);

				(string packageName, string customizationSetName, byte[] packageContent, bool packageIsArchive) = ReadPackageFile(packageFile);

				// Parses the XML and takes the root element's name attribute; malformed XML or a
				// missing attribute becomes an invalid-package error here.
				string normalizedCustomizationSetName = GetNameDeclaredInPackageContent(customizationSetName, packageFile.FullName);

				logger.Info("    Sending customization set \"" + normalizedCustomizationSetName + "\"" + (packageIsArchive ? " (package \"" + packageName + "\") " : " ") + "to server...");

				// Sends the raw file bytes as read, zip or XML, together with the extracted XML
				// text.
				Guid customizationSetId = brivemexApiWrapper.PostCustomizationSet(packageFile.Name, customizationSetName, packageContent, cliOptions.IgnoreAuditConfig);

				logger.Info($"    Customization set was imported with id: { customizationSetId }");

				// SQL
				List<FileInfo> sqlScripts = (packageSqlDir != null) ? packageSqlDir.GetFiles("*.sql").OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList() : null;

				if (sqlScripts != null)
				{
					logger.Info("    Applying SQL scripts:");
					sqlScripts.ForEach(f => {
						logger.Info($"      Applying {f.Name}...");
						WinProcessExecutionHelper sqlCmdHelper = new WinProcessExecutionHelper(cliOptions.SqlCmdExe, GetSqlCmdArgs(f));
						// The argument passed to Start is true on every call, and the exit code is
						// compared to zero; with the -b switch sqlcmd reports script errors
						// through that code, so a failing script stops the remaining scripts and
						// packages.
						int sqlCmdExitCode = sqlCmdHelper.Start(true);
						if (sqlCmdExitCode != 0)
						{
							throw new Exception(ErrMsgNon0ExitCodeReturnedBySqlCmd);
						}
					});
				}
			}

			logger.Info("}");
		}


		/// <summary>
		/// Exports every server set matched by the selectors, one file per set unless a single
		/// target file was given.
		/// </summary>
		private static void Export()
		{
			logger.Info("Exporting customization set(s) from server, into package file(s) {");

			// Fails early, before contacting the server for the list, when the single target file
			// exists and overwriting is off.
			if (!cliOptions.Overwrite && cliOptions?.ToFile?.Exists == true)
			{
				throw new Exception(string.Format(ErrMsgPkgFileAlreadyExists, cliOptions.ToFile.FullName));
			}

			logger.Info("Listing specified customization set selectors:");
			cliOptions.CustomizationSetName.ToList().ForEach(csName => logger.Info("  " + csName));

			logger.Info(@"Getting matching customization set list from server...");
			List<Tuple<Guid, string>> customizationSetNamesSelected = GetSelectedCustomizationSetList();
			customizationSetNamesSelected.ForEach(csInfo => logger.Info($"  {csInfo.Item2}"));

			logger.Info("Exporting...");

			foreach (Tuple<Guid, string> csInfo in customizationSetNamesSelected)
			{
				logger.Info($"  From server customization set: \"{csInfo.Item2}\"");


				logger.Info("    Getting customization set from server...");
				string customizationSetContent;
				byte[] customizationSetByteContent;
				brivemexApiWrapper.GetCustomizationSet(csInfo.Item1, out customizationSetContent, out customizationSetByteContent);

				// Without a target file the name comes from the first out value of
				// GetCustomizationSet, cleaned by GetValidFileNameFrom. With a target file all
				// selected sets map to the same path, so a second set either deletes the first
				// file (with Overwrite) or stops with an error.
				string outputFileFullName = (cliOptions.ToFile == null) ? Path.Combine(cliOptions.ToDir.FullName, GetValidFileNameFrom(customizationSetContent)) : (cliOptions.ToFile.FullName);

				// Yeah, "System.Security.SecurityException" may be thrown here!
				FileInfo outputFile = new FileInfo(outputFileFullName);

				logger.Info("    Package file: \"" + outputFile.FullName + "\"");

				if (outputFile.Exists)
				{
					if (cliOptions.Overwrite)
					{
						outputFile.Delete();
					}
					else
					{
						throw new Exception(string.Format(ErrMsgPkgFileAlreadyExists, outputFile.FullName));
					}
				}

				// WRITE FILE
				logger.Info("    Writing package file...");
				// The bytes are decoded and re-encoded as UTF-8, with no byte-order mark, so that the
				// file can be imported again.
				File.WriteAllText(outputFile.FullName, Encoding.UTF8.GetString(customizationSetByteContent), new UTF8Encoding(false));
			}

			logger.Info("}");
		}

		/// <summary>
		/// Same selection and ordering as Import, but there is no SQL folder handling and the name
		/// comes from the DataConfigDeploymentPackageClass element.
		/// </summary>
		private static void ImportDataConfiguration()
		{
			logger.Info("Importing Data Configuration set(s) from package file(s), into server {");

			List<FileInfo> packageFiles = new List<FileInfo>();

			logger.Info("Listing matching package file(s):");
			NaturalComparer naturalComparer = new NaturalComparer();

			foreach (string fromFileSelector in cliOptions.FromFile)
			{
				logger.Info("  For selector: \"" + fromFileSelector + "\"");
				List<FileInfo> selectedPackageFiles = GetDataConfigurationPackageFilesFromFileSelector(fromFileSelector);

				selectedPackageFiles.Sort((a, b) => naturalComparer.Compare(a.FullName, b.FullName));

				packageFiles.AddRange(selectedPackageFiles);
				selectedPackageFiles.ForEach(f => logger.Info("    " + f.FullName));
			}

			logger.Info("Importing...");
			foreach (FileInfo packageFile in packageFiles)
			{
				logger.Info("  From package file: " + packageFile.FullName);

				(string packageName, string dataConfigurationSetPackageContent, byte[] packageContent, bool packageIsArchive) = ReadDataConfigurationPackageFile(packageFile);

				string normalizedDataConfigurationSetName = GetNameDeclaredInDataConfigurationPackageContent(dataConfigurationSetPackageContent, packageFile.FullName);

				// For archives both the file name and the XML entry name are logged, e.g.
				// "pkg.zip"->"cfg.xml".
				logger.Info("    Sending data configuration set \"" + normalizedDataConfigurationSetName + "\"" + (packageIsArchive ? " (package \"" + packageFile.Name + "\"->\"" + packageName + "\") " : " ") + "to server...");

				// Posts the file name, the extracted XML text and the raw file bytes.
				Guid dataConfigurationSetId = brivemexApiWrapper.PostDataConfigurationSet(packageFile.Name, dataConfigurationSetPackageContent, packageContent);

				logger.Info($"    Data Configuration set was imported with id: { dataConfigurationSetId }");
			}

			logger.Info("}");
		}

		/// <summary>
		/// Configures log4net from the application configuration and turns a missing configuration
		/// or any reported "log4net:ERROR " message into an exception. The prefix is compared
		/// exactly, including the trailing space. All failures are wrapped in the
		/// initialization-failed message.
		/// </summary>
		private static void InitializeLogging(String[] args)
		{
			try
			{
				log4net.Config.XmlConfigurator.Configure();

				logger.Debug("Initializing logging");

				log4net.Repository.ILoggerRepository loggerRepository = log4net.LogManager.GetRepository();

				if (loggerRepository.Configured == false)
				{
					throw new Exception(ErrMsgLoggingRepositoryNotConfigured);
				}

				if (loggerRepository.ConfigurationMessages.Count == 0)
				{
					// No configuration messages means nothing to check.
					return;
				}

				foreach (var message in loggerRepository.ConfigurationMessages)
				{
					if (!(message is log4net.Util.LogLog))
					{
						continue;
					}

					var logLogMessage = (log4net.Util.LogLog)message;
					if (logLogMessage.Prefix == "log4net:ERROR ")
					{
						throw new Exception(logLogMessage.Prefix + "||" + logLogMessage.Message, logLogMessage.Exception);
					}
				}
			}
			catch (Exception ex)
			{
				throw new Exception(string.Format(ErrMsgLoggingInitializationFailed, ex.Message), ex);
			}
		}

		/// <summary>
		/// Looks three folders above the home folder for the debug support DLL and instantiates its
		/// SpecialDebugSupporter with the arguments and home path. Any load or construction failure
		/// is only written to debug output, and the static fields are set only when both steps
		/// succeeded.
		/// </summary>
		private static bool TryInitializeSpecialDebugSupport(String[] args)
		{
			// These locals shadow the static fields on purpose of the assignment below; the
			// statics change only on full success.
			Type specialDebugSupporterType = null;
			object specialDebugSupporter = null;

			try
			{
				FileInfo specialDebugSupportDllFile = new FileInfo($@"{HomeDir.FullName}\..\..\..\EvraRio.SpecialDebugSupport\bin\Debug\EvraRio.SpecialDebugSupport.dll");

				if (specialDebugSupportDllFile.Exists)
				{
					System.Reflection.Assembly specialDebugSupportAssembly = System.Reflection.Assembly.LoadFile(specialDebugSupportDllFile.FullName);
					specialDebugSupporterType = specialDebugSupportAssembly.GetType("EvraRio.SpecialDebugSupport.SpecialDebugSupporter");

					if (specialDebugSupporterType != null)
					// Instantiate.
					{
						specialDebugSupporter = Activator.CreateInstance(specialDebugSupporterType, new object[] { args, HomeDir.FullName });
					}
				}
			}
			catch (Exception ex)
			{
				Debug.WriteLine($"TryInitializeSpecialDebugSupport() ERROR: " + ex.ToString());
			}

			// If instantiable... a bit verbose/explicit.
			if (specialDebugSupporterType != null && specialDebugSupporter != null)
			{
				Program.specialDebugSupporterType = specialDebugSupporterType;
				Program.specialDebugSupporter = specialDebugSupporter;
				return true;
			}
			else
			{
				return false;
			}
		}

		private static bool InvokeSpecialDebugSupporterMethod(string methodName)
		{
			object ignored;
			return InvokeSpecialDebugSupporterMethod(methodName, null, out ignored);
		}
		private static bool InvokeSpecialDebugSupporterMethod(string methodName, object[] methodArgs)
		{
			object ignored;
			return InvokeSpecialDebugSupporterMethod(methodName, methodArgs, out ignored);
		}
		private static bool InvokeSpecialDebugSupporterMethod(string methodName, out object invokeResult)
		{
			return InvokeSpecialDebugSupporterMethod(methodName, null, out invokeResult);
		}
		/// <summary>
		/// Returns false and a null result when no supporter is loaded; otherwise calls the named
		/// method by reflection with the given arguments, and exceptions from the call propagate to
		/// the caller.
		/// </summary>
		private static bool InvokeSpecialDebugSupporterMethod(string methodName, object[] methodArgs, out object invokeResult)
		{
			if (specialDebugSupporterType == null || specialDebugSupporter == null)
			{
				Debug.WriteLine("Special debug support not available. Ignoring call to method: " + methodName + ".");
				invokeResult = null;
				return false;
			}

			invokeResult = specialDebugSupporterType.InvokeMember(methodName,
				System.Reflection.BindingFlags.InvokeMethod,
				null,
				specialDebugSupporter,
				methodArgs
				);

			return true;
		}
		/// <summary>
		/// Reads the whole file into packageContent, then extracts the XML text. A name not ending
		/// in ".xml" is first tried as a zip; if that fails and the name does not end in ".zip" the
		/// file is read as XML. For example "pkg.XML" fails the case-sensitive suffix test, fails
		/// as a zip, and is then read as XML with isZip false.
		/// </summary>
		internal static ValueTuple<string, string, byte[], bool> ReadPackageFile(FileInfo inputFile)
		// Return (packageName, packageCs, packageContent, packageIsZip)
		{
			string xmlSuffix = ".xml";
			string zipSuffix = ".zip";

			using FileStream inputFileStream = inputFile.OpenRead();

			byte[] packageContent = new byte[inputFileStream.Length];
			inputFileStream.Read(packageContent, 0, (int)inputFileStream.Length);

			string packageName = null;
			string packageCs = null;

			int inputZipXmlCount = -1;

			// Ordinal case-sensitive suffix test; any other extension starts on the zip path.
			bool isZip = !inputFile.FullName.EndsWith(xmlSuffix);

			if (isZip)
			{
				try // Read & check zip.
				{
					// leaveOpen keeps the file stream usable for the XML fallback below.
					using (ZipArchive za = new ZipArchive(inputFileStream, ZipArchiveMode.Read, leaveOpen: true))
					{
						System.Collections.ObjectModel.ReadOnlyCollection<ZipArchiveEntry> zipEntries = za.Entries;

						List<string> xmlFileNames = zipEntries
							.Where(e => e.FullName == e.Name && e.Name.EndsWith(xmlSuffix, StringComparison.OrdinalIgnoreCase))
							.Select(e => e.FullName).ToList()
							;

						// XML file check.
						inputZipXmlCount = xmlFileNames.Count;
						if (inputZipXmlCount == 1)
						{
							packageName = xmlFileNames[0];
							packageCs = ReadStringFromZipEntry(packageName, za);
						}
						else
						{
							; // just ignore and let inputZipXmlCount to send it to the error thrower!
						}
					}
				}
				catch (Exception ex)
				{
					if (inputFile.FullName.EndsWith(zipSuffix))
					{
						// Files named ".zip" must be valid archives; their errors are not retried
						// as XML.
						throw ex;
					}
					// Else try reading package file as xml...
					isZip = false;
				}

				// Still -1 when opening the archive failed and the XML fallback was chosen, so
				// neither error fires then.
				if(inputZipXmlCount == 0)
				{
					throw new Exception(string.Format(ArchiveHasNoXmlFile, inputFile.FullName));
				}
				else if(inputZipXmlCount > 1)
				{
					throw new Exception(string.Format(ArchiveHasMultipleXmlFiles, inputFile.FullName));
				}
			}

			if (!isZip)
			{
				// Rewinds because the initial read and any zip attempt moved the stream position.
				inputFileStream.Seek(0, SeekOrigin.Begin);
				BinaryReader binReader = new BinaryReader(inputFileStream);
				byte[] content = binReader.ReadBytes((int)inputFileStream.Length);
				packageCs = Encoding.UTF8.GetString(content);

				packageName = inputFile.Name;
			}

			return (packageName, packageCs, packageContent, isZip);
		}

		/// <summary>
		/// Decodes the named entry as UTF-8 text; any failure, including a missing entry, is
		/// rethrown with only the entry name and the original message.
		/// </summary>
		private static string ReadStringFromZipEntry(string fileName, ZipArchive za)
		{
			try
			{
				using (Stream fentryStream = za.GetEntry(fileName).Open())
				using (StreamReader fentryStreamReader = new StreamReader(fentryStream, Encoding.UTF8))
				{
					return fentryStreamReader.ReadToEnd();
				}
			}
			catch (Exception ex)
			{
				throw new Exception($"Error inflating as string the filestream \"{fileName}\"; Error: \"{ex.Message}\".");
			}
		}


		/// <summary>
		/// Keeps each server set whose name matches any literal selector exactly (case-sensitive)
		/// or any wildcard regex; sets are returned once each, in the server's list order.
		/// </summary>
		internal static List<Tuple<Guid, string>> GetSelectedCustomizationSetList()
		{
			List<Tuple<Guid, string>> output = new List<Tuple<Guid, string>>();

			// Find matches.
			GetActualCustomizationSetSelectors(out List<string> actualLiteralCsSelectors, out List<Regex> actualRegexCsSelectors);
			
			foreach (Tuple<Guid, string> actualCsInfo in brivemexApiWrapper.GetCustomizationSetList())
			{
				bool isMatch = false;

				foreach (string literalCsSelector in actualLiteralCsSelectors)
				{
					if (literalCsSelector == actualCsInfo.Item2)
					{
						isMatch = true;
						break; // break actual literal selectors loop
					}
				}

				if (!isMatch)
				{
					foreach (Regex regexCsSelector in actualRegexCsSelectors)
					{
						if (regexCsSelector.IsMatch(actualCsInfo.Item2))
						{
							isMatch = true;
							break; // break "actual regexp selectors loop"
						}
					}
				}

				if (isMatch) output.Add(actualCsInfo);
			}

			return output;
		}

		/// <summary>
		/// Splits the selectors into literal names and regexes. A selector with '*' or '?' becomes
		/// an anchored regex where '*' is ".*", '?' is "." and literal runs are escaped; for
		/// example "Sales*v?" becomes "^Sales.*v.$" and "*.A" becomes "^.*\.A$".
		/// </summary>
		internal static void GetActualCustomizationSetSelectors(out List<string> actualLiteralCsSelectors, out List<Regex> actualRegexCsSelectors)
		{
			actualLiteralCsSelectors = new List<string>();
			actualRegexCsSelectors = new List<Regex>();

			foreach (string declaredCsSelector in cliOptions.CustomizationSetName)
			{
				if (declaredCsSelector.Contains('*') || declaredCsSelector.Contains('?'))
				{
					List<string> regexSplits = new List<string>();
					List<char> literalToAddToRegexSplits = new List<char>();
					for(int i = 0; i < declaredCsSelector.Length; i++)
					{
						if (declaredCsSelector[i] == '*' || declaredCsSelector[i] == '?')
						{
							// Flushes the literal run collected before a wildcard so it is escaped
							// as one piece.
							if(literalToAddToRegexSplits.Count > 0)
							{
								regexSplits.Add(Regex.Escape(new string(literalToAddToRegexSplits.ToArray())));
								literalToAddToRegexSplits = new List<char>();
							}

							regexSplits.Add((declaredCsSelector[i])=='*' ? ".*" : ".");
						}
						else if(i == declaredCsSelector.Length - 1)
						{
							literalToAddToRegexSplits.Add(declaredCsSelector[i]);
							regexSplits.Add(Regex.Escape(new string(literalToAddToRegexSplits.ToArray())));
						}
						else
						{
							literalToAddToRegexSplits.Add(declaredCsSelector[i]);
						}
					}
					actualRegexCsSelectors.Add(new Regex("^" + string.Concat(regexSplits) + "$", RegexOptions.Compiled));
				}
				else
				{
					actualLiteralCsSelectors.Add(declaredCsSelector);
				}
			}

		}

		/// <summary>
		/// Splits the selector into a directory and a wildcard pattern. A bare name or pattern with
		/// no directory means the current folder.
		/// </summary>
		internal static List<FileInfo> GetPackageFilesFromFileSelector(string fromFileSelector)
		{
			List<FileInfo> output = new List<FileInfo>();

			string inputDir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(fromFileSelector));
			string inputFilePattern = System.IO.Path.GetFileName(fromFileSelector);

			foreach (string inputFileName in System.IO.Directory.GetFiles(inputDir, inputFilePattern))
			{
				output.Add(new FileInfo(inputFileName));
			}

			return output;
		}

		/// <summary>
		/// For C:\p\Sales.zip returns C:\p\Sales\SQL when present. The package folder name must
		/// match the file name without extension exactly (case-sensitive), while "SQL" is matched
		/// case-insensitively; null when either folder is missing.
		/// </summary>
		internal static DirectoryInfo GetPackageSqlDir(FileInfo packageFile)
		{
			string packageFileNameWoExt = System.IO.Path.GetFileNameWithoutExtension(packageFile.Name);

			DirectoryInfo packageDir = packageFile.Directory.GetDirectories()
				.Where(d => d.Name == packageFileNameWoExt)
				.FirstOrDefault()
				;

			return packageDir?.GetDirectories()
				.Where(d => d.Name.Equals("SQL", StringComparison.InvariantCultureIgnoreCase))
				.FirstOrDefault()
				;
		}

		internal static string GetNameDeclaredInPackageContent(string csPackageContent, string packageFileFullName)
		{
			// Poor validation but for a local session is fairly enough... if needed more, it can always be added later.
			try
			{
				XmlDocument xDoc = new XmlDocument();
				// With no resolver, external references in the XML are not fetched while loading.
				xDoc.XmlResolver = null;
				xDoc.LoadXml(csPackageContent);
				return xDoc.DocumentElement.Attributes["name"].Value;
			}
			catch (Exception ex)
			{
				throw new Exception(string.Format(ErrMsgInvalidPkgFile, packageFileFullName), ex);
			}
		}

		/// <summary>
		/// Replaces each character that is invalid in a file name with '_'; on Windows "A/B:C"
		/// becomes "A_B_C".
		/// </summary>
		private static string GetValidFileNameFrom(string packageName)
		{
			string r = packageName;

			foreach (char ch in Path.GetInvalidFileNameChars())
				r = r.Replace(ch, '_');

			return r;
		}

		/// <summary>
		/// Same folder and pattern split as GetPackageFilesFromFileSelector.
		/// </summary>
		internal static List<FileInfo> GetDataConfigurationPackageFilesFromFileSelector(string fromFileSelector)
		{
			List<FileInfo> output = new List<FileInfo>();

			string inputDir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(fromFileSelector));
			string inputFilePattern = System.IO.Path.GetFileName(fromFileSelector);

			foreach (string inputFileName in System.IO.Directory.GetFiles(inputDir, inputFilePattern))
				output.Add(new FileInfo(inputFileName));

			return output;
		}

		/// <summary>
		/// Follows the same zip-or-XML rules as ReadPackageFile, reporting with the data
		/// configuration messages.
		/// </summary>
		internal static ValueTuple<string, string, byte[], bool> ReadDataConfigurationPackageFile(FileInfo inputFile)
		// Return (packageName, packageCs, packageContent, packageIsZip)
		{
			string xmlSuffix = ".xml";
			string zipSuffix = ".zip";

			using FileStream inputFileStream = inputFile.OpenRead();

			byte[] packageContent = new byte[inputFileStream.Length];
			inputFileStream.Read(packageContent, 0, (int)inputFileStream.Length);

			string packageName = null;
			string packageCs = null;

			int inputZipXmlCount = -1;

			bool isZip = !inputFile.FullName.EndsWith(xmlSuffix);

			if (isZip)
			{
				try // Read & check zip.
				{
					using (ZipArchive za = new ZipArchive(inputFileStream, ZipArchiveMode.Read, leaveOpen: true))
					{
						System.Collections.ObjectModel.ReadOnlyCollection<ZipArchiveEntry> zipEntries = za.Entries;

						List<string> xmlFileNames = zipEntries
							.Where(e => e.FullName == e.Name && e.Name.EndsWith(xmlSuffix, StringComparison.OrdinalIgnoreCase))
							.Select(e => e.FullName).ToList()
							;

						// XML file check.
						inputZipXmlCount = xmlFileNames.Count;
						if (inputZipXmlCount == 1)
						{
							packageName = xmlFileNames[0];
							packageCs = ReadDataConfigurationStringFromZipEntry(packageName, za);
						}
						else
						{
							; // just ignore and let inputZipXmlCount to send it to the error thrower!
						}
					}
				}
				catch (Exception ex)
				{
					if (inputFile.FullName.EndsWith(zipSuffix))
					{
						throw ex;
					}
					// Else try reading package file as xml...
					isZip = false;
				}

				if (inputZipXmlCount == 0)
				{
					throw new Exception(string.Format(DataCfgArchiveHasNoXmlFile, inputFile.FullName));
				}
				else if (inputZipXmlCount > 1)
				{
					throw new Exception(string.Format(DataCfgArchiveHasMultipleXmlFiles, inputFile.FullName));
				}
			}

			if (!isZip)
			{
				inputFileStream.Seek(0, SeekOrigin.Begin);
				BinaryReader binReader = new BinaryReader(inputFileStream);
				byte[] content = binReader.ReadBytes((int)inputFileStream.Length);
				packageCs = Encoding.UTF8.GetString(content);

				packageName = inputFile.Name;
			}

			return (packageName, packageCs, packageContent, isZip);
		}

		/// <summary>
		/// Requires the root element's local name to be DataConfigDeploymentPackageClass, ignoring
		/// namespaces, and returns the value of its first child whose local name is Name. A missing
		/// element makes First throw, which is reported as an invalid package.
		/// </summary>
		internal static string GetNameDeclaredInDataConfigurationPackageContent(string dcPackageContent, string packageFileFullName)
		{
			// Poor validation but for a local session is fairly enough... if needed more, it can always be added later.
			try
			{
				XDocument inputDoc = XDocument.Parse(dcPackageContent);
				return inputDoc.Elements()
					.First(e => e.Name.LocalName.Equals("DataConfigDeploymentPackageClass")).Elements()
					.First(e => e.Name.LocalName.Equals("Name")).Value
					;
			}
			catch (Exception ex)
			{
				throw new Exception(string.Format(ErrMsgInvalidPkgFile, packageFileFullName), ex);
			}
		}

		/// <summary>
		/// Decodes the named entry as UTF-8; failures are rethrown with the entry name and original
		/// message.
		/// </summary>
		private static string ReadDataConfigurationStringFromZipEntry(string fileName, ZipArchive za)
		{
			try
			{
				using (Stream fentryStream = za.GetEntry(fileName).Open())
				using (StreamReader fentryStreamReader = new StreamReader(fentryStream, Encoding.UTF8))
				{
					return fentryStreamReader.ReadToEnd();
				}
			}
			catch (Exception ex)
			{
				throw new Exception($"Error inflating as string the Data Config filestream \"{fileName}\"; Error: \"{ex.Message}\".");
			}
		}

		/// <summary>
		/// Builds sqlcmd arguments: -S server, then -E (Windows authentication) when no database
		/// user is given, otherwise -U and -P; -d database, -I for quoted identifiers, -i script
		/// path, -b so script errors give a non-zero exit code, and -x to turn off variable
		/// substitution.
		/// </summary>
		private static string GetSqlCmdArgs(FileInfo script)
		{
			return " -S " + QuoteSqlCmdArg(cliOptions.DbServer) + (String.IsNullOrEmpty(cliOptions.DbUser)
					   ? " -E"
					   : " -U " + QuoteSqlCmdArg(cliOptions.DbUser) + " -P " + QuoteSqlCmdArg(cliOptions.DbPassword)) + " -d " +
				   QuoteSqlCmdArg(cliOptions.Database) + " -I -i " + QuoteSqlCmdArg(script.FullName) + " -b -x";
		}

		/// <summary>
		/// Wraps the value in double quotes so backslashes and quotes survive the usual Windows
		/// argument splitting. Backslashes before a quote are doubled and the quote escaped, and
		/// trailing backslashes are doubled; for example a"b becomes "a\"b" and C:\dir\ becomes
		/// "C:\dir\\". Null becomes "".
		/// </summary>
		private static string QuoteSqlCmdArg(string value)
		{
			string text = value ?? string.Empty;
			StringBuilder quoted = new StringBuilder("\"");
			int pendingBackslashes = 0;

			foreach (char ch in text)
			{
				if (ch == '\\')
				{
					// Backslashes are held back because how many to emit depends on whether a
					// quote follows.
					pendingBackslashes++;
					continue;
				}

				if (ch == '"')
				{
					quoted.Append('\\', pendingBackslashes * 2 + 1);
				}
				else
				{
					quoted.Append('\\', pendingBackslashes);
				}
				quoted.Append(ch);
				pendingBackslashes = 0;
			}

			// Doubled so the closing quote is not read as escaped.
			quoted.Append('\\', pendingBackslashes * 2);
			quoted.Append('"');
			return quoted.ToString();
		}

		/// <summary>
		/// Joins the message chain recursively, e.g. "Invalid package file 'x'.\r\nInner error:
		/// Root element is missing."
		/// </summary>
		private static string GetMessagesFrom(Exception ex)
		{
			if (ex.InnerException != null)
			{
				return ex.Message + "\r\nInner error: " + GetMessagesFrom(ex.InnerException);
			}

			return ex.Message;
		}
	}
}
