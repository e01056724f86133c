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
    /// the settings as the registered configuration.
    /// </summary>
    public static IServiceProvider Provider(IDictionary<string, string?> settings) =>
        Extensions.ServiceCollectionExtension.AddTwitterHelper(new ServiceCollection().AddSingleton(Configuration(settings))).BuildServiceProvider().CreateScope().ServiceProvider;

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
        try
        {
            Directory.Delete(this.Folder, true);
        }
        catch (IOException)
        {
        }
    }
}
