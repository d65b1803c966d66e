/*
 * Signs into Stand and checks what Account and Entitlement report for a free account. Ending the
 * session at the service clears it locally on the next refresh. ProRecipe serves tweak actions
 * only to a Pro device. Static hooks such as AskSignIn, ProRecipe.Url and PathOverride are reset
 * in finally blocks, so later tests in the Paths collection start clean.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ObvoLia.App.Services;
using ObvoLia.Core.Cloud;
using ObvoLia.Stubs;
using Xunit;

namespace ObvoLia.Tests.Stubs;

[Collection("Paths")]
public class SignInTests
{
    [Fact]
    public async Task Sign_in_gives_a_free_account_Pro_still_asks_and_a_session_ended_at_the_service_signs_out()
    {
        using var tmp = new TempDir();
        // Clears any entitlement an earlier test set, so the checks below see only this sign-in.
        Entitlement.SetForTests(null);
        try
        {
            var session = await Stand.SignInAsync("Tester", tmp);
            Assert.Equal(new Account.Profile("Tester", false, false, null), Account.Current);
            Assert.True(Entitlement.Real);
            Assert.False(Entitlement.IsPro);
            bool asked = false;
            // The callback records that it ran and declines, so RequirePro returns false.
            Entitlement.AskSignIn = () => { asked = true; return false; };
            Assert.False(Entitlement.RequirePro());
            Assert.True(asked);

            using var http = new HttpClient();
            (await http.PostAsJsonAsync(Stand.Url + "/auth/logout", new { session })).EnsureSuccessStatusCode();
            await Account.RefreshAsync();
            Assert.Null(Account.Session);
            Assert.Null(Account.Current);
        }
        finally { Entitlement.AskSignIn = null; }
    }

    [Fact]
    public async Task The_recipe_is_refused_to_a_free_account_and_merged_for_one_a_test_made_Pro()
    {
        using var tmp = new TempDir();
        ProRecipe.Url = Stand.Url + "/app/recipe";
        ProRecipe.PathOverride = tmp.File("recipe.dat");
        try
        {
            var session = await Stand.SignInAsync("Buyer", tmp);
            var catalog = ProRecipe.LoadPublic();
            var tweak = catalog.Tweaks[0];
            // Tweaks in the public catalog have empty Apply lists until a recipe is merged into
            // them.
            Assert.Empty(tweak.Apply);
            // FetchAsync returns an error string, and null on success.
            Assert.Equal("not Pro on this PC", await ProRecipe.FetchAsync(catalog, session, Account.DeviceId));

            AccountService.MakeProForTests(session);
            var err = await ProRecipe.FetchAsync(catalog, session, Account.DeviceId);
            if (OperatingSystem.IsWindows()) Assert.Null(err);
            else
            {
                // The cache is DPAPI, which only Windows has: the fetch got the recipe and stopped at the cache,
                // so the recipe the stand-in served is merged here as FetchAsync would.
                Assert.NotEqual("not Pro on this PC", err);
                using var http = new HttpClient();
                var r = await http.PostAsJsonAsync(ProRecipe.Url, new { session, device = Account.DeviceId });
                ProRecipe.Merge(catalog, await r.Content.ReadFromJsonAsync<JsonElement>());
            }
            Assert.NotEmpty(tweak.Apply);
            // Missing is false once the tweak has its actions.
            Assert.False(ProRecipe.Missing(catalog, tweak));
        }
        finally { ProRecipe.ResetForTests(); }
    }
}
