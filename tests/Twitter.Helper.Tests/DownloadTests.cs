/*
 * Exercises the image and video downloads of ITwitterHelper against a local HTTP listener, plus
 * its per-folder summary. The constructor starts the listener and resolves the download helper and
 * the record helper from one provider, so a download recorded by one is visible to the other. A
 * request counter shared with the listener shows whether a recorded post is fetched again. xUnit
 * builds a new instance per test, so each test gets its own TestHost folder and database, released
 * in Dispose.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Twitter.Helper.Models;

namespace Twitter.Helper.Tests;

public class DownloadTests : IDisposable
{
    private readonly TestHost host = new();

    private readonly HttpListener listener;

    private readonly string url;

    private readonly ITwitterHelper twitter;

    private readonly ITwitterRecordHelper records;

    /// <summary>
    /// Counts hits on the listener; it is incremented with Interlocked because the handler runs on
    /// the listener's own task.
    /// </summary>
    private int requests;

    public DownloadTests()
    {
        // Any path answers 200 KiB, except one under /empty/, which answers nothing.
        this.listener = TestHost.Listen(async context =>
        {
            Interlocked.Increment(ref this.requests);
            // 204800 bytes is 200 KiB; the tests compare saved file sizes and returned byte counts
            // against this number.
            await context.Response.OutputStream.WriteAsync(new byte[context.Request.Url!.AbsolutePath.StartsWith("/empty/") ? 0 : 204800]);
        }, out this.url);
        var provider = this.host.Provider(this.host.Settings);
        this.twitter = provider.GetRequiredService<ITwitterHelper>();
        this.records = provider.GetRequiredService<ITwitterRecordHelper>();
    }

    [Fact]
    public async Task DownloadImage_SavesUnderPosterAndDay_RecordsOnce_RefusesBadPosts()
    {
        // PostUser differs from User, so the file goes under the poster's folder, lowercased as
        // the expected path shows, while the record is looked up by User.
        var post = new TwitterPostModel { User = "Alice", PostUser = "Bob", Url = $"{this.url}media/abc?format=jpg&name=orig" };

        var model = await this.twitter.DownloadImageAsync(post, new DateTimeOffset(2024, 1, 31, 12, 0, 0, TimeSpan.Zero));

        // The date passed in becomes the yyyyMMdd subfolder, so 2024-01-31 gives 20240131. The
        // file name comes from the last path segment, and format=jpg supplies the extension.
        Assert.Equal(Path.Combine(this.host.DownloadFolder, "bob", "20240131", "abc.jpg"), model.DownloadFile);
        Assert.Equal(204800, new FileInfo(model.DownloadFile!).Length);
        Assert.True(await this.records.ExistsAsync(post.Url!, "Alice"));
        // A second call for the same Url and User finds the record and makes no request, so the
        // counter stays at 1.
        await this.twitter.DownloadImageAsync(post, DateTimeOffset.Now);
        Assert.Equal(1, this.requests);

        // With no PostUser and a null date, the file goes straight into the User folder with no
        // day subfolder.
        var own = await this.twitter.DownloadImageAsync(new TwitterPostModel { User = "Alice", Url = $"{this.url}media/own?format=jpg&name=orig" }, null);
        Assert.Equal(Path.Combine(this.host.DownloadFolder, "alice", "own.jpg"), own.DownloadFile);

        // A name other than orig is refused with an exception that quotes the Url.
        var resolution = await Assert.ThrowsAsync<Exception>(() => this.twitter.DownloadImageAsync(new TwitterPostModel { User = "Alice", Url = $"{this.url}media/abc?format=jpg&name=small" }, null));
        Assert.Equal($"{this.url}media/abc?format=jpg&name=small，包含未處理的解析度", resolution.Message);
        // A post without User is refused as well, and the message shows the empty User.
        var noUser = await Assert.ThrowsAsync<Exception>(() => this.twitter.DownloadImageAsync(new TwitterPostModel { Url = post.Url }, null));
        Assert.Equal($"User = ，Url = {post.Url}，參數錯誤", noUser.Message);
    }

    [Fact]
    public async Task DownloadVideo_SavesUnderUserByName_NullWhenRecorded_ThrowsWhenEmpty()
    {
        // Here User and PostUser are equal. The returned value is the byte count, and the file
        // keeps its name from the path.
        var post = new TwitterPostModel { User = "Alice", PostUser = "Alice", Url = $"{this.url}amplify_video/1/vid/clip.mp4?tag=1" };

        Assert.Equal(204800, await this.twitter.DownloadVideoAsync(post));
        Assert.True(File.Exists(Path.Combine(this.host.DownloadFolder, "alice", "clip.mp4")));
        // Once recorded, the same post yields null instead of a byte count.
        Assert.Null(await this.twitter.DownloadVideoAsync(post));

        var empty = $"{this.url}empty/clip2.mp4";
        // The /empty/ path answers zero bytes, which counts as a failed download, and no record is
        // left for it.
        var exception = await Assert.ThrowsAsync<Exception>(() => this.twitter.DownloadVideoAsync(new TwitterPostModel { User = "Alice", Url = empty }));
        Assert.Equal($"Url = {empty}，下載失敗", exception.Message);
        Assert.False(await this.records.ExistsAsync(empty, "Alice"));
    }

    [Fact]
    public void GetSummary_GroupsByFirstMissingDay()
    {
        string Day(int days) => DateTimeOffset.Now.AddDays(-days).ToString("yyyyMMdd");
        Directory.CreateDirectory(Path.Combine(this.host.DownloadFolder, "none"));
        Directory.CreateDirectory(Path.Combine(this.host.DownloadFolder, "one", Day(1)));
        Directory.CreateDirectory(Path.Combine(this.host.DownloadFolder, "two", Day(1)));
        Directory.CreateDirectory(Path.Combine(this.host.DownloadFolder, "two", Day(2)));

        // Each summary entry's folders are reduced to their names so the groups can be compared as
        // plain strings.
        var summary = this.twitter.GetSummary().ToDictionary(pair => pair.Key, pair => pair.Value.Select(Path.GetFileName));

        // A folder with no dated subfolders falls in group 1. A folder holding only yesterday's
        // date is in group 2, and one that also has the day before is in group 3.
        Assert.Equal(["none"], summary[1]);
        Assert.Equal(["one"], summary[2]);
        Assert.Equal(["two"], summary[3]);
        Assert.Equal(3, summary.Count);
    }

    public void Dispose()
    {
        this.listener.Close();
        this.host.Dispose();
    }
}
