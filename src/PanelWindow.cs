/*
 * A WPF window that holds the panel view. The first time it is shown it is owned by the host's
 * main window through that window's native handle, and it hides instead of closing until
 * CloseForShutdown is called.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace JalvoBex.Revit;

// A real window, titled "JalvoBex", that Revit owns and keeps alongside its own: it
// can be left open while Revit is used, and can be closed. Closing it only hides it, so
// the person doesn't have to sign in again each time it is opened from the ribbon.
internal sealed class PanelWindow : Window
{
    private bool _ownerSet;
    private bool _shuttingDown;

    public PanelWindow(PanelView view, ImageSource? icon)
    {
        Title = "JalvoBex";
        Icon = icon;
        Content = view;
        Width = 760;
        Height = 480;
        MinWidth = 420;
        MinHeight = 340;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
    }

    /// <summary>
    /// The owner is set only on the first show. Later calls just show the window, restore it from
    /// minimized and bring it to the front.
    /// </summary>
    public void ShowFor(IntPtr revitWindow)
    {
        if (!_ownerSet)
        {
            new WindowInteropHelper(this).Owner = revitWindow;
            _ownerSet = true;
        }
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
    }

    public void CloseForShutdown()
    {
        _shuttingDown = true;
        Close();
    }

    /// <summary>
    /// Because a normal close only hides the window, the view and its browser stay alive between
    /// showings.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_shuttingDown)
        {
            e.Cancel = true;          // only Revit shutting down actually closes it
            Hide();
        }
        base.OnClosing(e);
    }
}
