/*
 * The window's pages and the sidebar entries they are listed by: Status, Settings and Notes at the
 * top (the note groups follow Notes), About at the bottom.
 */
namespace MeetingControl.Navigation;

/// <summary>A page of the host's window.</summary>
public enum HostPage
{
    Status,
    Notes,
    Settings,
    About,
}

/// <summary>A sidebar entry: the page, its label and its icon as path data (24 by 24).</summary>
public sealed record HostPageEntry(HostPage Page, string Label, string Icon);

/// <summary>The sidebar's fixed entries.</summary>
public static class HostPages
{
    /// <summary>The top list; Notes is last, so the note groups listed after it sit under it.</summary>
    public static IReadOnlyList<HostPageEntry> Top { get; } =
    [
        new(HostPage.Status, "Status", "M7 2h10v20H7zM9 4v14h6V4z"),
        new(HostPage.Settings, "Settings", "M3 5h18v2H3zM3 11h18v2H3zM3 17h18v2H3z"),
        new(HostPage.Notes, "Notes", "M5 2h10l4 4v16H5zM8 9h8v2H8zM8 13h8v2H8z"),
    ];

    /// <summary>The bottom list.</summary>
    public static IReadOnlyList<HostPageEntry> Bottom { get; } =
    [
        new(HostPage.About, "About", "M2 12a10 10 0 1 0 20 0a10 10 0 1 0 -20 0zM11 10h2v7h-2zM11 6h2v2h-2z"),
    ];

    /// <summary>The page a name gives in any case ("notes", "About"); Status for an unknown name.</summary>
    public static HostPage FromName(string name) =>
        Enum.TryParse<HostPage>(name?.Trim(), ignoreCase: true, out var page) && Enum.IsDefined(page) ? page : HostPage.Status;
}
