using SARSLogbook.Devices;
using SARSLogbook.Forms;
using SARSLogbook.Logic;
using DraleLix.Core.Devices;
using DraleLix.Core.GraphicalUserInterface;
using System.Diagnostics;

namespace SARSLogbook;

internal class Program
{
    /// <summary>
    ///  The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        // Device setup takes its flag from the parsed command line, so it runs before any window
        // exists.
        var arguments = args.CreateArguments();
        Device.SetupAndroid(arguments.BuildAndroid);

        // With a debugger attached, unhandled exceptions reach the debugger instead of the logger.
        if (!Debugger.IsAttached)
            AppDomain.CurrentDomain.UnhandledException += DraleLix.WinForms.Mgmt.ErrorLogger;

        ApplicationConfiguration.Initialize();
        Application.Run(new Main());
    }
}
