/*
 * Contract for notifications about single posts, read and download counts per user or community,
 * and per-day summaries. Every send method returns a bool result, and FilterNotifiedAsync takes a
 * batch of posts and returns a filtered sequence.
 */
using Twitter.Helper.Models;

namespace Twitter.Helper;

public interface ITwitterNotifyHelper
{
    Task<IEnumerable<TwitterPostModel>> FilterNotifiedAsync(IEnumerable<TwitterPostModel> posts, CancellationToken cancellationToken = default);

    Task<bool> SendAsync(TwitterPostModel post, CancellationToken cancellationToken = default);

    Task<bool> SendReadAsync(string user, int count, CancellationToken cancellationToken = default);

    Task<bool> SendReadMediaAsync(string user, int count, CancellationToken cancellationToken = default);
    
    Task<bool> SendDownloadAsync(string user, int count, CancellationToken cancellationToken = default);
    
    Task<bool> SummaryAsync(int day, IEnumerable<string> users, CancellationToken cancellationToken = default);

    Task<bool> SendReadCommunityAsync(string communityId, int count, CancellationToken cancellationToken = default);
}
