/*
 * Runs BoostService against Stand, which SignInAsync signs into under a temp directory. The
 * "Paths" collection keeps these tests from running in parallel with the others that set the same
 * static URLs and paths. The first test calls the private RegisterAsync through reflection. That
 * method returns a Blocker for a free account; for a Pro account it fills the BoostStart with
 * session, device, tunnel address, relay and target groups. The second test covers survey
 * submission and upload, and the third covers how server ranges are grouped by list.
 */
using System.Reflection;
using ObvoLia.App.Services;
using ObvoLia.Core.Cloud;
using ObvoLia.NetBoost.Boost;
using ObvoLia.NetBoost.Tunnel;
using ObvoLia.Stubs;
using Xunit;

namespace ObvoLia.Tests.Stubs;

[Collection("Paths")]
public class BoostPeerTests
{
    [Fact]
    public async Task The_peer_request_refuses_a_free_account_and_becomes_the_helpers_start_for_a_Pro_one()
    {
        using var tmp = new TempDir();
        // BoostService.Api is static, so each test sets it before use.
        BoostService.Api = Stand.Url;
        var session = await Stand.SignInAsync("Booster", tmp);
        var region = BoostRegions.Get("nae");
        var start = new BoostStart { Game = "cynovel", List = "cynovel", Region = region.Pool, Targets = region.CynovelTargets };
        var publicKey = X25519.ToBase64(X25519.PublicKey(X25519.NewPrivateKey()));
        // StartAsync needs a running game and TestAsync a DPAPI key, neither of which this machine has: the
        // peer request they share is called directly.
        var register = typeof(BoostService).GetMethod("RegisterAsync", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Invoke returns object, so the result is cast to the private method's Task<Blocker?>
        // return type.
        Task<Blocker?> Register() => (Task<Blocker?>)register.Invoke(null, [start, publicKey, "cynovel"])!;

        Assert.Equal("Boost is part of Pro", (await Register())?.Title);

        AccountService.MakeProForTests(session);
        // A null Blocker means the registration went through and the start was filled in.
        Assert.Null(await Register());
        Assert.Equal((Stand.Url, session, Account.DeviceId), (start.Api, start.Session, start.Device));
        Assert.Matches(@"^10\.66\.\d+\.\d+/32$", start.Address);
        var relay = Assert.Single(start.Relays!);
        // The single relay repeats the top-level Endpoint and RelayPublicKey.
        Assert.Equal((start.Endpoint, start.RelayPublicKey), (relay.Endpoint, relay.PublicKey));
        // Each of Cynovel's Virginia servers is a group of its own, the first target's group first.
        Assert.Equal(["cynovel-40-160-30", "cynovel-15-204-206"], start.Groups!.Select(g => g.Name));
        // Allowed is every group's prefixes flattened in group order.
        Assert.Equal(start.Groups.SelectMany(g => g.Prefixes), start.Allowed);
        Assert.Equal(RelayControl.RenewSeconds, start.RenewSeconds);
    }

    [Fact]
    public async Task A_rated_session_is_saved_then_uploaded_once_and_marked_uploaded()
    {
        using var tmp = new TempDir();
        BoostService.Api = Stand.Url;
        using var scope = new SessionStoreScope(tmp.File("sessions.jsonl"));
        await Stand.SignInAsync("Rater", tmp);
        var id = Guid.NewGuid().ToString("N");
        SessionStore.Append(new SessionRecord { Id = id, Verdict = "kept", StartedAt = 1000, EndedAt = 1600, DirectMs = 40, BoostedMs = 31 });
        // Counts the uploads Stand received that carry this record's Id.
        int Sent() => RelayControl.Uploads.Count(u => u.GetProperty("id").GetString() == id);

        // The note is passed with surrounding spaces, and SubmitSurveyAsync trims them before
        // saving.
        await BoostService.SubmitSurveyAsync(BoostService.PendingSurvey()!, "better", "  smoother  ");
        var saved = Assert.Single(SessionStore.Load());
        Assert.Equal(("better", "smoother", true), (saved.Rating, saved.Note, saved.Uploaded));
        Assert.Null(BoostService.PendingSurvey());
        Assert.Equal(1, Sent());

        // A second upload pass skips records already marked Uploaded, so the count stays at 1.
        await BoostService.UploadPendingAsync();
        Assert.Equal(1, Sent());
    }

    [Fact]
    public void The_Los_Angeles_group_takes_the_servers_gcp_la_list_and_follows_aws()
    {
        var lists = new Dictionary<string, string[]> { ["aws"] = ["3.101.0.0/16"], ["gcp-la"] = ["34.94.0.0/16"] };
        var la = Assert.Single(BoostService.GroupsFor("fortnite", ["3.101.1.1"], lists, pool: "naw"), g => g.Name == "gcp-la");
        Assert.Equal(["34.94.0.0/16"], la.Prefixes);
        Assert.Equal("aws", la.Follows);
    }
}
