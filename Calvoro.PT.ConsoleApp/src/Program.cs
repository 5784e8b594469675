/*
 * Runs the programming tool from the console. It reads the switches, checks the local package path
 * unless a cloud key is given, then builds ProgramService and blocks until its exit-code task
 * finishes. A ConsoleModeException returns its own error code. Any other exception returns
 * UnknownError. In both cases the message is logged and printed to the console.
 */
using System;
using System.IO;
using System.Reflection;
using Calvoro.PT.ConsoleApp.Services;
using Calvoro.PT.Core;
using log4net;

namespace Calvoro.PT.ConsoleApp
{
    /// <summary>
    /// Console start: reads the switches, checks a local package, then runs ProgramService until
    /// it completes its exit code.
    /// </summary>
    class Program
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        static int Main(string[] args)
        {
            // Logging is configured before the first log call, so the version line already reaches
            // the configured appenders. The config file is looked up next to the executable, not
            // in the working directory.
            log4net.Config.XmlConfigurator.Configure(new FileInfo(Path.Combine(AppContext.BaseDirectory, "log4netConfig.xml")));
            log.Info($"Version: {CoreLogic.GuiVersionMajor}.{CoreLogic.GuiVersionMinor}.{CoreLogic.GuiVersionRevision}");

            string lixFile = null;
            string portName = null;
            string cloudKey = null;
            string cloudVersion = null;
            bool latestReleased = false;
            bool fast = false;
            bool erase = false;
            bool noProg = false;

            // Switches match in any case; the values (paths, keys) keep theirs. "-lix:" and
            // "-port:"/"/port:" as the GUI reads them, and a bare argument naming a .lix file.
            foreach (string s in args)
            {
                log.Info("ARGS: " + s);
                // Only this lowered copy is matched. Each value is cut from the original argument,
                // so paths and keys keep their case: "-LIX:C:\Pkg\A.lix" gives "C:\Pkg\A.lix".
                string arg = s.ToLower();
                if (arg.StartsWith("-lix:"))
                {
                    lixFile = s.Substring("-lix:".Length);
                }
                else if (arg.StartsWith("-port:") || arg.StartsWith("/port:"))
                {
                    // "-port:" and "/port:" are the same length, so one Substring serves both:
                    // "/PORT:COM3" gives "COM3".
                    portName = s.Substring("-port:".Length);
                }
                else if (arg.StartsWith("-key:"))
                {
                    cloudKey = s.Substring("-key:".Length);
                }
                else if (arg.StartsWith("-version:"))
                {
                    cloudVersion = s.Substring("-version:".Length);
                }
                else if (arg == "-released")
                {
                    latestReleased = true;
                }
                else if (arg == "-fast")
                {
                    fast = true;
                }
                else if (arg == "-erase")
                {
                    erase = true;
                }
                else if (arg == "-noprog")
                {
                    noProg = true;
                }
                else if (arg == "-disablecrc")
                {
                    // Set before ProgramService exists, because MotFileParser reads the flag once,
                    // in its constructor.
                    CommandLineArgsManager.DisableCRC = true;
                }
                else if (arg.Contains(".lix"))
                {
                    // Later arguments overwrite earlier ones, so the last package argument wins.
                    lixFile = s;
                }
            }

            try
            {
                // A cloud key downloads the package later; ProgramService checks that one.
                if (string.IsNullOrEmpty(cloudKey))
                {
                    CheckLixFileArg(lixFile);
                }

                var programService = new ProgramService(portName, lixFile, cloudKey, latestReleased, cloudVersion, fast, erase, noProg);
                // GetAwaiter().GetResult() rethrows the task's own exception rather than an
                // AggregateException, so the ConsoleModeException catch below still matches.
                int exitCode = programService.ExitCode.GetAwaiter().GetResult();
                log.Info("Exit code: " + exitCode);
                return exitCode;
            }
            catch (ConsoleModeException ex)
            {
                log.Error(ex.Message);
                Console.WriteLine(ex.Message);
                return (int)ex.ErrorCode;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                Console.WriteLine(ex.Message);
                return (int)ErrorCodes.UnknownError;
            }
        }

        /// <summary>
        /// The same checks and messages ProgramService applies to a downloaded package.
        /// </summary>
        private static void CheckLixFileArg(string lixFile)
        {
            if (string.IsNullOrEmpty(lixFile))
            {
                throw new ConsoleModeException(ErrorCodes.NoLixArg, "Lix file argument was not specified");
            }
            // Order matters: an empty argument is reported as NoLixArg before this check. A
            // relative path such as "pkg.lix" fails here. ".lix" may appear anywhere in the path,
            // not only as the extension.
            if (!Path.IsPathRooted(lixFile) || !lixFile.ToLower().Contains(".lix"))
            {
                throw new ConsoleModeException(ErrorCodes.InvalidLixArg, "Specified Lix file argument is incorrect");
            }
            if (!File.Exists(lixFile))
            {
                throw new ConsoleModeException(ErrorCodes.LixFileNotFound, "File does not exist. Check specified lix file path.");
            }
        }
    }
}
