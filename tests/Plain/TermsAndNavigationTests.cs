/*
 * The kept terms agreement and the window's page and note group selection.
 */
using MeetingControl.Legal;
using MeetingControl.Navigation;
using Xunit;

namespace MeetingControl.Tests;

/// <summary>
/// Terms version checks, with no state kept between tests.
/// </summary>
public class TermsOfUseTests
{
    [Fact]
    public void AcceptanceRecord_reads_back_as_the_current_version_which_needs_no_agreement()
    {
        // AgreedVersionOf reads back the version a fresh acceptance record holds, which is
        // CurrentVersion.
        var version = TermsOfUse.AgreedVersionOf(TermsOfUse.AcceptanceRecord(DateTime.UtcNow, "1.2.3", "mac-website"));

        Assert.Equal(TermsOfUse.CurrentVersion, version);
        Assert.False(TermsOfUse.NeedsAgreement(version));
        // An empty record still needs agreement, and so does an older version string.
        Assert.True(TermsOfUse.NeedsAgreement(TermsOfUse.AgreedVersionOf("")));
        Assert.True(TermsOfUse.NeedsAgreement("2000-01"));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("2000-01")]
    public void NoticeFor_names_each_link_once_in_order(string? agreed)
    {
        // TermsWindow splits on the two phrases and needs exactly three pieces.
        var parts = TermsOfUse.NoticeFor(agreed).Split(["Terms of Use", "Privacy Policy"], StringSplitOptions.None);
        // Exactly three pieces means each phrase appears once, for both a first-time notice and a
        // notice after an older agreement.
        Assert.Equal(3, parts.Length);
        Assert.True(TermsOfUse.NoticeFor(agreed).IndexOf("Terms of Use") < TermsOfUse.NoticeFor(agreed).IndexOf("Privacy Policy"));
    }
}

/// <summary>
/// HostNavigation keeps the page, the selected section and each list's selection, and raises
/// Changed when they move.
/// </summary>
public class HostNavigationTests
{
    [Fact]
    public void A_selected_section_that_goes_away_falls_back_to_the_Notes_page()
    {
        var nav = new HostNavigation();
        nav.SelectSection("work");
        int changes = 0;
        nav.Changed += () => changes++;

        // A section list that still contains the selection changes nothing and raises no Changed.
        nav.SectionsAre(["work", "home"]);
        Assert.Equal(("work", 0), (nav.Section, changes));

        // Once the selected section is gone, the page falls back to Notes, the section clears and
        // Changed fires once.
        nav.SectionsAre(["home"]);
        Assert.Equal(HostPage.Notes, nav.Page);
        Assert.Null(nav.Section);
        Assert.Equal(1, changes);
    }

    [Fact]
    public void A_list_clearing_its_selection_leaves_the_page_and_each_list_sees_only_its_own()
    {
        var nav = new HostNavigation();
        nav.SelectFromList(HostPage.About);
        // A null selection from a list leaves the page as About. About belongs to the bottom list,
        // so the top list shows nothing selected.
        nav.SelectFromList(null);

        Assert.Equal(HostPage.About, nav.Page);
        Assert.Equal((null, HostPage.About), (nav.TopSelection, nav.BottomSelection));
        Assert.Equal(HostPage.Notes, HostPages.FromName("notes"));
        // FromName finds Notes from its lowercase name, and Notes is the last entry of the top
        // list.
        Assert.Equal(HostPage.Notes, HostPages.Top[^1].Page);
    }
}
