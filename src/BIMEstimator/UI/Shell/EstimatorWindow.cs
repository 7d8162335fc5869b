using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using BIMEstimator.Core;

namespace BIMEstimator.UI.Shell;

/// <summary>
/// The estimator window: the page list on the left, the page asked for on the right, and the
/// access panel above it below a paid level.
/// </summary>
public sealed class EstimatorWindow : Window
{
    private readonly ShellViewModel _shell;
    private readonly ListBox _nav = new() { DisplayMemberPath = "Title", Width = 180 };
    private readonly TextBlock _title = new() { FontSize = 20, Margin = new Thickness(12) };
    private readonly TextBlock _estimateFile = new() { Margin = new Thickness(12, 0, 12, 8) };
    private readonly TextBlock _problem = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
    private readonly StackPanel _access = new() { Margin = new Thickness(12) };
    private bool _closing;

    public EstimatorWindow(ShellViewModel shell)
    {
        _shell = shell;
        Title = "BIM Estimator";
        Width = 1100;
        Height = 720;

        var plans = new Button { Content = "See plans", Margin = new Thickness(0, 0, 8, 0) };
        plans.Click += (_, _) => _shell.OpenPlans();
        var signIn = new Button { Content = "Sign in" };
        signIn.Click += (_, _) => _shell.SignIn();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(plans);
        buttons.Children.Add(signIn);
        _access.Children.Add(_problem);
        _access.Children.Add(buttons);
        var logs = new Button { Content = "Open log folder", VerticalAlignment = VerticalAlignment.Center };
        logs.Click += (_, _) => _shell.OpenLogFolder();
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        header.Children.Add(_title);
        header.Children.Add(logs);

        _nav.ItemsSource = shell.Pages.Pages;
        _nav.SelectionChanged += (_, _) =>
        {
            if (_nav.SelectedItem is Pages.PageViewModel { Page: { } page } && page != (_shell.Current.Page))
                _shell.Navigate(page);
            else if (_nav.SelectedItem is Pages.PageViewModel other) _title.Text = other.Title;
        };

        var body = new DockPanel();
        DockPanel.SetDock(_access, Dock.Top);
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(_estimateFile, Dock.Top);
        body.Children.Add(_access);
        body.Children.Add(header);
        body.Children.Add(_estimateFile);
        var root = new DockPanel();
        DockPanel.SetDock(_nav, Dock.Left);
        root.Children.Add(_nav);
        root.Children.Add(body);
        Content = root;

        shell.Changed += Refresh;
        Closing += (_, e) =>
        {
            // Closing only hides the window, so its pages keep their state until Revit shuts down.
            if (_closing) return;
            e.Cancel = true;
            Hide();
        };
    }

    /// <summary>Shows the window over Revit's main window, at the page asked for.</summary>
    public void ShowFor(nint owner, EstimatorPage page)
    {
        new WindowInteropHelper(this).Owner = owner;
        _shell.Navigate(page);
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    public void CloseForShutdown()
    {
        _closing = true;
        Close();
    }

    private void Refresh()
    {
        _title.Text = _shell.Current.Title;
        _nav.SelectedItem = _shell.Current;
        _problem.Text = _shell.Access.Problem ?? "";
        _access.Visibility = _shell.ShowAccessPanel ? Visibility.Visible : Visibility.Collapsed;
        _estimateFile.Text = _shell.HasEstimateFile ? "" : "No estimate file exists yet.";
    }
}
