/*
 * Settings for the helper: a cookie file, page waits, scrolls and retries, login fields, download
 * folders, timeout, interval and check count, a post percent, a chat webhook, a connection string
 * and a notify file, with defaults where one is given.
 */
namespace Twitter.Helper.Options;

public class TwitterOption
{
    public string? CookieFile { get; set; }

    public int PageInterval { get; set; } = 10;

    /// <summary>
    /// PageScrollInterval, PageScrollTimes and PostPercent have no initializer, so they are 0
    /// unless set.
    /// </summary>
    public int PageScrollInterval { get; set; }

    public int PageScrollTimes { get; set; }

    public int PageRetryTimes { get; set; } = 10;

    public int LoginInterval { get; set; } = 30;

    public string? LoginUsername { get; set; }

    public string? LoginPassword { get; set; }

    public string? LoginName { get; set; }

    public string? LoginOTP { get; set; }

    public string DownloadFolder { get; set; } = "downloads";

    public string DownloadCommunityFolder { get; set; } = "downloads_community";

    public int DownloadTimeout { get; set; } = 60;

    public int DownloadInterval { get; set; } = 1;

    public int CheckCount { get; set; } = 10;

    public double PostPercent { get; set; }

    public string? SynologyChatWebhook { get; set; }

    public string? ConnectionString { get; set; }

    public string? NotifyFile { get; set; }
}
