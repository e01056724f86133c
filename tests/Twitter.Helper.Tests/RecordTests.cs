/*
 * Tests ITwitterRecordHelper over a fresh SQLite file and download folder. It covers lookups of
 * saved posts, import of per-user text lists, filtering of posts already downloaded, and the
 * per-user and per-community update summaries. Rows are written either through the helper or
 * straight into the post table through InsertPlainAsync, so both kinds of row are checked.
 * UserFolder creates a folder under the download folder and returns its full path, so files can be
 * planted before a call.
 */
using Microsoft.Extensions.DependencyInjection;
using NET.Extensions.Database;
using Twitter.Helper.Models;

namespace Twitter.Helper.Tests;

public class RecordTests : IDisposable
{
    private readonly TestHost host = new();

    private readonly IServiceProvider provider;

    private readonly ITwitterRecordHelper records;

    public RecordTests()
    {
        this.provider = this.host.Provider(this.host.Settings);
        this.records = this.provider.GetRequiredService<ITwitterRecordHelper>();
    }

    /// <summary>
    /// Creates each missing folder along the path, then returns the full path of the last one.
    /// </summary>
    private string UserFolder(params string[] parts) => Directory.CreateDirectory(Path.Combine([this.host.DownloadFolder, .. parts])).FullName;

    /// <summary>
    /// A row saved before hashes were stored.
    /// </summary>
    private Task InsertPlainAsync(string user, string url) =>
        this.provider.GetRequiredService<IDatabase<TwitterDbContext>>().Table<TwitterPostModel>().InsertAsync([new TwitterPostModel { User = user, Url = url }]);

    [Fact]
    public async Task Exists_ByHashOrPlainRow_InsertImportsTheTextLists()
    {
        // Each list file is named after its user and sits in that user's folder. The insert below
        // imports both lists and deletes the files, as checked further down.
        File.WriteAllLines(Path.Combine(this.UserFolder("Alice"), "Alice.txt"), ["https://pbs.twimg.com/media/listed"]);
        File.WriteAllLines(Path.Combine(this.UserFolder("alice"), "alice.txt"), ["https://pbs.twimg.com/media/lower"]);
        await this.InsertPlainAsync("bob", "https://pbs.twimg.com/media/plain");

        Assert.True(await this.records.InsertAsync(new TwitterPostModel { User = "Alice", Url = "https://pbs.twimg.com/media/new" }));

        Assert.True(await this.records.ExistsAsync("https://pbs.twimg.com/media/new", "Alice"));
        Assert.True(await this.records.ExistsAsync("https://pbs.twimg.com/media/listed", "Alice"));
        Assert.True(await this.records.ExistsAsync("https://pbs.twimg.com/media/lower", "alice"));
        Assert.False(File.Exists(Path.Combine(this.UserFolder("Alice"), "Alice.txt")) || File.Exists(Path.Combine(this.UserFolder("alice"), "alice.txt")));
        // With only a name, ExistsAsync is true once any row for that user exists, plain rows
        // included.
        Assert.True(await this.records.ExistsAsync("bob"));
        Assert.True(await this.records.ExistsAsync("https://pbs.twimg.com/media/plain", "bob"));
        // Rows are matched per user: bob's URL is unknown for alice.
        Assert.False(await this.records.ExistsAsync("https://pbs.twimg.com/media/plain", "alice"));
        Assert.False(await this.records.ExistsAsync("carol"));
    }

