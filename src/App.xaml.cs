/*
 * Starts the desktop app in one of two ways: a normal launch opens the main window, while a launch
 * carrying the renewal task argument runs one renewal check with no window, appends its outcome to
 * a log file and exits with a status code.
 */
using System.IO;
using System.Windows;
using NorvoLio.Desktop.Core;
using NorvoLio.Desktop.Renewal;

namespace NorvoLio.Desktop;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var services = new DesktopServices();
        if (!e.Args.Contains(RenewalTask.Argument))
        {
            new MainWindow(services).Show();
            return;
        }

        // Started by the scheduled task: one renewal check, a line in the log, no window.
        int exitCode;
        string outcome;
        try
        {
            outcome = (await services.Renewal.RunIfDueAsync()).ToString();
            exitCode = 0;
        }
        catch (Exception error)
        {
            outcome = "Failed: " + SafeError.Message(error);
            // Exit code 0 covers NotDue and NotRegistered as well as Completed, so only a thrown
            // error gives 1.
            exitCode = 1;
        }

        // AppendAllText does not create folders, so the data directory must exist before the log
        // line is written.
        Directory.CreateDirectory(AppPaths.DataDirectory);
        File.AppendAllText(AppPaths.RenewalLogFile, $"{DateTimeOffset.Now:O} {outcome}{Environment.NewLine}");
        Shutdown(exitCode);
    }
}
