/*
 * Tests ITwitterNotifyHelper against a local listener that acts as the chat webhook. The listener
 * parses the form body, keeps the text field of its JSON payload and answers with a status the
 * test can switch. The tests check the posted texts and the boolean each send returns on success,
 * on an error status and with no listener. They also check how SendAsync and FilterNotifiedAsync
 * decide which post authors are still new, using the notify text file, folders in the download
 * folder and rows in the notify table.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using NET.Extensions.Database;
using Twitter.Helper.Models;

namespace Twitter.Helper.Tests;

public class NotifyTests : IDisposable
{
    private readonly TestHost host = new();

    private readonly HttpListener listener;

    private readonly IServiceProvider provider;

    private readonly ITwitterNotifyHelper notify;

    /// <summary>
    /// The text of each payload the webhook took.
    /// </summary>
    private readonly List<string> texts = [];

    /// <summary>
    /// The listener answers with this status; setting it to 500 makes a send report failure.
    /// </summary>
    private int status = 200;

    public NotifyTests()
    {
        this.listener = TestHost.Listen(async context =>
        {
            var form = System.Web.HttpUtility.ParseQueryString(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
            // The text is stored before the status is set, so a send answered with 500 still adds
            // an entry. The list is locked because the handler runs on the listener's task while
            // the test reads it.
            lock (this.texts) this.texts.Add(JsonDocument.Parse(form["payload"]!).RootElement.GetProperty("text").GetString()!);
            context.Response.StatusCode = this.status;
        }, out var url);
        var settings = this.host.Settings;
        // The path is added to the listener's root, so every webhook post reaches this handler.
        settings["Twitter:SynologyChatWebhook"] = url + "webapi/entry.cgi";
        this.provider = this.host.Provider(settings);
        this.notify = this.provider.GetRequiredService<ITwitterNotifyHelper>();
    }

    private string NotifyFile => Path.Combine(this.host.Folder, "notify.txt");

    [Fact]
    public async Task SendMessages_PostTheTexts_FalseOnErrorStatusOrNoListener()
    {
        Assert.True(await this.notify.SendReadAsync("alice", 3));
        Assert.True(await this.notify.SendReadMediaAsync("alice", 4));
        Assert.True(await this.notify.SendDownloadAsync("alice", 5));
        Assert.True(await this.notify.SendReadCommunityAsync("100", 6));
        Assert.True(await this.notify.SummaryAsync(2, ["alice", "bob"]));
        // The summary call takes a day count and a list of names; with 2 days and two names the
        // text reports 2 entries.
        Assert.Equal(["# 讀取貼文 3 筆: https://x.com/alice", "# 讀取圖片 4 筆: https://x.com/alice", "# 下載 5 筆: https://x.com/alice", "# 讀取社區貼文 6 筆: https://x.com/i/communities/100", "有 2 筆，於 2 天內未更新"], this.texts);

        this.status = 500;
        Assert.False(await this.notify.SendReadAsync("alice", 3));
        // Once the listener stops there is nothing to connect to, and the send returns false
        // instead of throwing.
        this.listener.Stop();
        Assert.False(await this.notify.SendDownloadAsync("alice", 3));
    }

    [Fact]
    public async Task Send_ReportsANewAuthorOnce_ThenImportsTheNotifyFile()
    {
        Directory.CreateDirectory(Path.Combine(this.host.DownloadFolder, "saved"));
        File.WriteAllLines(this.NotifyFile, ["listed"]);
        await this.provider.GetRequiredService<IDatabase<TwitterDbContext>>().Table<TwitterNotifyModel>().InsertAsync([new TwitterNotifyModel { User = "plain" }]);

        // With no PostUser there is no author to report, so the result is false.
        Assert.False(await this.notify.SendAsync(new TwitterPostModel { User = "alice" }));
        // These authors are all already known: one is the reader itself, one has a folder, and one
        // has a notify row. Each returns true, and no message is posted.
        Assert.True(await this.notify.SendAsync(new TwitterPostModel { User = "alice", PostUser = "alice" }));
        Assert.True(await this.notify.SendAsync(new TwitterPostModel { User = "alice", PostUser = "saved" }));
        Assert.True(await this.notify.SendAsync(new TwitterPostModel { User = "alice", PostUser = "plain" }));
        Assert.Empty(this.texts);

        this.status = 500;
        // The failed post still reaches the handler and adds a text, but bob is not marked as
        // reported. The retry posts again, and a later reader of bob gets true with no third post.
        Assert.False(await this.notify.SendAsync(new TwitterPostModel { User = "alice", PostUser = "bob" }));
        this.status = 200;
        Assert.True(await this.notify.SendAsync(new TwitterPostModel { User = "alice", PostUser = "bob" }));
        Assert.True(await this.notify.SendAsync(new TwitterPostModel { User = "carol", PostUser = "bob" }));
        Assert.Equal(["# 未讀: https://x.com/bob", "# 未讀: https://x.com/bob"], this.texts);
        // By now the notify file has been consumed and deleted, yet its name still counts as
        // known, so no further text is posted.
        Assert.False(File.Exists(this.NotifyFile));

        Assert.True(await this.notify.SendAsync(new TwitterPostModel { User = "alice", PostUser = "listed" }));
        Assert.Equal(2, this.texts.Count);
    }

    [Fact]
    public async Task FilterNotified_KeepsAuthorsNotReportedSavedOrListed()
    {
        Directory.CreateDirectory(Path.Combine(this.host.DownloadFolder, "saved"));
        await this.notify.SendAsync(new TwitterPostModel { User = "alice", PostUser = "reported" });
        File.WriteAllLines(this.NotifyFile, ["listed"]);
        // The last two posts have no PostUser: one falls back to User, and the other has neither.
        TwitterPostModel[] posts = [new() { PostUser = "reported" }, new() { PostUser = "saved" }, new() { PostUser = "listed" }, new() { PostUser = "new" }, new() { User = "fallback" }, new()];

        var kept = await this.notify.FilterNotifiedAsync(posts);

        // Reported, saved and listed authors are dropped, as is the post with no name at all. The
        // remaining posts keep their order.
        Assert.Equal(["new", "fallback"], kept.Select(post => post.PostUser ?? post.User));
    }

    public void Dispose()
    {
        this.listener.Close();
        this.host.Dispose();
    }
}
