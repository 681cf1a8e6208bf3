using System;
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using ReleasePublisher.Services;

namespace ReleasePublisher;

public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Title = "Release Publisher";
        if (AppIconService.GetIconPath() is { } iconPath)
            AppWindow.SetIcon(iconPath);
    }

    /// <summary>
    /// Restores a minimised window, activates it and puts it in the foreground. The activation
    /// listener calls it from a background thread, so it hops to the window's own thread first.
    /// </summary>
    public void BringToFront()
    {
        if (!DispatcherQueue.HasThreadAccess)
        {
            DispatcherQueue.TryEnqueue(BringToFront);
            return;
        }

        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
            presenter.Restore();
        Activate();
        SetForegroundWindow(WinRT.Interop.WindowNative.GetWindowHandle(this));
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
}
