/*
 * Decides which posts count as already downloaded, and ranks user and community download folders
 * for the next update pass. Download state comes from three places: rows in the posts table,
 * matched first by hash and then by plain user and URL; a per-user "<user>.txt" list of URLs in
 * that user's download folder; and files over 100 KiB on disk. Inserting a post also moves that
 * user's text list into the table and deletes the file. The update methods combine a recursive
 * file count and the highest numeric subfolder name from disk with record counts and newest
 * creation times from the table.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using NET.Extensions;
using NET.Extensions.Database;
using Twitter.Helper.Models;
using Twitter.Helper.Options;

namespace Twitter.Helper.Helpers
{
  internal class TwitterRecordHelper(IOptions<TwitterOption> options, IDatabase<TwitterDbContext> database) : ITwitterRecordHelper
  {
    private readonly IOptions<TwitterOption> _options = options;
    private readonly IDatabase<TwitterDbContext> _database = database;

    private IDatabaseTable<TwitterPostModel> TwitterPosts => _database.Table<TwitterPostModel>();

    private IDatabaseTable<TwitterRecordModel> TwitterRecords => _database.Table<TwitterRecordModel>();

    /// <summary>
    /// URLs found downloaded by FilterDownloadedAsync, kept on this instance and growing across
    /// calls; its distinct count is what that method reports as Downloaded.
    /// </summary>
    private IEnumerable<string> DownloadedUrls { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Moves the user's "&lt;user&gt;.txt" URL list into the posts table, one row per line with
    /// hashed and plain user and URL, and then deletes the file; without the file it does nothing.
    /// </summary>
    private async Task ImportFileAsync(string user, CancellationToken cancellationToken)
    {
      string downloadDirectory = Path.Combine(_options.Value.DownloadFolder, user);
      string recordFile = Path.Combine(downloadDirectory, user + ".txt");

      if (!File.Exists(recordFile)) return;

      IEnumerable<TwitterPostModel> posts =
        (await File.ReadAllLinesAsync(recordFile, cancellationToken)).Select(url =>
          new TwitterPostModel() { User = user, UserSHA = user.EncryptSHA(), Url = url, UrlSHA = url.EncryptSHA() });
      await TwitterPosts.InsertAsync(posts, cancellationToken);

      // The delete runs only after the insert returns, so an insert that throws leaves the file in
      // place to be imported on a later call.
      File.Delete(recordFile);

      string lowerUser = user.ToLowerInvariant();
      // Repeats the import for the lower-cased name so a list saved under that spelling is merged
      // too; the lower-cased name lowers to itself, so this recursion stops after one extra call.
      if (lowerUser != user) await ImportFileAsync(lowerUser, cancellationToken);
    }

    /// <summary>
    /// Yields one entry per folder under the download folder, lazily, so each enumeration builds
    /// new objects; Record is left at 0 for the caller to fill from the table.
    /// </summary>
    private IEnumerable<TwitterRecordUpdateModel> GetUpdate()
    {
      string[] directories = Directory.GetDirectories(_options.Value.DownloadFolder);

      foreach (string directory in directories)
      {
        int count = GetUpdateCount(directory).Sum();
        // Subfolder names that parse as integers are ranked and the highest is taken; other names
        // count as 0, and with no subfolders FirstOrDefault gives 0. Folders "3", "12" and "x"
        // give 12.
        int lastDate = Directory.GetDirectories(directory).Select(dateDirectory => int.TryParse(Path.GetFileName(dateDirectory), out int date) ? date : 0).OrderByDescending(date => date).FirstOrDefault();

        yield return new TwitterRecordUpdateModel()
        {
          Directory = directory,
          Count = count,
          Record = 0,
          LastDate = lastDate
        };
      }
    }

    /// <summary>
    /// Same as GetUpdate, but over the community download folder and producing community models.
    /// </summary>
    private IEnumerable<TwitterRecordUpdateCommunityModel> GetUpdateCommunity()
    {
      string[] directories = Directory.GetDirectories(_options.Value.DownloadCommunityFolder);

      foreach (string directory in directories)
      {
        int count = GetUpdateCount(directory).Sum();
        int lastDate = Directory.GetDirectories(directory).Select(dateDirectory => int.TryParse(Path.GetFileName(dateDirectory), out int date) ? date : 0).OrderByDescending(date => date).FirstOrDefault();

        yield return new TwitterRecordUpdateCommunityModel()
        {
          Directory = directory,
          Count = count,
          Record = 0,
          LastDate = lastDate
        };
      }
    }

    /// <summary>
    /// Yields each child folder's recursive total and then this folder's own file count, so the
    /// caller's Sum is the number of files in the whole tree. A folder with 2 files and one
    /// subfolder holding 3 files plus a nested folder with 1 file yields 4 and then 2, summing to
    /// 6.
    /// </summary>
    private static IEnumerable<int> GetUpdateCount(string directory)
    {
      string[] directories = Directory.GetDirectories(directory);

      foreach (string childDirectory in directories)
      {
        yield return GetUpdateCount(childDirectory).Sum();
      }

      yield return Directory.GetFiles(directory).Length;
    }

    /// <summary>
    /// Matches on the hashed URL first and falls back to the plain URL column; with a blank user
    /// any user's post matches, otherwise both user and URL must match in the same form.
    /// </summary>
    public async Task<bool> ExistsAsync(string url, string? user, CancellationToken cancellationToken)
    {
      if (string.IsNullOrWhiteSpace(user))
      {
        bool result = await TwitterPosts.Query.AnyAsync(twitterPost => twitterPost.UrlSHA == url.EncryptSHA(), cancellationToken);

        if (!result) result = await TwitterPosts.Query.AnyAsync(twitterPost => twitterPost.Url == url, cancellationToken);

        return result;
      }

      bool exists = await TwitterPosts.Query.AnyAsync(twitterPost => twitterPost.UrlSHA == url.EncryptSHA() && twitterPost.UserSHA == user.EncryptSHA(), cancellationToken);

      if (!exists) exists = await TwitterPosts.Query.AnyAsync(twitterPost => twitterPost.Url == url && twitterPost.User == user, cancellationToken);

      return exists;
    }

    /// <summary>
    /// Returns the posts not yet downloaded, Record as how many distinct user and URL pairs in this
    /// call were found downloaded, and Downloaded as the size of the URL set accumulated on the
    /// instance. With 5 distinct posts of which 2 are found, Record is 2 and 3 posts come back; if
    /// earlier calls had gathered 4 other URLs, Downloaded is 6.
    /// </summary>
    public async Task<(int Downloaded, int Record, IEnumerable<TwitterPostModel> Posts)> FilterDownloadedAsync(IEnumerable<TwitterPostModel> posts, CancellationToken cancellationToken)
    {
      // Nulls become empty strings here and again in the final filter, so both build the same key;
      // duplicate posts share one entry.
      Dictionary<(string? User, string? Url), bool> postDownloadedUrls = posts.Select(post => (post.User ?? string.Empty, post.Url ?? string.Empty)).Distinct().ToDictionary(post => post, _ => false);
      // Blank users are skipped for the disk checks, so such posts can only be matched through the
      // table.
      string[] users = posts.Select(post => post.User ?? string.Empty).Where(user => !string.IsNullOrWhiteSpace(user)).Distinct().ToArray();
      List<(string? User, string? Url)> recordList = new List<(string? User, string? Url)>();
      List<(string? User, string? Url)> fileList = new List<(string? User, string? Url)>();

      foreach (string? user in users)
      {
        // On cancellation the remaining users are not read from disk, so their posts can only
        // match the table.
        if (cancellationToken.IsCancellationRequested) break;

        string recordDirectory = Path.Combine(_options.Value.DownloadFolder, user ?? string.Empty);
        string recordFile = Path.Combine(recordDirectory, user + ".txt");

        if (File.Exists(recordFile))
        {
          recordList.AddRange(
            (await File.ReadAllLinesAsync(recordFile, cancellationToken))
            .Select(line => (User: user, Url: line ?? string.Empty)));
        }

        // CreateDirectory makes the user folder if it is missing; files are read from that folder
        // and its direct subfolders only, not deeper levels.
        List<DirectoryInfo> downloadDirectories = Directory.CreateDirectory(recordDirectory).GetDirectories().ToList();
        downloadDirectories.Add(Directory.CreateDirectory(recordDirectory));
        fileList.AddRange(downloadDirectories.SelectMany(downloadDirectory =>
          downloadDirectory.GetFiles().Where(file =>
          {
            // Only files above 102400 bytes (100 KiB) count as downloaded; smaller files are
            // ignored.
            return file.Length > 102400;
          }).Select(file =>
          {
            // The user whose folder is read stands in as the user and the file name without its
            // extension as the key; this matches the last path segment of a post URL in the check
            // below, so a file "abc.jpg" in folder "alice" or "alice/20240131" matches a post URL
            // ending in "/abc" for user "alice".
            return (user, file.Name.Replace(file.Extension, string.Empty));
          })));
      }

      // A cancelled loop leaves the unchecked entries false, so those posts are returned as not
      // downloaded.
      foreach ((string? User, string? Url) post in postDownloadedUrls.Keys)
      {
        if (cancellationToken.IsCancellationRequested) break;

        bool downloaded =
          await TwitterPosts.Query.AnyAsync(model => model.UserSHA == post.User!.EncryptSHA() && model.UrlSHA == post.Url!.EncryptSHA(), cancellationToken);

        if (!downloaded) downloaded = await TwitterPosts.Query.AnyAsync(model => model.User == post.User! && model.Url == post.Url!, cancellationToken);

        // A pair counts as downloaded if the table has it, the user's text list has the exact URL,
        // or a large enough file in that user's folder is named after the URL's last path segment.
        postDownloadedUrls[post] = downloaded || recordList.Any(record => record.User == post.User && record.Url == post.Url) ||
          fileList.Any(file => file.User == post.User && file.Url == Path.GetFileName(new Uri(post.Url!).AbsolutePath));
      }

      // The set is rebuilt only when something matched, and Distinct keeps a URL seen in several
      // calls from being counted twice.
      if (postDownloadedUrls.Values.Any(downloaded => downloaded))
      {
        List<string> urls = DownloadedUrls.ToList();
        urls.AddRange(postDownloadedUrls.Where(postDownloadedUrl => postDownloadedUrl.Value).Select(postDownloadedUrl => postDownloadedUrl.Key.Url)!);
        DownloadedUrls = urls.Distinct().ToArray();
      }

      int record = postDownloadedUrls.Values.Count(downloaded => downloaded);

      // Materialised with ToArray so the returned sequence does not re-read the dictionary later.
      posts = posts.Where(post => { string user = post.User ?? string.Empty; string url = post.Url ?? string.Empty; return !postDownloadedUrls[(user, url)]; }).ToArray();

      return (DownloadedUrls.Count(), Record: record, posts);
    }

    /// <summary>
    /// Fills both hashes, inserts the post and then imports the user's text list. Any exception
    /// gives false, including one from the import after the row was already inserted.
    /// </summary>
    public async Task<bool> InsertAsync(TwitterPostModel post, CancellationToken cancellationToken)
    {
      try
      {
        post.UserSHA = post.User.EncryptSHA();
        post.UrlSHA = post.Url.EncryptSHA();
        await TwitterPosts.InsertAsync(new TwitterPostModel[] { post });

        if (!string.IsNullOrWhiteSpace(post.User)) await ImportFileAsync(post.User, cancellationToken);

        return true;
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// Checks the hashed user column first and then the plain one.
    /// </summary>
    public async Task<bool> ExistsAsync(string user, CancellationToken cancellationToken)
    {
      bool exists = await TwitterPosts.Query.AnyAsync(twitterPost => twitterPost.UserSHA == user.EncryptSHA(), cancellationToken);

      if (!exists)
        exists = await TwitterPosts.Query.AnyAsync(twitterPost => twitterPost.User == user, cancellationToken);

      return exists;
    }

    public async Task<bool> InsertAsync(TwitterRecordModel record, CancellationToken cancellationToken)
    {
      string downloadDirectory = Path.Combine(_options.Value.DownloadFolder, record.User ?? string.Empty);

      try
      {
        record.UserSHA = record.User.EncryptSHA();
        // Only files directly in the user folder are counted, not those in subfolders; a user
        // without a folder yet has none.
        record.Stored = Directory.Exists(downloadDirectory) ? Directory.GetFiles(downloadDirectory).Length : 0;
        // Rows carrying a user hash are counted by hash, and rows with a blank hash are counted by
        // plain name, so no row is counted twice.
        record.Historied = await TwitterPosts.Query.CountAsync(twitterPost => twitterPost.UserSHA == record.UserSHA, cancellationToken) +
          await TwitterPosts.Query.Where(twitterPost => string.IsNullOrWhiteSpace(twitterPost.UserSHA) == true).CountAsync(twitterPost => twitterPost.User == record.User, cancellationToken);
        await TwitterRecords.InsertAsync(new TwitterRecordModel[] { record });

        return true;
      }
      catch
      {
        return false;
      }
    }

    public async Task<IEnumerable<TwitterRecordUpdateModel>> GetUpdateAsync(CancellationToken cancellationToken)
    {
      // ToArray fixes the objects, because GetUpdate is lazy; without it the sort below would
      // enumerate again and build fresh entries, losing the Record and LastDate set in this loop.
      IEnumerable<TwitterRecordUpdateModel> updates = GetUpdate().ToArray();

      foreach (TwitterRecordUpdateModel update in updates)
      {
        if (cancellationToken.IsCancellationRequested) break;

        // Same two-part count as Historied in InsertAsync: hashed rows plus rows with a blank hash
        // matched by plain name.
        update.Record =
          await TwitterPosts.Query.CountAsync(twitterPost => twitterPost.UserSHA == update.UserName.EncryptSHA(), cancellationToken) +
          await TwitterPosts.Query.Where(twitterPost => string.IsNullOrWhiteSpace(twitterPost.UserSHA) == true).CountAsync(twitterPost => twitterPost.User == update.UserName, cancellationToken);

        // With no numeric subfolder, the newest Created among the user's posts is used, formatted
        // as yyyyMMdd digits and parsed to int, hashed rows first and then unhashed ones; with
        // neither, LastDate stays as it was.
        if (update.LastDate <= 0)
        {
          DateTimeOffset? created = (await TwitterPosts.Query.Where(twitterPost => twitterPost.UserSHA == update.UserName.EncryptSHA()).OrderByDescending(twitterPost => twitterPost.Created).FirstOrDefaultAsync(cancellationToken))?.Created;

          if (created != null)
            update.LastDate = Convert.ToInt32($"{created:yyyyMMdd}");
          else
          {
            created = (await TwitterPosts.Query.Where(twitterPost => string.IsNullOrWhiteSpace(twitterPost.UserSHA) == true && twitterPost.User == update.UserName).OrderByDescending(twitterPost => twitterPost.Created).FirstOrDefaultAsync(cancellationToken))?.Created;

            if (created != null)
              update.LastDate = Convert.ToInt32($"{created:yyyyMMdd}");
          }
        }
      }

      // Ascending order puts folders with the fewest files first, then the fewest table records,
      // then the lowest LastDate. Entries skipped by cancellation keep Record 0 and sort early.
      updates = updates.OrderBy(update => update.Count).ThenBy(update => update.Record).ThenBy(update => update.LastDate);

      return updates;
    }

    public async Task<TwitterRecordUpdateModel> GetUpdateAsync(string user, CancellationToken cancellationToken)
    {
      // Creates the user folder if needed, so an unknown user gets an empty folder, a Count of 0
      // and a LastDate from the table or 0.
      string downloadDirectory = Directory.CreateDirectory(Path.Combine(_options.Value.DownloadFolder, user)).FullName;
      int count = GetUpdateCount(downloadDirectory).Sum();
      int lastDate = Directory.GetDirectories(downloadDirectory).Select(dateDirectory => int.TryParse(Path.GetFileName(dateDirectory), out int date) ? date : 0).OrderByDescending(date => date).FirstOrDefault();

      TwitterRecordUpdateModel model = new TwitterRecordUpdateModel()
      {
        Directory = downloadDirectory,
        Count = count
      };
      model.Record =
            await TwitterPosts.Query.CountAsync(twitterPost => twitterPost.UserSHA == user.EncryptSHA(), cancellationToken) +
            await TwitterPosts.Query.Where(twitterPost => string.IsNullOrWhiteSpace(twitterPost.UserSHA) == true).CountAsync(twitterPost => twitterPost.User == user, cancellationToken);


      model.LastDate = lastDate;

      // Checked only for exactly 0; the fallback order matches GetUpdateAsync, and every branch
      // returns the same model.
      if (model.LastDate == 0)
      {
        DateTimeOffset? created = (await TwitterPosts.Query.Where(twitterPost => twitterPost.UserSHA == user.EncryptSHA()).OrderByDescending(twitterPost => twitterPost.Created).FirstOrDefaultAsync(cancellationToken))?.Created;

        if (created != null)
        {
          model.LastDate = Convert.ToInt32($"{created:yyyyMMdd}");

          return model;
        }

        created = (await TwitterPosts.Query.Where(twitterPost => string.IsNullOrWhiteSpace(twitterPost.UserSHA) == true && twitterPost.User == user).OrderByDescending(twitterPost => twitterPost.Created).FirstOrDefaultAsync(cancellationToken))?.Created;

        if (created != null)
        {
          model.LastDate = Convert.ToInt32($"{created:yyyyMMdd}");

          return model;
        }
      }

      return model;
    }

    /// <summary>
    /// Community counterpart of GetUpdateAsync; community ids are matched against the same User and
    /// UserSHA columns of the posts table.
    /// </summary>
    public async Task<IEnumerable<TwitterRecordUpdateCommunityModel>> GetUpdateCommunityAsync(CancellationToken cancellationToken = default)
    {
      IEnumerable<TwitterRecordUpdateCommunityModel> updates = GetUpdateCommunity().ToArray();

      foreach (TwitterRecordUpdateCommunityModel update in updates)
      {
        if (cancellationToken.IsCancellationRequested) break;

        update.Record =
          await TwitterPosts.Query.CountAsync(twitterPost => twitterPost.UserSHA == update.CommunityId.EncryptSHA(), cancellationToken) +
          await TwitterPosts.Query.Where(twitterPost => string.IsNullOrWhiteSpace(twitterPost.UserSHA) == true).CountAsync(twitterPost => twitterPost.User == update.CommunityId, cancellationToken);

        if (update.LastDate <= 0)
        {
          DateTimeOffset? created = (await TwitterPosts.Query.Where(twitterPost => twitterPost.UserSHA == update.CommunityId.EncryptSHA()).OrderByDescending(twitterPost => twitterPost.Created).FirstOrDefaultAsync(cancellationToken))?.Created;

          if (created != null)
            update.LastDate = Convert.ToInt32($"{created:yyyyMMdd}");
          else
          {
            created = (await TwitterPosts.Query.Where(twitterPost => string.IsNullOrWhiteSpace(twitterPost.UserSHA) == true && twitterPost.User == update.CommunityId).OrderByDescending(twitterPost => twitterPost.Created).FirstOrDefaultAsync(cancellationToken))?.Created;

            if (created != null)
              update.LastDate = Convert.ToInt32($"{created:yyyyMMdd}");
          }
        }
      }

      updates = updates.OrderBy(update => update.Count).ThenBy(update => update.Record).ThenBy(update => update.LastDate);

      return updates;
    }

    /// <summary>
    /// Community counterpart of GetUpdateAsync for one user; it creates the community folder if it
    /// is missing.
    /// </summary>
    public async Task<TwitterRecordUpdateCommunityModel> GetUpdateCommunityAsync(string communityId, CancellationToken cancellationToken = default)
    {
      string downloadDirectory = Directory.CreateDirectory(Path.Combine(_options.Value.DownloadCommunityFolder, communityId)).FullName;
      int count = GetUpdateCount(downloadDirectory).Sum();
      int lastDate = Directory.GetDirectories(downloadDirectory).Select(dateDirectory => int.TryParse(Path.GetFileName(dateDirectory), out int date) ? date : 0).OrderByDescending(date => date).FirstOrDefault();

      TwitterRecordUpdateCommunityModel model = new TwitterRecordUpdateCommunityModel()
      {
        Directory = downloadDirectory,
        Count = count
      };
      model.Record =
            await TwitterPosts.Query.CountAsync(twitterPost => twitterPost.UserSHA == communityId.EncryptSHA(), cancellationToken) +
            await TwitterPosts.Query.Where(twitterPost => string.IsNullOrWhiteSpace(twitterPost.UserSHA) == true).CountAsync(twitterPost => twitterPost.User == communityId, cancellationToken);


      model.LastDate = lastDate;

      if (model.LastDate == 0)
      {
        DateTimeOffset? created = (await TwitterPosts.Query.Where(twitterPost => twitterPost.UserSHA == communityId.EncryptSHA()).OrderByDescending(twitterPost => twitterPost.Created).FirstOrDefaultAsync(cancellationToken))?.Created;

        if (created != null)
        {
          model.LastDate = Convert.ToInt32($"{created:yyyyMMdd}");

          return model;
        }

        created = (await TwitterPosts.Query.Where(twitterPost => string.IsNullOrWhiteSpace(twitterPost.UserSHA) == true && twitterPost.User == communityId).OrderByDescending(twitterPost => twitterPost.Created).FirstOrDefaultAsync(cancellationToken))?.Created;

        if (created != null)
        {
          model.LastDate = Convert.ToInt32($"{created:yyyyMMdd}");

          return model;
        }
      }

      return model;
    }
  }
}
