/*
 * Contract for a disposable Twitter client that logs in and fetches the recommended feed, a user's
 * posts or media, or a community's posts or media. It keeps scrolling for more and downloads
 * images, videos or screenshots. The Scroll methods take no user or community argument, so the
 * timeline they continue is state held by the implementation, which TimelineEnd, PostUser and
 * PostPercent expose.
 */
using Twitter.Helper.Models;

namespace Twitter.Helper;

public interface ITwitterHelper : IDisposable
{
    bool TimelineEnd { get; }

    string? PostUser { get; }

    double PostPercent { get; }

    Task LoginAsync(bool requestInterception = true);

    Task<IEnumerable<TwitterPostModel>> GetRecommendPostAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the header's post count, the number of posts already saved, and the posts not yet
    /// saved.
    /// </summary>
    Task<(long Count, int Skip, IEnumerable<TwitterPostModel> Posts)> GetPostAsync(string user, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the same tuple shape as GetPostAsync, for the user's media instead of posts.
    /// </summary>
    Task<(long Count, int Skip, IEnumerable<TwitterPostModel> Posts)> GetMediaAsync(string user, CancellationToken cancellationToken = default);

    Task<IEnumerable<TwitterPostModel>> ScrollRecommendPostAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The defaults differ: post scrolling uses timelineEndByHistory true, media scrolling false,
    /// and the community variants follow the same split.
    /// </summary>
    Task<(int Skip, IEnumerable<TwitterPostModel> Posts)> ScrollPostAsync(bool timelineEndByHistory = true, CancellationToken cancellationToken = default);

    Task<(int Skip, IEnumerable<TwitterPostModel> Posts)> ScrollMediaAsync(bool timelineEndByHistory = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Image download takes an optional download time and returns a model, whereas video download
    /// returns only a nullable number.
    /// </summary>
    Task<TwitterDownloadModel> DownloadImageAsync(TwitterPostModel parameter, DateTimeOffset? downloadTime, CancellationToken cancellationToken = default);

    Task<long?> DownloadVideoAsync(TwitterPostModel parameter, CancellationToken cancellationToken = default);

    Task ScreenshotAsync(string username);

    /// <summary>
    /// Keys are ints and values are string sequences, the same shape as the day and users arguments
    /// of ITwitterNotifyHelper.SummaryAsync.
    /// </summary>
    IDictionary<int, IEnumerable<string>> GetSummary();

    Task<IEnumerable<TwitterPostModel>> GetPostVideoAsync(string user, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the user fetches, the community fetches return no header count, only the skip count
    /// and the posts.
    /// </summary>
    Task<(int Skip, IEnumerable<TwitterPostModel> Posts)> GetCommunityPostAsync(string communityId, CancellationToken cancellationToken = default);

    Task<(int Skip, IEnumerable<TwitterPostModel> Posts)> ScrollCommunityPostAsync(bool timelineEndByHistory = true, CancellationToken cancellationToken = default);

    Task<(int Skip, IEnumerable<TwitterPostModel> Posts)> GetCommunityMediaAsync(string communityId, CancellationToken cancellationToken = default);

    Task<(int Skip, IEnumerable<TwitterPostModel> Posts)> ScrollCommunityMediaAsync(bool timelineEndByHistory = false, CancellationToken cancellationToken = default);
}
