/*
 * One entry of the window's sidebar: a page (Status, Notes, Settings, About) or, under the top
 * pages, one section of the notes library with its note count.
 */
using Avalonia;
using Avalonia.Media;
using MeetingControl.Navigation;
using MeetingControl.Notes;

namespace MeetingControlServer.Avalonia.ViewModels;

/// <summary>What the sidebar's item template binds.</summary>
public class SidebarItem
{
    /// <summary>A folder outline, drawn for note sections.</summary>
    private const string SectionIcon = "M2,5 L8,5 L10,7 L18,7 L18,16 L2,16 Z";

    /// <summary>A page item.</summary>
    public SidebarItem(HostPageEntry entry)
    {
        Page = entry.Page;
        Label = entry.Label;
        Icon = StreamGeometry.Parse(entry.Icon);
    }

    /// <summary>A notes section item, shown indented below the pages.</summary>
    public SidebarItem(NotesTreeSection section)
    {
        Page = HostPage.Notes;
        SectionId = section.Id;
        Label = section.Name;
        Icon = StreamGeometry.Parse(SectionIcon);
        IconSize = 12;
        FontSize = 12;
        Indent = new Thickness(14, 0, 0, 0);
        Count = section.Notes.Count.ToString();
    }

    /// <summary>The page the item shows (Notes for a section).</summary>
    public HostPage Page { get; }

    /// <summary>The notes section id; null for a page item.</summary>
    public string? SectionId { get; }

    public string Label { get; }
    public Geometry Icon { get; }
    public double IconSize { get; } = 16;
    public double FontSize { get; } = 13;
    public Thickness Indent { get; }

    /// <summary>The section's note count; null for a page item.</summary>
    public string? Count { get; }
}
