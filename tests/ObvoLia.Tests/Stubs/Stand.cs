using ObvoLia.Core.Cloud;
using ObvoLia.Stubs;
using Xunit;

namespace ObvoLia.Tests.Stubs;

/// <summary>The stand-ins of stubs/, started once for the run on a free port of 127.0.0.1.</summary>
static class Stand
{
    static readonly Lazy<StubServer> Server = new(() => StubServer.Start(0));
    public static string Url => Server.Value.Url;

    /// <summary>Signs in through the stand-in's browser step as <paramref name="name"/>, keeping the session
    /// file in <paramref name="dir"/>; returns the session.</summary>
    public static async Task<string> SignInAsync(string name, TempDir dir)
    {
        Account.Api = Url;
        Account.PathOverride = dir.File("account.json");
        var login = Account.LoginAsync(CancellationToken.None);
        while (!login.IsCompleted && AccountService.CompleteBrowserStep(name) == 0) await Task.Delay(50);
        Assert.Null(await login);
        return Account.Session!;
    }
}
