/*
 * Starts the WPF application by refusing to run when another process with the same executable name
 * exists, then reading the fast-mode warning setting and configuring log4net from an XML file
 * beside the executable. It then parses the command-line switches and opens the main window with
 * the results. All the work happens top to bottom in OnStartup, and no state is kept beyond the
 * static logger.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using Calvoro.PT.Core;
using Microsoft.Extensions.Logging;
using log4net;

namespace Calvoro.PT.GUI
{
    public partial class App : Application
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The count includes this process, so more than one means another copy with the same
            // executable name is running; Shutdown plus return stops startup before any window is
            // created.
            if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly()!.Location)).Count() > 1)
            {
                MessageBox.Show("Another instance of PT is running. Please, close it before starting a new session", "Programming Tool", MessageBoxButton.OK, MessageBoxImage.Warning);
                Shutdown();
                return;
            }

            // This first use of AppConfigHelper runs its static constructor, which loads
            // appsettings.json; the default true applies when the key is absent.
            bool showFastModeWarning = AppConfigHelper.GetBoolValueSetting("ShowFastModeWarning", true);

            // plus defaults to false and cloud to true; the switches below can only set them to
            // true.
            bool plus = false;
            bool cloud = true;
            string? lixToOpen = null;
            string? selectedPort = null;

            // log4net is configured here, after the setting read and before the first log call.
            log4net.Config.XmlConfigurator.Configure(new FileInfo(Path.Combine(AppContext.BaseDirectory, "log4netConfig.xml")));

            foreach (string s in e.Args)
            {
                log.Info("ARGS: " + s);
                // The version is written once per argument, so nothing is logged here when no
                // arguments are given.
                log.Info($"Version: {CoreLogic.GuiVersionMajor}.{CoreLogic.GuiVersionMinor}.{CoreLogic.GuiVersionRevision}");


                // Arguments are lower-cased before matching, so switches match in any case. File
                // paths are also passed on in lower case; port names are upper-cased again, as the
                // port list holds them, e.g. "-port:com3" gives "COM3".
                string arg = s.ToLower();
                // Each switch is accepted with a single or double slash or backslash, e.g. "/PLUS"
                // lower-cases to "/plus" and matches.
                if (arg == @"\plus" || arg == @"\\plus" || arg == @"/plus" || arg == @"//plus")
                {
                    plus = true;
                }
                else if (arg == @"\cloud" || arg == @"\\cloud" || arg == @"/cloud" || arg == @"//cloud")
                {
                    cloud = true;
                }
                else if (arg.Contains("/lix:") || arg.Contains("-lix:"))
                {
                    // Both prefixes are removed wherever they appear, e.g. "-lix:c:\a.lix" gives
                    // "c:\a.lix"; a later matching argument overwrites an earlier one.
                    lixToOpen = arg.Replace("-lix:", string.Empty).Replace("/lix:", string.Empty);
                }
                else if (arg.Contains("/port:") || arg.Contains("-port:"))
                {
                    selectedPort = arg.Replace("-port:", string.Empty).Replace("/port:", string.Empty).ToUpper();
                }
                else if (arg.Contains(".lix"))
                {
                    // A bare argument containing ".lix" is taken as the file to open only when no
                    // switch matched it.
                    lixToOpen = arg;
                }
            }

            log.Info("Lix To Open:" + lixToOpen);

            using var loggerFactory = LoggerFactory.Create(builder => builder.AddDebug());
            var uiLogger = loggerFactory.CreateLogger("Program");
            // The window gets the values as they stand after the loop, so the last matching
            // argument of each kind wins.
            MainWindow mainWindow = new MainWindow(plus, lixToOpen, selectedPort, showFastModeWarning, cloud);
            mainWindow.Show();
        }
    }
}
