// Stands in for the recipe service at https://api.recipes.example/app/recipe (RECIPE_URL, ProRecipe.FetchAsync):
// a Pro session gets the recipe that scripts/split-catalog.mjs makes; any other session gets 401.
using System.Net;

namespace ObvoLia.Stubs;

public static class RecipeService
{
    /// <summary>The recipe file (--recipe or STUBS_RECIPE); by default the one the script writes in this checkout.</summary>
    public static string RecipePath { get; set; } = Environment.GetEnvironmentVariable("STUBS_RECIPE") ?? Path.Combine(RepoRoot(), "ObvoLia.Core", "obj", "catalog", "recipe.json");

    /// <summary>The checkout this program was built from: the first folder up from it that holds ObvoLia.sln.</summary>
    static string RepoRoot()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "ObvoLia.sln"))) return d.FullName;
        return Directory.GetCurrentDirectory();
    }

    /// <summary>POST /app/recipe {session, device} → the recipe for a Pro session, else 401.</summary>
    internal static async Task RecipeAsync(HttpListenerContext ctx)
    {
        var who = AccountService.Who(StubServer.Str(await StubServer.BodyAsync(ctx), "session"));
        if (who is not { Pro: true }) { await StubServer.JsonAsync(ctx, 401, new { error = who is null ? "signed_out" : "not_pro" }); return; }
        if (!File.Exists(RecipePath)) { await StubServer.JsonAsync(ctx, 500, new { error = "no recipe at " + RecipePath + ": run node scripts/split-catalog.mjs" }); return; }
        var bytes = await File.ReadAllBytesAsync(RecipePath);
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
    }
}
