// Starts the stand-ins of the outside servers as a program:
//   dotnet run --project stubs/ObvoLia.Stubs.csproj -- --port 5088 [--installer FILE] [--update-version 1.2.3] [--recipe FILE]
// and prints the settings that point the app at them.
namespace ObvoLia.Stubs;

/// <summary>
/// Port comes from --port, else STUBS_PORT, else 5088; once the overrides are applied, it starts
/// StubServer, prints the app settings aimed at it, and stops on Ctrl+C or process exit.
/// </summary>
public static class Program
{
    public static async Task Main(string[] args)
    {
        string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        int port = int.Parse(Arg("--port") ?? Environment.GetEnvironmentVariable("STUBS_PORT") ?? "5088");
        if (Arg("--installer") is { } installer) UpdateService.Installer = Path.GetFullPath(installer);
        if (Arg("--update-version") is { } version) UpdateService.Version = version;
        if (Arg("--recipe") is { } recipe) RecipeService.RecipePath = Path.GetFullPath(recipe);

        var server = StubServer.Start(port);
        var url = server.Url;
        Console.WriteLine($"ObvoLia stand-ins on {url}. Point the app at them with:");
        foreach (var (name, value) in new[]
        {
            ("ACCOUNT_API", url), ("BOOST_API", url), ("RECIPE_URL", url + "/app/recipe"), ("UPDATES_API", url),
            ("NETBENCH_SPEED_API", url), ("NETBENCH_PING_TARGET", "127.0.0.1"), ("NETBENCH_BEACON", "127.0.0.1"),
            ("BOOST_CYNOVEL_TARGETS", "127.0.0.1"),
        })
            Console.WriteLine($"  {name}={value}");
        Console.WriteLine("Ctrl+C stops.");

        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
        await stop.Task;
        server.Stop();
    }
}
