using Twitter.Helper.Models;

namespace Twitter.Helper;

public interface ITwitterHelper : IDisposable
{
    /// <summary>
    /// Reports whether the last scroll reached the end of the timeline.
    /// </summary>
    bool TimelineEnd { get; }

    string? PostUser { get; }

    double PostPercent { get; }

    Task LoginAsync(bool requestInterception = true);

    Task<IEnumerable<TwitterPostModel>> GetRecommendPostAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a count and a number along with the posts; the tuple items are unnamed, so check the
    /// implementation for their meaning.
    /// </summary>
    Task<(long, int, IEnumerable<TwitterPostModel>)> GetPostAsync(string user, CancellationToken cancellationToken = default);

    Task<(long, int, IEnumerable<TwitterPostModel>)> GetMediaAsync(string user, CancellationToken cancellationToken = default);

    Task<IEnumerable<TwitterPostModel>> ScrollRecommendPostAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// By default post scrolling can stop at already-recorded history, while media scrolling keeps
    /// going.
    /// </summary>
    Task<(int, IEnumerable<TwitterPostModel>)> ScrollPostAsync(bool timelineEndByHistory = true, CancellationToken cancellationToken = default);

    Task<(int, IEnumerable<TwitterPostModel>)> ScrollMediaAsync(bool timelineEndByHistory = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// The download time is optional; posts and download time go into the result model.
    /// </summary>
    Task<TwitterDownloadModel> DownloadImageAsync(TwitterPostModel parameter, DateTimeOffset? downloadTime, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns null when nothing measurable was downloaded.
    /// </summary>
    Task<long?> DownloadVideoAsync(TwitterPostModel parameter, CancellationToken cancellationToken = default);

    Task ScreenshotAsync(string username);

    /// <summary>
    /// Groups user names under an integer key, the same shape SummaryAsync takes per day.
    /// </summary>
    IDictionary<int, IEnumerable<string>> GetSummary();

    Task<IEnumerable<TwitterPostModel>> GetPostVideoAsync(string user, CancellationToken cancellationToken = default);

    Task<(int, IEnumerable<TwitterPostModel>)> GetCommunityPostAsync(string communityId, CancellationToken cancellationToken = default);

    Task<(int, IEnumerable<TwitterPostModel>)> ScrollCommunityPostAsync(bool timelineEndByHistory = true, CancellationToken cancellationToken = default);

    Task<(int, IEnumerable<TwitterPostModel>)> GetCommunityMediaAsync(string communityId, CancellationToken cancellationToken = default);

    Task<(int, IEnumerable<TwitterPostModel>)> ScrollCommunityMediaAsync(bool timelineEndByHistory = false, CancellationToken cancellationToken = default);
}
