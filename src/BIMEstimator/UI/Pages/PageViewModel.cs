using BIMEstimator.Core;

namespace BIMEstimator.UI.Pages;

/// <summary>A page of the estimator window: its title, and the ribbon page it answers to, if any.</summary>
public abstract class PageViewModel
{
    protected PageViewModel(string title, EstimatorPage? page) { Title = title; Page = page; }

    public string Title { get; }
    public EstimatorPage? Page { get; }
}

/// <summary>The window's pages in navigation order.</summary>
public sealed class PageCatalog
{
    private PageCatalog(IReadOnlyList<PageViewModel> pages) { Pages = pages; }

    public IReadOnlyList<PageViewModel> Pages { get; }

    public static PageCatalog Create(params PageViewModel[] pages) => new(pages);

    /// <summary>The page a ribbon button opens; the first page where none answers to it.</summary>
    public PageViewModel For(EstimatorPage page) => Pages.FirstOrDefault(p => p.Page == page) ?? Pages[0];
}
