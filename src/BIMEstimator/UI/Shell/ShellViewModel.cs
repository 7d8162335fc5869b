using BIMEstimator.Core;
using BIMEstimator.Core.Abstractions;
using BIMEstimator.Core.Logging;
using BIMEstimator.UI.Pages;

namespace BIMEstimator.UI.Shell;

/// <summary>What the host offers from the access panel.</summary>
public interface IShellActions
{
    void OpenPlans();
    void SignIn();
}

/// <summary>
/// The window's state: the page shown and the access answer. The gate is asked on every check;
/// below a paid level the access panel shows with the pass's problem text.
/// </summary>
public sealed class ShellViewModel
{
    private readonly ISubscriptionGate _gate;
    private readonly IShellActions _actions;
    private readonly IEstimatorLog _log;
    private readonly Action _openLogFolder;
    private readonly Func<bool> _hasEstimateFile;

    public ShellViewModel(ISubscriptionGate gate, IShellActions actions, IEstimatorLog log, PageCatalog pages,
        Action openLogFolder, Func<bool> hasEstimateFile)
    {
        _gate = gate;
        _actions = actions;
        _log = log;
        Pages = pages;
        _openLogFolder = openLogFolder;
        _hasEstimateFile = hasEstimateFile;
        Current = pages.Pages[0];
    }

    public PageCatalog Pages { get; }
    public PageViewModel Current { get; private set; }
    public AccessDecision Access { get; private set; } = new(AccessLevel.SignedOut, null);
    public bool ShowAccessPanel => !Access.IsPaid;

    /// <summary>Asks the host each time whether the estimate database exists on disk.</summary>
    public bool HasEstimateFile => _hasEstimateFile();

    /// <summary>Raised when the page or the access answer changes.</summary>
    public event Action? Changed;

    public void Navigate(EstimatorPage page)
    {
        Current = Pages.For(page);
        CheckAccess();
    }

    public void CheckAccess()
    {
        Access = _gate.Check();
        if (!Access.IsPaid)
            _log.Info($"Estimator access: {Access.Level}");
        Changed?.Invoke();
    }

    public void OpenPlans() => _actions.OpenPlans();
    public void SignIn() => _actions.SignIn();
    public void OpenLogFolder() => _openLogFolder();
}
