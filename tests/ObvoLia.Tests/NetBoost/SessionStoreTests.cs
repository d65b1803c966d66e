/*
 * Checks SessionStore's JSON-lines file, which SessionStoreScope points at a temp path for the
 * duration of the using block. Append adds records at the end and trims the file to the newest
 * 200. Update rewrites a record in place by Id. Appending an Id that already exists moves that
 * record to the end.
 */
using ObvoLia.NetBoost.Boost;
using Xunit;

namespace ObvoLia.Tests.NetBoost;

public class SessionStoreTests
{
    [Fact]
    public void Records_append_newest_last_take_a_rating_and_keep_the_newest_200()
    {
        var file = Path.Combine(Path.GetTempPath(), $"sessions-{Guid.NewGuid():N}.jsonl");
        try
        {
            using (new SessionStoreScope(file))
            {
                // 205 appends with Ids s0 to s204; keeping 200 drops s0 to s4, so s5 comes first.
                for (var i = 0; i < 205; i++) SessionStore.Append(new SessionRecord { Id = $"s{i}", Verdict = "kept", StartedAt = i });
                var all = SessionStore.Load();
                Assert.Equal(200, all.Count);
                Assert.Equal(["s5", "s204"], new[] { all[0].Id, all[^1].Id });
                // The source-generated context writes snake_case and leaves nulls out.
                Assert.StartsWith("{\"id\":\"s5\",\"started_at\":5,", File.ReadLines(file).First());
                Assert.DoesNotContain("rating", File.ReadLines(file).First());

                var rated = all[10];
                rated.Rating = "better";
                SessionStore.Update(rated);
                Assert.Equal("better", SessionStore.Load()[10].Rating);
                // NeedsSurvey turns false once a rating is set.
                Assert.False(SessionStore.Load()[10].NeedsSurvey);

                // Appending an Id again replaces the old line and moves it to the end.
                SessionStore.Append(all[0]);
                Assert.Equal(["s6", "s5"], new[] { SessionStore.Load()[0].Id, SessionStore.Load()[^1].Id });
            }
        }
        finally { File.Delete(file); }
    }
}
