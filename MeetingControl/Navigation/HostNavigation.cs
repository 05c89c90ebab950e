/*
 * Which page the window shows and, on the Notes page, which note group. The sidebar's two lists
 * both read and write it; a list clearing its selection sends null, which is ignored.
 */
namespace MeetingControl.Navigation;

/// <summary>The window's page and note group selection.</summary>
public sealed class HostNavigation
{
    /// <summary>The page shown.</summary>
    public HostPage Page { get; private set; } = HostPage.Status;

    /// <summary>The note group shown on the Notes page, or null for none.</summary>
    public string? Section { get; private set; }

    /// <summary>The page when it is in the top list, else null.</summary>
    public HostPage? TopSelection => HostPages.Top.Any(p => p.Page == Page) ? Page : null;

    /// <summary>The page when it is in the bottom list, else null.</summary>
    public HostPage? BottomSelection => HostPages.Bottom.Any(p => p.Page == Page) ? Page : null;

    /// <summary>Raised after Page or Section changed.</summary>
    public event Action? Changed;

    /// <summary>Shows the page with no note group.</summary>
    public void Select(HostPage page) => Set(page, null);

    /// <summary>A list's selection: null (a list clearing itself) is ignored.</summary>
    public void SelectFromList(HostPage? page)
    {
        if (page is { } p) Set(p, null);
    }

    /// <summary>Shows the Notes page on that group.</summary>
    public void SelectSection(string id) => Set(HostPage.Notes, id);

    /// <summary>The groups that exist now; a selected group that went away falls back to the Notes page.</summary>
    public void SectionsAre(IEnumerable<string> ids)
    {
        if (Section is not null && !ids.Contains(Section)) Set(HostPage.Notes, null);
    }

    void Set(HostPage page, string? section)
    {
        if (Page == page && Section == section) return;
        Page = page;
        Section = section;
        Changed?.Invoke();
    }
}
