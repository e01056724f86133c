/*
 * Tests the Twitter helper's timeline reading against a test host: each test logs in, fetches a
 * first page of posts, media, community or recommended content, then scrolls until TimelineEnd is
 * true and compares the URLs it collected. URLs inserted beforehand through ITwitterRecordHelper
 * are missing from the expected lists, and the returned count and skip are checked against fixed
 * numbers. Every test except the home one uses the provider built in the constructor. The home
 * test builds its own provider whose chat webhook points at a local listener.
 */
using Microsoft.Extensions.DependencyInjection;
using Twitter.Helper.Models;

namespace Twitter.Helper.Tests;

public class TimelineTests : IDisposable
{
    private readonly TestHost host = new();

    private readonly IServiceProvider provider;

    private readonly ITwitterHelper twitter;

    public TimelineTests()
    {
        var settings = this.host.SiteSettings;
        // These keys must be set before Provider(settings) is called, because the helper is
        // resolved from the provider built with them.
        settings["Twitter:CheckCount"] = "3";
        settings["Twitter:PostPercent"] = "0.7";
        this.provider = this.host.Provider(settings);
        this.twitter = this.provider.GetRequiredService<ITwitterHelper>();
    }

    /// <summary>
    /// Builds the exact media URL form the helper returns, so expected and actual URLs can be
    /// compared as plain strings.
    /// </summary>
    private static string Image(string id) => $"https://pbs.twimg.com/media/{id}?format=jpg&name=orig";

    private async Task SaveAsync(string user, params string[] urls)
    {
        foreach (var url in urls)
        {
            // Each URL becomes its own record for the given user, and the expected results in the
            // tests leave these URLs out.
            await this.provider.GetRequiredService<ITwitterRecordHelper>().InsertAsync(new TwitterPostModel { User = user, Url = url });
        }
    }

    /// <summary>
    /// Scrolls until the timeline ends and returns the posts that each scroll brought.
    /// </summary>
    private async Task<List<string?>> ScrollAsync(Func<Task<(int Skip, IEnumerable<TwitterPostModel> Posts)>> scroll)
    {
        List<string?> urls = [];
        // The loop ends only when a scroll call sets TimelineEnd on the shared helper. The Skip
        // value of each result is dropped and only the URLs are kept.
        while (!this.twitter.TimelineEnd)
        {
            urls.AddRange((await scroll()).Posts.Select(post => post.Url));
        }

        return urls;
    }

    [Fact]
    public async Task ScrollBeforeGet_MissingCount_Throw()
    {
        // Each scroll method throws if its matching Get has not run. The post and community post
        // scrolls share one message, and the two media scrolls share the other.
        Assert.Equal("請先取得貼文，再滾動頁面", (await Assert.ThrowsAsync<Exception>(() => this.twitter.ScrollPostAsync())).Message);
        Assert.Equal("請先取得圖片，再滾動頁面", (await Assert.ThrowsAsync<Exception>(() => this.twitter.ScrollMediaAsync())).Message);
        Assert.Equal("請先取得貼文，再滾動頁面", (await Assert.ThrowsAsync<Exception>(() => this.twitter.ScrollCommunityPostAsync())).Message);
        Assert.Equal("請先取得圖片，再滾動頁面", (await Assert.ThrowsAsync<Exception>(() => this.twitter.ScrollCommunityMediaAsync())).Message);

        await this.twitter.LoginAsync();
        // The message for an unknown user begins with a space and is asserted exactly.
        Assert.Equal(" 轉換失敗", (await Assert.ThrowsAsync<Exception>(() => this.twitter.GetPostAsync("nobody"))).Message);
    }

    [Fact]
    public async Task Posts_SkipSaved_EndByHistory_FollowByShare()
    {
        await this.SaveAsync("alice", Image("alice01"), Image("alice03"), Image("alice04"));
        await this.twitter.LoginAsync();

        var (count, skip, posts) = await this.twitter.GetPostAsync("alice");

        // alice01, alice03 and alice04 were saved, so the first page holds only alice02 and a post
        // from bob. Scrolling then brings alice05 and alice06.
        Assert.Equal((7, 2), (count, skip));
        Assert.Equal([("alice", "alice", Image("alice02"), "Jan 31"), ("alice", "bob", Image("bob01"), "Jan 29")], posts.Select(post => (post.User, post.PostUser, post.Url, post.PostTime)));
        Assert.Equal([Image("alice05"), Image("alice06")], await this.ScrollAsync(() => this.twitter.ScrollPostAsync()));
        Assert.Equal(0.75, this.twitter.PostPercent);
        Assert.Contains("alice", TestHost.Site.Value.Follows);
    }

