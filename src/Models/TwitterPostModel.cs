/*
 * A post row holding User, PostUser, a media Url and PostTime as text, with User and Url each
 * beside a SHA field; Created defaults to local time when the object is made.
 */
namespace Twitter.Helper.Models;

public class TwitterPostModel
{
    public long Id { get; set; }

    public string? User { get; set; }

    public string? UserSHA { get; set; }

    public string? PostUser { get; set; }

    public string? Url { get; set; }

    public string? UrlSHA { get; set; }

    public string? PostTime { get; set; }

    /// <summary>
    /// The last segment of the Url's path; not stored.
    /// </summary>
    public string? Name => Uri.TryCreate(this.Url, UriKind.Absolute, out var uri) ? Path.GetFileName(uri.AbsolutePath) : null;

    public DateTime Created { get; set; } = DateTime.Now;
}
