/*
 * Contract for the stored record of saved posts: existence checks by user or by URL and user,
 * filtering a batch against saved posts, and inserting posts or records. It also reads update
 * models per user or per community.
 */
using Twitter.Helper.Models;

namespace Twitter.Helper;

public interface ITwitterRecordHelper
{
    Task<bool> ExistsAsync(string user, CancellationToken cancellationToken = default);

    /// <summary>
    /// This overload takes the URL first, then the user; both are strings, so swapping them still
    /// compiles.
    /// </summary>
    Task<bool> ExistsAsync(string url, string user, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the running count of saved URLs, how many of these posts were saved, and the posts
    /// not yet saved.
    /// </summary>
    Task<(int Downloaded, int Record, IEnumerable<TwitterPostModel> Posts)> FilterDownloadedAsync(IEnumerable<TwitterPostModel> posts, CancellationToken cancellationToken = default);

    Task<bool> InsertAsync(TwitterPostModel post, CancellationToken cancellationToken = default);

    Task<bool> InsertAsync(TwitterRecordModel record, CancellationToken cancellationToken = default);

    /// <summary>
    /// Each GetUpdate pair has a list form and a single-key form, and the single-key form may
    /// return null.
    /// </summary>
    Task<IEnumerable<TwitterRecordUpdateModel>> GetUpdateAsync(CancellationToken cancellationToken = default);

    Task<TwitterRecordUpdateModel?> GetUpdateAsync(string user, CancellationToken cancellationToken = default);

    Task<IEnumerable<TwitterRecordUpdateCommunityModel>> GetUpdateCommunityAsync(CancellationToken cancellationToken = default);

    Task<TwitterRecordUpdateCommunityModel?> GetUpdateCommunityAsync(string communityId, CancellationToken cancellationToken = default);
}
