using System;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using ReleasePublisher.Services;

namespace ReleasePublisher;

public partial class App : Application, IXamlMetadataProvider
{
    private MainWindow? _window;
    private SingleInstanceService? _singleInstance;

    public App()
    {
        InitializeComponent();
        AppLog.Write("Application object initialized.");

        UnhandledException += static (_, args) =>
        {
            try
            {
                AppLog.Write("Unhandled UI exception: " + args.Exception);
            }
            catch
            {
                // Never allow diagnostics to hide the original failure.
            }
        };
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        try
        {
            AppLog.Write("OnLaunched entered.");

            // A copy launched under a versioned filename hands off to the update helper and exits.
            if (ExecutableNameNormalizationService.HandleBeforeUi())
            {
                Environment.Exit(0);
                return;
            }

            // Enforce single instance as early as possible in OnLaunched.
            // If another instance exists, ask it to foreground, then terminate this process.
            _singleInstance = new SingleInstanceService("SYRETIA.ProgramPublisher.v1");
            if (!_singleInstance.TryBecomePrimary())
            {
                AppLog.Write("Secondary instance detected; requesting activation of primary instance.");
                _singleInstance.RequestActivation();
                // Exits before any window is created, so the second process never shows UI; the
                // return only satisfies flow analysis.
                Environment.Exit(0);
                return;
            }

            AppLog.Write("Primary instance acquired. Creating MainWindow.");
            _window = new MainWindow();

            // Foregrounding must come from the already-running process; the second process is
            // terminated before displaying anything.
            _singleInstance.ActivationRequested += (_, _) => _window.BringToFront();
            _singleInstance.StartListening();
            // Disposing on close releases the single-instance claim, so a later launch can become
            // primary instead of only signalling a window that no longer exists.
            _window.Closed += (_, _) => _singleInstance.Dispose();

            _window.Activate();
            _window.BringToFront();

            AppLog.Write("MainWindow activated successfully.");
        }
        catch (Exception exception)
        {
            // The logger may itself be what failed, so its failure is swallowed here and the error
            // box is still shown.
            try
            {
                AppLog.Write("Fatal startup exception: " + exception);
            }
            catch
            {
                // Never allow diagnostics to hide the original failure.
            }

            ShowFatalStartupError(exception);
            // Exit code 1 marks a failed start, unlike the 0 used when handing off to a primary
            // instance.
            Environment.Exit(1);
        }
    }

    private static void ShowFatalStartupError(Exception ex)
    {
        var text = "Release Publisher could not start.\n\n"
            + ex.GetType().Name + ": " + ex.Message + "\n\n"
            + "A diagnostic log was written to:\n" + AppPaths.LogFile;

        // 0x10 is MB_ICONERROR; the zero owner handle gives an unowned box, since startup may have
        // failed before any window existed.
        _ = MessageBox(IntPtr.Zero, text, "Release Publisher - Startup Error", 0x00000010);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    private static int MessageBox(IntPtr hWnd, string text, string caption, uint type)
    {
        return MessageBoxW(hWnd, text, caption, type);
    }
}
