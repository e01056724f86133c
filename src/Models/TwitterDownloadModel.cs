/*
 * A post plus the file it was saved to and its size.
 */
namespace Twitter.Helper.Models;

public class TwitterDownloadModel : TwitterPostModel
{
    public string? DownloadFile { get; set; }

    public long DownloadBytes { get; set; }
}
