using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Twitter.Helper.Tests;

/// <summary>
/// What the tests share: a temporary folder, the helpers registered as a caller registers them,
/// and a small HTTP listener on this machine.
/// </summary>
internal sealed class TestHost : IDisposable
{
    private readonly List<IServiceScope> scopes = [];

    public string Folder { get; } = Directory.CreateTempSubdirectory("twitter-helper-").FullName;

    public string DownloadFolder => Path.Combine(this.Folder, "downloads");

    public string DownloadCommunityFolder => Path.Combine(this.Folder, "community");

    /// <summary>
    /// The "Twitter" section a caller writes: a SQLite file and folders inside the temporary folder.
    /// </summary>
    public Dictionary<string, string?> Settings => new()
    {
        ["Twitter:ConnectionString"] = $"Data Source={Path.Combine(this.Folder, "twitter.db")}",
        ["Twitter:DownloadFolder"] = this.DownloadFolder,
        ["Twitter:DownloadCommunityFolder"] = this.DownloadCommunityFolder,
        ["Twitter:NotifyFile"] = Path.Combine(this.Folder, "notify.txt"),
        ["Twitter:DownloadInterval"] = "0",
        ["Twitter:SynologyChatWebhook"] = "http://127.0.0.1:1/chat",
    };

    public static IConfiguration Configuration(IDictionary<string, string?> settings) => new ConfigurationBuilder().AddInMemoryCollection(settings).Build();

    /// <summary>
    /// Resolves through Twitter.Helper.Extensions.ServiceCollectionExtension.AddTwitterHelper with
    /// the settings as the registered configuration, in a scope disposed with this host.
    /// </summary>
    public IServiceProvider Provider(IDictionary<string, string?> settings)
    {
        var scope = Extensions.ServiceCollectionExtension.AddTwitterHelper(new ServiceCollection().AddSingleton(Configuration(settings))).BuildServiceProvider().CreateScope();
        this.scopes.Add(scope);
        return scope.ServiceProvider;
    }

    /// <summary>
    /// The stand-in for X, started once with its sample data, and Chromium pointed at it.
    /// </summary>
    public static readonly Lazy<XSite.Site> Site = new(() =>
    {
        var port = FreePort();
        Environment.SetEnvironmentVariable("BROWSING_HOST_RULES", $"MAP x.com 127.0.0.1:{port}, MAP pbs.twimg.com 127.0.0.1:{port}, MAP video.twimg.com 127.0.0.1:{port}");
        return XSite.Site.Start(port, Path.Combine(AppContext.BaseDirectory, "sample.json"), Path.Combine(Path.GetTempPath(), $"x-stand-in-{port}.pem"));
    });

    /// <summary>
    /// The settings for a run against the stand-in, signed in as its account without OTP.
    /// </summary>
    public Dictionary<string, string?> SiteSettings
    {
        get
        {
            _ = Site.Value;
            var settings = this.Settings;
            settings["Twitter:PageInterval"] = "1";
            settings["Twitter:PageScrollInterval"] = "1";
            settings["Twitter:PageScrollTimes"] = "1";
            settings["Twitter:LoginUsername"] = "monitor@example.com";
            settings["Twitter:LoginPassword"] = "secret";
            settings["Twitter:LoginName"] = "monitor_account";
            return settings;
        }
    }

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Answers every request on http://127.0.0.1:port/ with handle until disposed.
    /// </summary>
    public static HttpListener Listen(Func<HttpListenerContext, Task> handle, out string url)
    {
        url = $"http://127.0.0.1:{FreePort()}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                await handle(context);
                context.Response.Close();
            }
        });
        return listener;
    }

    public void Dispose()
    {
        this.scopes.ForEach(scope => scope.Dispose());

        try
        {
            Directory.Delete(this.Folder, true);
        }
        catch (IOException)
        {
        }
    }
}