    [Fact]
    public async Task FilterDownloaded_DropsRowsListLinesAndLargeFiles()
    {
        static TwitterPostModel Post(string name) => new() { User = "alice", Url = $"https://pbs.twimg.com/media/{name}?format=jpg&name=orig" };
        await this.records.InsertAsync(Post("row"));
        File.WriteAllLines(Path.Combine(this.UserFolder("alice"), "alice.txt"), [Post("listed").Url!]);
        // A file of 102401 bytes, just over 100 KiB, counts as downloaded even inside a dated
        // subfolder. The top-level file of exactly 102400 bytes does not count, so small stays in
        // the result.
        File.WriteAllBytes(Path.Combine(this.UserFolder("alice", "20240131"), "dated.jpg"), new byte[102401]);
        File.WriteAllBytes(Path.Combine(this.UserFolder("alice"), "small.jpg"), new byte[102400]);

        var noUser = new TwitterPostModel { Url = "https://pbs.twimg.com/media/zz?format=jpg&name=orig" };

        var (downloaded, record, posts) = await this.records.FilterDownloadedAsync([Post("row"), Post("listed"), Post("dated"), Post("small"), Post("new"), noUser]);

        // Row, listed and dated are filtered out. Small, new and the post with no User are still
        // to download, in input order.
        Assert.Equal((3, 3), (downloaded, record));
        Assert.Equal([Post("small").Url, Post("new").Url, noUser.Url], posts.Select(post => post.Url));

        (downloaded, record, _) = await this.records.FilterDownloadedAsync([Post("row"), Post("new")]);
        // With only one recorded post in this input, record drops to 1, while downloaded stays at
        // 3.
        Assert.Equal((3, 1), (downloaded, record));
    }

    [Fact]
    public async Task InsertRecord_CountsTopLevelFilesAndRows()
    {
        File.WriteAllText(Path.Combine(this.UserFolder("alice"), "a.jpg"), "a");
        File.WriteAllText(Path.Combine(this.UserFolder("alice", "20240131"), "b.jpg"), "b");
        await this.records.InsertAsync(new TwitterPostModel { User = "alice", Url = "https://pbs.twimg.com/media/a" });
        await this.InsertPlainAsync("alice", "https://pbs.twimg.com/media/b");

        // Given only User, the insert fills in the counts itself. Stored is 1 for the top-level
        // a.jpg, since b.jpg in the dated subfolder is not counted. Historied is 2 for both post
        // rows, hashed and plain.
        Assert.True(await this.records.InsertAsync(new TwitterRecordModel { User = "alice" }));

        var row = this.provider.GetRequiredService<IDatabase<TwitterDbContext>>().Table<TwitterRecordModel>().Query.Single();
        Assert.Equal(("alice", 1, 2), (row.User, row.Stored, row.Historied));
    }

    [Fact]
    public async Task GetUpdate_CountsFolders_DatesFromSubfolderOrRows_Ordered()
    {
        File.WriteAllText(Path.Combine(this.UserFolder("alice", "20240131"), "a.jpg"), "a");
        File.WriteAllText(Path.Combine(this.UserFolder("alice", "20240101"), "b.jpg"), "b");
        File.WriteAllText(Path.Combine(this.UserFolder("bob"), "c.jpg"), "c");
        await this.InsertPlainAsync("bob", "https://pbs.twimg.com/media/c");
        // Today as a yyyyMMdd integer, the same form as the folder names.
        var today = Convert.ToInt32($"{DateTime.Now:yyyyMMdd}");

        var updates = (await this.records.GetUpdateAsync()).Select(update => (update.UserName, update.Count, update.Record, update.LastDate));
        // bob has no dated subfolder, so his last date comes from his row, written today. alice
        // has two files and no rows; her last date is her newest subfolder, 20240131 rather than
        // 20240101. bob comes before alice.
        Assert.Equal([("bob", 1, 1, today), ("alice", 2, 0, 20240131)], updates);

        // A user with nothing stored still gets a summary of zeros, and the user's folder is
        // created.
        var carol = await this.records.GetUpdateAsync("carol");
        Assert.True(Directory.Exists(carol!.Directory));
        Assert.Equal(("carol", 0, 0, 0), (carol.UserName, carol.Count, carol.Record, carol.LastDate));

        Directory.CreateDirectory(Path.Combine(this.host.DownloadCommunityFolder, "100", "20240301"));
        // A post row whose User is a community id counts toward that community. Its last date is
        // today, since it has no folder.
        await this.records.InsertAsync(new TwitterPostModel { User = "200", Url = "https://pbs.twimg.com/media/d" });
        var community = await this.records.GetUpdateCommunityAsync("200");
        Assert.Equal(("200", 0, 1, today), (community!.CommunityId, community.Count, community.Record, community.LastDate));
        // Community 100 has only a dated folder and no rows, so its date is that folder's name.
        Assert.Equal([("100", 20240301), ("200", today)], (await this.records.GetUpdateCommunityAsync()).Select(update => (update.CommunityId, update.LastDate)));
    }

    public void Dispose() => this.host.Dispose();
}