    [Fact]
    public async Task Media_ToTheEnd_ThenItsVideos()
    {
        await this.SaveAsync("alice", Image("alice02"), "https://video.twimg.com/amplify_video/1002/vid/avc1/1280x720/1002.mp4?tag=16");
        await this.twitter.LoginAsync();

        var (count, skip, posts) = await this.twitter.GetMediaAsync("alice");

        Assert.Equal((9, 1), (count, skip));
        Assert.Equal([Image("alice01"), Image("alice03"), Image("alice04")], posts.Select(post => post.Url));
        Assert.Equal([Image("alice05"), Image("alice06"), Image("alice07")], await this.ScrollAsync(() => this.twitter.ScrollMediaAsync()));

        // The 1002 video was saved, so only 1001 comes back. A second call for the same user
        // returns nothing.
        var video = Assert.Single(await this.twitter.GetPostVideoAsync("alice"));
        Assert.Equal(("alice", "alice", "https://video.twimg.com/amplify_video/1001/vid/avc1/1280x720/1001.mp4?tag=16", "1001.mp4"), (video.User, video.PostUser, video.Url, video.Name));
        Assert.Empty(await this.twitter.GetPostVideoAsync("alice"));
    }

    [Fact]
    public async Task Community_PostsThenMediaTab_NoTabThrows()
    {
        await this.twitter.LoginAsync();

        var (_, posts) = await this.twitter.GetCommunityPostAsync("1500");

        Assert.Equal([("1500", "carol", Image("cpost01")), ("1500", "dave", Image("cpost02")), ("1500", "carol", Image("cpost03"))], posts.Select(post => (post.User, post.PostUser, post.Url)));
        Assert.Equal([Image("cpost04")], await this.ScrollAsync(() => this.twitter.ScrollCommunityPostAsync()));

        (_, posts) = await this.twitter.GetCommunityMediaAsync("1500");
        Assert.Equal([Image("cmedia01"), Image("cmedia02"), Image("cmedia03")], posts.Select(post => post.Url));
        Assert.Equal([Image("cmedia04"), Image("cmedia05")], await this.ScrollAsync(() => this.twitter.ScrollCommunityMediaAsync()));

        // Community 1600 has no media tab, so fetching its media throws.
        Assert.Equal("無法點選社區媒體頁籤", (await Assert.ThrowsAsync<Exception>(() => this.twitter.GetCommunityMediaAsync("1600"))).Message);
    }

    [Fact]
    public async Task Home_UnreportedAuthors_EndsWhenAPassBringsNone()
    {
        // The listener completes every request at once. Its URL becomes the webhook, so SendAsync
        // has an endpoint to reach.
        using var listener = TestHost.Listen(_ => Task.CompletedTask, out var url);
        var settings = this.host.SiteSettings;
        settings["Twitter:SynologyChatWebhook"] = url;
        var scope = this.host.Provider(settings);
        var (twitter, notify) = (scope.GetRequiredService<ITwitterHelper>(), scope.GetRequiredService<ITwitterNotifyHelper>());
        // heidi is written to the notify file before login, and heidi never appears among the
        // asserted authors.
        File.WriteAllLines(settings["Twitter:NotifyFile"]!, ["heidi"]);
        await twitter.LoginAsync();

        List<string?> authors = [];
        // The condition is checked before the body runs, so the batch that sets TimelineEnd is
        // never added to authors.
        for (var posts = await twitter.GetRecommendPostAsync(); !twitter.TimelineEnd; posts = await twitter.ScrollRecommendPostAsync())
        {
            authors.AddRange(posts.Select(post => post.PostUser));
            foreach (var post in posts)
            {
                await notify.SendAsync(post);
            }
        }

        Assert.Equal(["grace", "grace", "ivan", "judy"], authors);
    }

    /// <summary>
    /// xUnit creates a new instance for each test, so every test disposes its own host.
    /// </summary>
    public void Dispose() => this.host.Dispose();
}
