/*
 * Checks SearchVm matching over the hits MainVm builds from tweaks. Every query word must match,
 * and each result carries the view and filter to open.
 */
using ObvoLia.App.ViewModels;
using ObvoLia.Core.Models;
using Xunit;

namespace ObvoLia.Tests.App;

public class SearchTests
{
    [Fact]
    public void Search_finds_a_tweak_by_a_word_of_its_name()
    {
        var nagle = new TweakVm(new Tweak { Id = "nagle_off", Name = "Disable Nagle's algorithm", Section = "network" });
        var hdcp = new TweakVm(new Tweak { Id = "hdcp_off", Name = "HDCP off", Section = "gpu" });
        var search = new SearchVm();
        search.SetIndex([MainVm.TweakHit(nagle), MainVm.TweakHit(hdcp)]);

        search.Query = "algorithm";
        Assert.Same(nagle, Assert.Single(search.Results).Tweak);
        // A hit opens the tweaks view filtered to the tweak's section, network here.
        Assert.Equal(("tweaks", "network"), (search.Results[0].View, search.Results[0].Filter));

        // Every word must hit (the section name counts); a word in none finds nothing.
        search.Query = "graphics hdcp";
        Assert.Same(hdcp, Assert.Single(search.Results).Tweak);
        search.Query = "bufferbloat";
        Assert.True(search.NoResults);
    }
}
