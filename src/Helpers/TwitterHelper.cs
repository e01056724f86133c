/*
 * Drives a signed-in browser session on x.com to collect image and video URLs from profile, media,
 * community and home timelines, and downloads them into per-user folders. LoginAsync must run
 * first. It opens the browser, optionally hooks request and response events so that GraphQL
 * traffic fills GraphUrls and PostVideos, and signs in either by cookie or through the form. A
 * profile or community Get method then opens a timeline, sets PostUser or PostCommunity and seeds
 * PreviousPosts. Repeated Scroll calls add newly found, not-yet-downloaded posts to PreviousPosts
 * and set TimelineEnd, and the download methods write files and record them through the record
 * helper.
 */
using AngleSharp.Dom;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using NET.Extensions;
using NET.Extensions.Database;
using NET.Helper.Browsing;
using OtpNet;
using PuppeteerSharp;
using PuppeteerSharp.Input;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Twitter.Helper.Extensions;
using Twitter.Helper.Models;
using Twitter.Helper.Options;
using Microsoft.Extensions.Options;

namespace Twitter.Helper.Helpers
{
    internal partial class TwitterHelper : ITwitterHelper, IDisposable
    {
        /// <summary>
        /// Size token written into image URLs in place of small, medium, large and the listed
        /// square sizes; DownloadImageAsync rejects any URL that does not end with it.
        /// </summary>
        private const string FormatName = "orig";

        private IOptions<TwitterOption> options;

        /// <summary>
        /// Browser wrapper shared by every method. Its indexer runs a CSS selector over the current
        /// page and returns elements that AngleSharp queries further, and Dispose disposes it.
        /// </summary>
        private IBrowsingHelper browsingHelper;

        /// <summary>
        /// Download record store: ExistsAsync and InsertAsync check and save a URL for a user, and
        /// FilterDownloadedAsync returns the count, skip and post tuple that the timeline methods
        /// use.
        /// </summary>
        private ITwitterRecordHelper twitterRecordHelper;

        /// <summary>
        /// Filter for home timeline posts; only GetRecommendPostAsync and ScrollRecommendPostAsync
        /// call it.
        /// </summary>
        private ITwitterNotifyHelper twitterNotifyHelper;

        /// <summary>
        /// Read directly only by GetPostVideoAsync, through the TwitterPosts table, to drop videos
        /// whose URL hash is already stored.
        /// </summary>
        private IDatabase<TwitterDbContext> database;

        /// <summary>
        /// Collaborators arrive by injection. The three collections start empty so that the event
        /// handlers, PostPercent and the scroll filters can read them before any timeline is
        /// loaded.
        /// </summary>
        public TwitterHelper(IOptions<TwitterOption> options, IBrowsingHelper browsingHelper, ITwitterRecordHelper twitterRecordHelper, ITwitterNotifyHelper twitterNotifyHelper, IDatabase<TwitterDbContext> database)
        {
            this.options = options;
            this.browsingHelper = browsingHelper;
            this.twitterRecordHelper = twitterRecordHelper;
            this.twitterNotifyHelper = twitterNotifyHelper;
            this.database = database;
            this.PostVideos = [];
            this.GraphUrls = [];
            this.PreviousPosts = [];
        }

        /// <summary>
        /// 貼文表格
        /// </summary>
        private IDatabaseTable<TwitterPostModel> TwitterPosts => this.database.Table<TwitterPostModel>();

        /// <summary>
        /// Twitter 頁面結束
        /// </summary>
        public bool TimelineEnd { get; set; }

        /// <summary>
        /// Twitter 貼文使用者
        /// </summary>
        public string? PostUser { get; set; }

        /// <summary>
        /// Twitter 社區名稱
        /// </summary>
        public string? PostCommunity { get; set; }

        /// <summary>
        /// 貼文喜歡比例
        /// </summary>
        public double PostPercent => this.PreviousPosts.Count() > 0 ? Convert.ToDouble(this.PreviousPosts.Count(previousPost => previousPost.PostUser?.ToLower() == previousPost.User?.ToLower())) / this.PreviousPosts.Count() : 0;

        /// <summary>
        /// 貼文影片
        /// </summary>
        private List<TwitterPostModel> PostVideos { get; set; }

        /// <summary>
        /// Twitter 貼文
        /// </summary>
        private IEnumerable<TwitterPostModel> Posts => this.browsingHelper["section > div > div > div[data-testid]"]
            .SelectMany(element => element.QuerySelectorAll("div > div > article > div > div > div > div").Skip(2)
            .SelectMany(elementDiv => elementDiv.QuerySelectorAll("div[aria-labelledby] img")
            .Select(elementImg => new TwitterPostModel
            {
                Url = elementImg.GetAttribute("src")?.Replace("small", FormatName).Replace("medium", FormatName).Replace("large", FormatName).Replace("120x120", FormatName).Replace("240x240", FormatName).Replace("360x360", FormatName).Replace("900x900", FormatName).Replace("4096x4096", FormatName),
                PostUser = elementDiv.QuerySelector("a > div[dir='ltr'] > span")?.InnerHtml.Replace("@", string.Empty),
                PostTime = elementDiv.QuerySelector("time")?.InnerHtml
            })))
            .Where(model => model.Url?.StartsWith("https://pbs.twimg.com/media") ?? false);

        /// <summary>
        /// Twitter 媒體
        /// </summary>
        private IEnumerable<string> Media => this.browsingHelper["section img"]
            .Select(element => element.GetAttribute("src")?.Replace("small", FormatName).Replace("medium", FormatName).Replace("large", FormatName).Replace("120x120", FormatName).Replace("240x240", FormatName).Replace("360x360", FormatName).Replace("900x900", FormatName).Replace("4096x4096", FormatName) ?? string.Empty)
            .Where(imageUrl => imageUrl.StartsWith("https://pbs.twimg.com/media"));

        /// <summary>
        /// Twitter 貼文數文字
        /// </summary>
        private string? PostCountHtml => this.browsingHelper["div[data-testid='TopNavBar'] > div > div > div > div > div > div > div > div > div"]
            .FirstOrDefault()?.InnerHtml.Replace("posts", string.Empty).Replace("則貼文", string.Empty).Replace(",", string.Empty).Trim();

        /// <summary>
        /// Twitter 貼文數
        /// </summary>
        private double PostCount
        {
            // Parses the header text that PostCountHtml leaves after removing the posts label and
            // the thousands commas. A K or 千 suffix multiplies by 1000 and 萬 by 10000, so "1.2K
            // posts" gives 1200 and "3.5萬 則貼文" gives 35000.
            get
            {
                var text = this.PostCountHtml;

                if (text != null && !string.IsNullOrWhiteSpace(text))
                {
                    return text.EndsWith('K') ? Convert.ToDouble(text.Replace("K", string.Empty)) * 1000 : text.EndsWith('千') ? Convert.ToDouble(text.Replace("千", string.Empty)) * 1000 : text.EndsWith('萬') ? Convert.ToDouble(text.Replace("萬", string.Empty)) * 10000 : Convert.ToDouble(text);
                }

                return 0;
            }
        }

        /// <summary>
        /// Twitter 媒體文字
        /// </summary>
        private string? MediaCountHtml => this.browsingHelper["div[data-testid='TopNavBar'] > div > div > div > div > div > div > div > div > div"]
            .FirstOrDefault()?.InnerHtml.Replace("photos & videos", string.Empty).Replace("photos &amp; videos", string.Empty).Replace("photos", string.Empty).Replace("videos", string.Empty).Replace(",", string.Empty).Trim();

        /// <summary>
        /// Twitter 媒體數
        /// </summary>
        private double? MediaCount
        {
            // Uses the same suffix rules as PostCount on MediaCountHtml, which also removes the
            // photos and videos labels, including the HTML-escaped ampersand form. For example,
            // "12,345 photos &amp; videos" becomes 12345.
            get
            {
                var text = this.MediaCountHtml;

                if (text != null && !string.IsNullOrWhiteSpace(text))
                {
                    return text.EndsWith('K') ? Convert.ToDouble(text.Replace("K", string.Empty)) * 1000 : text.EndsWith('千') ? Convert.ToDouble(text.Replace("千", string.Empty)) * 1000 : text.EndsWith('萬') ? Convert.ToDouble(text.Replace("萬", string.Empty)) * 10000 : Convert.ToDouble(text);
                }

                // A missing header yields 0 here rather than null, so GetMediaAsync's
                // greater-than-zero test catches it.
                return 0;
            }
        }

        /// <summary>
        /// Twitter 貼文網址
        /// </summary>
        private List<string> GraphUrls { get; set; }

        /// <summary>
        /// Twitter 之前的貼文
        /// </summary>
        private IEnumerable<TwitterPostModel> PreviousPosts { get; set; }

        /// <summary>
        /// 登入 X
        /// </summary>
        /// <param name="requestInterception">攔截請求</param>
        /// <returns>任務</returns>
        public async Task LoginAsync(bool requestInterception = true)
        {
            // Opens the browser with the stored cookie file and passes requestInterception on.
            // When it is true, the handlers below see every request and must release each one.
            await this.browsingHelper.OpenByBrowserAsync(this.options.Value.CookieFile, requestInterception);

            if (requestInterception)
            {
                // The handler is kept in the Request field so that Dispose can detach it. Each
                // GraphQL API URL is added to GraphUrls and stays there as outstanding until its
                // response arrives.
                this.browsingHelper.Request += this.Request = async (sender, e) =>
                {
                    if (e.Request.Url.StartsWith("https://x.com/i/api/graphql"))
                    {
                        this.GraphUrls.Add(e.Request.Url);
                    }

                    // With interception on, a request that is not continued stays paused, so every
                    // request, GraphQL or not, is continued here.
                    await e.Request.ContinueAsync();
                };

                // The handler is kept in the Response field for Dispose. It scans GraphQL timeline
                // bodies for video URLs and then marks the request as finished.
                this.browsingHelper.Response += this.Response = async (sender, e) =>
                {
                    if (e.Response.Url.StartsWith("https://x.com/i/api/graphql"))
                    {
                        try
                        {
                            var text = await e.Response.TextAsync();
                            // Only the data node is read, and a body that is not JSON makes
                            // JObject.Parse throw, which the empty catch absorbs. Entries come in
                            // two shapes: a module with content.items, or a single
                            // content.itemContent. The items path is tried first, and the single
                            // path is used only when that result is null.
                            var jToken = JObject.Parse(text)["data"];

                            // For each media entity, the highest-bitrate video/mp4 variant is
                            // kept. Images without video_info, and entities whose variants hold no
                            // mp4, become empty strings and are dropped by the amplify_video filter.
                            this.PostVideos.AddRange([.. jToken?["user"]?["result"]?["timeline"]?["timeline"]?["instructions"]?.SelectMany(timeline =>
                            timeline["entries"]?.SelectMany(entry =>
                            entry["content"]?["items"]?.SelectMany(item =>
                            item["item"]?["itemContent"]?["tweet_results"]?["result"]?["legacy"]?["entities"]?["media"]?.Select(media =>
                            media["video_info"]?["variants"] is JToken variants ? variants
                            .Where(video => video["content_type"]?.ToObject<string>() == "video/mp4")
                            .OrderByDescending(video => video["bitrate"]?.ToObject<int>() ?? 0)
                            .Select(video => video["url"]?.ToObject<string>()).FirstOrDefault() ?? string.Empty : string.Empty) ?? [])
                            ?? entry["content"]?["itemContent"]?["tweet_results"]?["result"]?["legacy"]?["entities"]?["media"]?.Select(media =>
                            media["video_info"]?["variants"] is JToken variants ? variants
                            .Where(video => video["content_type"]?.ToObject<string>() == "video/mp4")
                            .OrderByDescending(video => video["bitrate"]?.ToObject<int>() ?? 0)
                            .Select(video => video["url"]?.ToObject<string>()).FirstOrDefault() ?? string.Empty : string.Empty) ?? []) ?? [])
                            .Where(videoUrl => videoUrl.StartsWith("https://video.twimg.com/amplify_video"))
                            .Select(videoUrl => new TwitterPostModel { Url = videoUrl })]);
                        }
                        catch
                        {
                        }

                        // This runs after the try block, so even a body that fails to parse clears
                        // its URL from GraphUrls. ScrollPostAsync treats a non-empty GraphUrls as
                        // a timeline that may still be loading.
                        this.GraphUrls.RemoveContains(e.Response.Url);
                    }
                };
            }

            // Loads the home page. Whether the profile icon is there tells a restored cookie
            // session apart from a signed-out one.
            await this.browsingHelper.PageToAsync("https://x.com", this.options.Value.PageInterval);

            // With the profile icon present, a cookie session exists. The account menu must then
            // show an entry reading @LoginName, under either the Chinese or the English label, or
            // the session belongs to another account and the call throws.
            if (await this.browsingHelper.TryPageClickAsync("button[data-testid='DashButton_ProfileIcon_Link']"))
            {
                if (!await this.browsingHelper.TryPageClickAsync("div[aria-label='帳戶'] a[tabindex='-1']", "div span", "@" + this.options.Value.LoginName) && !await this.browsingHelper.TryPageClickAsync("div[aria-label='Account'] a[tabindex='-1']", "div span", "@" + this.options.Value.LoginName))
                {
                    // Every failure branch in this method first saves a screenshot into
                    // DownloadFolder and then throws with a message naming the step.
                    await this.browsingHelper.ScreenshotAsync(this.options.Value.DownloadFolder);
                    throw new Exception($"執行 Cookie 登入失敗，使用者與設定 {this.options.Value.LoginName} 不同");
                }
            }
            else
            {
                // Without a session, the sign-in form is filled step by step. Wherever a button is
                // matched by its label, the Chinese text is tried before the English one.
                if (!await this.browsingHelper.TryPageClickAsync("a[href='/login']"))
                {
                    await this.browsingHelper.ScreenshotAsync(this.options.Value.DownloadFolder);
                    throw new Exception("執行登入失敗，找不到登入的按鈕");
                }

                if (!await this.browsingHelper.TryPageInputAsync("input[name='text']", this.options.Value.LoginUsername))
                {
                    await this.browsingHelper.ScreenshotAsync(this.options.Value.DownloadFolder);
                    throw new Exception("執行登入失敗，無法輸入使用者");
                }

                if (!await this.browsingHelper.TryPageClickAsync("button", "div > span > span", "下一步") && !await this.browsingHelper.TryPageClickAsync("button", "div > span > span", "Next"))
                {
                    await this.browsingHelper.ScreenshotAsync(this.options.Value.DownloadFolder);
                    throw new Exception("執行登入失敗，輸入使用者後，找不到下一步的按鈕");
                }

                // A second text field appears only on some sign-ins. When it accepts LoginName, a
                // Next button is required; when the field is absent, the input attempt returns
                // false and the whole step is skipped.
                if (await this.browsingHelper.TryPageInputAsync("input[name='text']", this.options.Value.LoginName)
                    && !await this.browsingHelper.TryPageClickAsync("button", "div > span > span", "下一步") && !await this.browsingHelper.TryPageClickAsync("button", "div > span > span", "Next"))
                {
                    await this.browsingHelper.ScreenshotAsync(this.options.Value.DownloadFolder);
                    throw new Exception("執行登入失敗，異常登入驗證後，找不到下一步的按鈕");
                }

                if (!await this.browsingHelper.TryPageInputAsync("input[name='password']", this.options.Value.LoginPassword))
                {
                    await this.browsingHelper.ScreenshotAsync(this.options.Value.DownloadFolder);
                    throw new Exception("執行登入失敗，無法輸入密碼");
                }

                // When an OTP secret is configured, the Base32 secret yields the current TOTP
                // code, which is typed in and confirmed with Next in place of the Log in click.
                if (!string.IsNullOrWhiteSpace(this.options.Value.LoginOTP))
                {
                    var otp = new Totp(Base32Encoding.ToBytes(this.options.Value.LoginOTP));
                    var totp = otp.ComputeTotp();

                    if (!await this.browsingHelper.TryPageInputAsync("input[data-testid='ocfEnterTextTextInput']", totp))
                    {
                        await this.browsingHelper.ScreenshotAsync(this.options.Value.DownloadFolder);
                        throw new Exception("執行登入失敗，無法輸入一次性密碼");
                    }

                    if (!await this.browsingHelper.TryPageClickAsync("button", "div > span > span", "下一步") && !await this.browsingHelper.TryPageClickAsync("button", "div > span > span", "Next"))
                    {
                        await this.browsingHelper.ScreenshotAsync(this.options.Value.DownloadFolder);
                        throw new Exception("執行登入失敗，輸入使用者後，找不到下一步的按鈕");
                    }
                }
                else
                {
                    if (!await this.browsingHelper.TryPageClickAsync("button", "div > span > span", "登入") && !await this.browsingHelper.TryPageClickAsync("button", "div > span > span", "Log in"))
                    {
                        await this.browsingHelper.ScreenshotAsync(this.options.Value.DownloadFolder);
                        throw new Exception("執行登入失敗，輸入使用者密碼後，找不到登入的按鈕");
                    }
                }

                // The profile icon must appear after the form is submitted; otherwise the sign-in
                // counts as failed.
                if (!await this.browsingHelper.TryPageClickAsync("button[data-testid='DashButton_ProfileIcon_Link']"))
                {
                    await this.browsingHelper.ScreenshotAsync(this.options.Value.DownloadFolder);
                    throw new Exception("執行登入失敗，找不到個人資料");
                }
            }
        }

        /// <summary>
        /// 畫面截圖
        /// </summary>
        /// <param name="username">Twitter 帳號</param>
        /// <returns>任務</returns>
        public async Task ScreenshotAsync(string username)
        {
            // The screenshot path is DownloadFolder joined with the username exactly as given,
            // without the lowercasing that the download methods apply.
            var screenshotPath = Path.Combine(this.options.Value.DownloadFolder, username);

            await this.browsingHelper.ScreenshotAsync(screenshotPath);
        }

        /// <summary>
        /// 取得概要
        /// </summary>
        /// <returns>檔案夾字典</returns>
        public IDictionary<int, IEnumerable<string>> GetSummary()
        {
            // Groups each per-user folder by how many consecutive days back it has dated
            // subfolders. Pass n puts folders lacking a yyyyMMdd subfolder for n days ago under
            // key n and carries the rest to pass n+1. Example: folder A has subfolders for
            // yesterday and two days ago but not for three days ago, and folder B lacks yesterday;
            // the result is 1 → B, 2 → empty, 3 → A.
            var now = DateTimeOffset.Now;
            var directories = Directory.GetDirectories(this.options.Value.DownloadFolder);
            var summary = new Dictionary<int, IEnumerable<string>>();
            var add = 1;

            // The loop ends once every folder has been placed. A key can hold an empty sequence
            // when no folder stops on that day.
            while (directories.Length > 0)
            {
                var nowText = now.AddDays(-1 * add).ToString("yyyyMMdd");
                var exceptDirectories = directories.Where(directory => !Directory.Exists(Path.Combine(directory, nowText)));
                summary.Add(add, exceptDirectories);
                directories = [.. directories.Except(exceptDirectories)];
                add++;
            }

            return summary;
        }

        /// <summary>
        /// 下載圖片
        /// </summary>
        /// <param name="parameter">下載參數</param>
        /// <param name="downloadTime">下載時間</param>
        /// <param name="cancellationToken">取消權杖</param>
        /// <returns>任務</returns>
        public async Task<TwitterDownloadModel> DownloadImageAsync(TwitterPostModel parameter, DateTimeOffset? downloadTime, CancellationToken cancellationToken = default)
        {
            // Maps the post to the download model, which carries DownloadFile and DownloadBytes
            // back to the caller.
            var model = parameter.Map<TwitterPostModel, TwitterDownloadModel>();

            var downloadUser = model.User?.ToLowerInvariant();
            var downloadPostUser = model.PostUser?.ToLowerInvariant();

            // User and Url are required. The lowercased User, downloadUser, is the name of the
            // folder.
            if (string.IsNullOrWhiteSpace(downloadUser) || string.IsNullOrWhiteSpace(model.User) || string.IsNullOrWhiteSpace(model.Url))
            {
                throw new Exception($"User = {model.User}，Url = {model.Url}，參數錯誤");
            }

            using HttpClient httpClient = new();
            httpClient.Timeout = TimeSpan.FromSeconds(this.options.Value.DownloadTimeout);

            // Only the last path segment is kept, so the query string stays out of the name. For
            // .../media/ABC?format=jpg&name=orig the file becomes ABC.jpg once the extension below
            // is added.
            var downloadName = Path.GetFileName(new Uri(model.Url).AbsolutePath);

            // A URL already recorded for this user returns at once, with no download and without
            // the pause at the end.
            if (await this.twitterRecordHelper.ExistsAsync(model.Url, model.User, cancellationToken))
            {
                return model;
            }

            // Posts and Media replace small, medium, large and the listed square sizes with orig
            // anywhere in the URL, so name=900x900 becomes name=orig and passes. A URL that still
            // does not end with orig carries a size this code does not rewrite, and it is refused.
            if (model.Url?.EndsWith(FormatName) == false)
            {
                throw new Exception($"{model.Url}，包含未處理的解析度");
            }

            var downloadFolder = Path.Combine(this.options.Value.DownloadFolder, downloadUser);
            // The folder is DownloadFolder/user, switched to DownloadFolder/postUser when the
            // post's author differs from the timeline owner. A yyyyMMdd subfolder is added when
            // downloadTime is given, and these dated subfolders are what GetSummary checks.
            downloadFolder = downloadUser == downloadPostUser || string.IsNullOrWhiteSpace(downloadPostUser) ? downloadFolder : Path.Combine(this.options.Value.DownloadFolder, downloadPostUser);
            downloadFolder = !downloadTime.HasValue ? downloadFolder : Path.Combine(downloadFolder, downloadTime.Value.ToString("yyyyMMdd"));
            downloadFolder = Directory.CreateDirectory(downloadFolder).FullName;
            model.DownloadFile = Path.Combine(downloadFolder, downloadName);
            // Every image is saved with a .jpg extension, whatever format the URL names.
            model.DownloadFile += ".jpg";
            model.DownloadBytes = await httpClient.DownloadAsync(model.Url, model.DownloadFile, cancellationToken: cancellationToken);

            // Only a download with bytes is recorded; a zero-byte result is returned to the caller
            // without a record.
            if (model.DownloadBytes > 0)
            {
                await this.twitterRecordHelper.InsertAsync(model.Map<TwitterDownloadModel, TwitterPostModel>(), cancellationToken);
            }

            // Pauses DownloadInterval seconds after each attempted download, whether it was
            // recorded or not. A cancelled token ends the pause by throwing.
            await Task.Delay(this.options.Value.DownloadInterval * 1000, cancellationToken);

            return model;
        }

        /// <summary>
        /// 下載影片
        /// </summary>
        /// <param name="parameter">下載參數</param>
        /// <param name="cancellationToken">取消權杖</param>
        /// <returns>任務</returns>
        public async Task<long?> DownloadVideoAsync(TwitterPostModel parameter, CancellationToken cancellationToken = default)
        {
            // Videos also need Name, which becomes the file name. They go to DownloadFolder/user
            // with no post-user or date subfolder.
            var downloadUser = parameter.User?.ToLowerInvariant();

            if (string.IsNullOrWhiteSpace(downloadUser) || string.IsNullOrWhiteSpace(parameter.User) || string.IsNullOrWhiteSpace(parameter.Url) || string.IsNullOrWhiteSpace(parameter.Name))
            {
                throw new Exception($"User = {parameter.User}，Url = {parameter.Url}，Name = {parameter.Name}，參數錯誤");
            }

            using HttpClient httpClient = new();
            httpClient.Timeout = TimeSpan.FromSeconds(this.options.Value.DownloadTimeout);

            var downloadFolder = Path.Combine(this.options.Value.DownloadFolder, downloadUser);
            // The folder is created before the record check, so a video that was already
            // downloaded still leaves its folder in place.
            downloadFolder = Directory.CreateDirectory(downloadFolder).FullName;
            var downloadFile = Path.Combine(downloadFolder, parameter.Name);

            // null means the URL is already recorded for this user, which callers can tell apart
            // from a byte count.
            if (await this.twitterRecordHelper.ExistsAsync(parameter.Url, parameter.User, cancellationToken))
            {
                return null;
            }

            var downloadBytes = await httpClient.DownloadAsync(parameter.Url, downloadFile, cancellationToken: cancellationToken);

            // Unlike images, an empty video download is an error rather than a quiet result.
            if (downloadBytes == 0)
            {
                throw new Exception($"Url = {parameter.Url}，下載失敗");
            }

            // Only User, PostUser and Url are recorded; Name is not stored.
            await this.twitterRecordHelper.InsertAsync(new TwitterPostModel
            {
                User = parameter.User,
                PostUser = parameter.PostUser,
                Url = parameter.Url
            }, cancellationToken);

            return downloadBytes;
        }

        /// <summary>
        /// 取得貼文
        /// </summary>
        /// <param name="user">Twitter 帳號</param>
        /// <param name="cancellationToken">取消權杖</param>
        /// <returns>任務</returns>
        public async Task<(long Count, int Skip, IEnumerable<TwitterPostModel> Posts)> GetPostAsync(string user, CancellationToken cancellationToken = default)
        {
            // Resets TimelineEnd and sets PostUser, which ScrollPostAsync and ScrollMediaAsync
            // require, before loading the profile with the cookie file.
            this.TimelineEnd = false;
            this.PostUser = user;
            await this.browsingHelper.PageToAsync($"https://x.com/{user}", this.options.Value.PageInterval, this.options.Value.CookieFile);

            // Clicks a button reading "Yes, view profile" when one is present. The result is
            // discarded, so pages without that button continue normally.
            _ = await this.browsingHelper.TryPageClickAsync("button", "div > span > span", "Yes, view profile");

            (_, var skip, this.PreviousPosts) = await this.twitterRecordHelper.FilterDownloadedAsync(this.Posts.Select(post =>
            {
                // Posts is a lazy query, so User is stamped on each post as FilterDownloadedAsync
                // enumerates it. The filtered posts become PreviousPosts, the baseline that later
                // scrolls exclude by URL.
                post.User = user;
                return post;
            }), cancellationToken);

            // A PostCount of zero, which includes a missing header, throws with the raw header
            // text. Otherwise Convert.ToInt64 rounds the parsed value, so 1.2K returns 1200.
            return this.PostCount > 0 ? (Convert.ToInt64(this.PostCount), skip, this.PreviousPosts) : throw new Exception(this.PostCountHtml + " 轉換失敗");
        }

        /// <summary>
        /// 取得媒體
        /// </summary>
        /// <param name="user">Twitter 帳號</param>
        /// <param name="cancellationToken">取消權杖</param>
        /// <returns>任務</returns>
        public async Task<(long Count, int Skip, IEnumerable<TwitterPostModel> Posts)> GetMediaAsync(string user, CancellationToken cancellationToken = default)
        {
            this.TimelineEnd = false;
            this.PostUser = user;
            // Same flow as GetPostAsync but on the media tab, using image URLs from Media. User
            // and PostUser are both the profile name, so every image lands in that user's folder.
            await this.browsingHelper.PageToAsync($"https://x.com/{user}/media", this.options.Value.PageInterval, this.options.Value.CookieFile);

            _ = await this.browsingHelper.TryPageClickAsync("button", "div > span > span", "Yes, view profile");

            (_, var skip, this.PreviousPosts) = await this.twitterRecordHelper.FilterDownloadedAsync(this.Media.Select(media => new TwitterPostModel
            {
                User = user,
                Url = media,
                PostUser = user
            }), cancellationToken);

            // MediaCount plays the part that PostCount plays in GetPostAsync, including the throw
            // on zero.
            return this.MediaCount > 0 ? (Convert.ToInt64(this.MediaCount), skip, this.PreviousPosts) : throw new Exception(this.MediaCountHtml + " 轉換失敗");
        }

        /// <summary>
        /// 取得推薦貼文
        /// </summary>
        /// <param name="cancellationToken">取消權杖</param>
        /// <returns>任務</returns>
        public async Task<IEnumerable<TwitterPostModel>> GetRecommendPostAsync(CancellationToken cancellationToken = default)
        {
            this.TimelineEnd = false;
            // Home timeline posts are not tracked by URL, so PreviousPosts is cleared and
            // PostPercent reads 0 until a profile is loaded again.
            this.PreviousPosts = [];

            await this.browsingHelper.PageToAsync("https://x.com/home", this.options.Value.PageInterval);

            // Posts are filtered through the notify helper rather than the download records.
            return await this.twitterNotifyHelper.FilterNotifiedAsync(this.Posts, cancellationToken);
        }

        /// <summary>
        /// 滾動推薦貼文
        /// </summary>
        /// <param name="cancellationToken">取消權杖</param>
        /// <returns>任務</returns>
        public async Task<IEnumerable<TwitterPostModel>> ScrollRecommendPostAsync(CancellationToken cancellationToken = default)
        {
            // A true result from PageScrollDownAsync sets TimelineEnd. The loop then scrolls
            // again, up to PageScrollTimes more times, while the result stays true, and it stops
            // early on cancellation.
            this.TimelineEnd = await this.browsingHelper.PageScrollDownAsync(this.options.Value.PageScrollInterval);

            for (var i = 0; this.TimelineEnd && i < this.options.Value.PageScrollTimes && !cancellationToken.IsCancellationRequested; i++)
            {
                // A clickable Retry button aborts the call with an exception instead of scrolling
                // on.
                if (await this.browsingHelper.TryPageClickAsync("button", "div > span > span", "Retry"))
                {
                    throw new Exception("出現重試按鈕");
                }

                this.TimelineEnd = await this.browsingHelper.PageScrollDownAsync(this.options.Value.PageScrollInterval);
            }

            var posts = await this.twitterNotifyHelper.FilterNotifiedAsync(this.Posts, cancellationToken);

            // An empty filtered result also ends the timeline, so callers stop when nothing new
            // remains.
            this.TimelineEnd = this.TimelineEnd || !posts.Any();

            return posts;
        }

        /// <summary>
        /// 滾動貼文
        /// </summary>
        /// <param name="timelineEndByHistory">由歷史紀錄控制</param>
        /// <param name="cancellationToken">取消權杖</param>
        /// <returns>任務</returns>
        public async Task<(int Skip, IEnumerable<TwitterPostModel> Posts)> ScrollPostAsync(bool timelineEndByHistory = true, CancellationToken cancellationToken = default)
        {
            // A prior GetPostAsync must have set PostUser; the profile page it loaded is the one
            // scrolled here.
            if (string.IsNullOrWhiteSpace(this.PostUser))
            {
                throw new Exception("請先取得貼文，再滾動頁面");
            }

            this.TimelineEnd = await this.browsingHelper.PageScrollDownAsync(this.options.Value.PageScrollInterval);

            for (var i = 0; this.TimelineEnd && i < this.options.Value.PageScrollTimes && !cancellationToken.IsCancellationRequested; i++)
            {
                if (await this.browsingHelper.TryPageClickAsync("button", "div > span > span", "Retry"))
                {
                    throw new Exception("出現重試按鈕");
                }

                this.TimelineEnd = await this.browsingHelper.PageScrollDownAsync(this.options.Value.PageScrollInterval);
            }

            // Only posts whose URL is not yet in PreviousPosts go on, so posts still on screen
            // from earlier scrolls are not returned twice.
            var posts = this.Posts.Where(post => !this.PreviousPosts.Any(previousPost => previousPost.Url == post.Url)).Select(post =>
            {
                post.User = this.PostUser;
                return post;
            });

            var (count, skip, result) = await this.twitterRecordHelper.FilterDownloadedAsync(posts, cancellationToken);

            if (result.Any())
            {
                // Found posts are appended to a new list that replaces PreviousPosts. This grows
                // the baseline for the next scroll and for PostPercent.
                var currentPreviousPosts = this.PreviousPosts.ToList();
                currentPreviousPosts.AddRange(result);
                this.PreviousPosts = currentPreviousPosts;
            }

            // The scroll end counts only while no GraphQL request is outstanding in GraphUrls,
            // because a pending response can still add posts.
            this.TimelineEnd = this.TimelineEnd && this.GraphUrls.Count == 0;
            // With timelineEndByHistory, a count of at least CheckCount also ends the timeline.
            // Example: with CheckCount 10, a count of 12 gives true, while a count of 9 leaves the
            // scroll result unchanged.
            this.TimelineEnd = this.TimelineEnd || (timelineEndByHistory && !(count < this.options.Value.CheckCount));

            // PostPercent is the share of PreviousPosts whose PostUser equals User, ignoring case,
            // and 0 when the list is empty; 8 own posts out of 10 gives 0.8. At the timeline end,
            // a share at or above the PostPercent option clicks the profile's Follow button, and
            // any exception from that click is ignored.
            if (this.TimelineEnd && this.PostPercent >= this.options.Value.PostPercent)
            {
                try
                {
                    await this.browsingHelper.PageClickAsync($"button[aria-label='Follow @{this.PostUser}']");
                }
                catch
                {
                }
            }

            return (skip, result);
        }

        /// <summary>
        /// 滾動媒體
        /// </summary>
        /// <param name="timelineEndByHistory">由歷史紀錄控制</param>
        /// <param name="cancellationToken">取消權杖</param>
        /// <returns>任務</returns>
        public async Task<(int Skip, IEnumerable<TwitterPostModel> Posts)> ScrollMediaAsync(bool timelineEndByHistory = false, CancellationToken cancellationToken = default)
        {
            // A prior GetMediaAsync must have set PostUser. Unlike ScrollPostAsync, there is no
            // GraphUrls check and no follow step, and history control is off by default.
            if (string.IsNullOrWhiteSpace(this.PostUser))
            {
                throw new Exception("請先取得圖片，再滾動頁面");
            }

            this.TimelineEnd = await this.browsingHelper.PageScrollDownAsync(this.options.Value.PageScrollInterval);

            for (var i = 0; this.TimelineEnd && i < this.options.Value.PageScrollTimes; i++)
            {
                if (await this.browsingHelper.TryPageClickAsync("button", "div > span > span", "Retry"))
                {
                    throw new Exception("出現重試按鈕");
                }

                this.TimelineEnd = await this.browsingHelper.PageScrollDownAsync(this.options.Value.PageScrollInterval);
            }

            // Image URLs that are not yet in PreviousPosts become models owned by PostUser before
            // the download filter runs.
            var (count, skip, result) = await this.twitterRecordHelper.FilterDownloadedAsync(this.Media.Where(imageUrl => !this.PreviousPosts.Any(previousPost => previousPost.Url == imageUrl)).Select(imageUrl => new TwitterPostModel
            {
                User = this.PostUser,
                Url = imageUrl,
                PostUser = this.PostUser
            }), cancellationToken);

            if (result.Any())
            {
                var currentPreviousPosts = this.PreviousPosts.ToList();
                currentPreviousPosts.AddRange(result);
                this.PreviousPosts = currentPreviousPosts;
            }

            // Only the history rule can force the end here; the scroll result otherwise stands as
            // returned.
            this.TimelineEnd = this.TimelineEnd || (timelineEndByHistory && !(count < this.options.Value.CheckCount));

            return (skip, result);
        }

        /// <summary>
        /// 取得貼文的影片連結
        /// </summary>
        /// <param name="user">用戶名稱</param>
        /// <param name="cancellationToken">取消權杖</param>
        /// <returns>任務</returns>
        public async Task<IEnumerable<TwitterPostModel>> GetPostVideoAsync(string user, CancellationToken cancellationToken = default)
        {
            // Takes the collected videos through GetAndClear, and a null result gives an empty
            // dictionary. Duplicates are dropped by URL, and each video gets user as both owner
            // and author.
            var postVideoUrls = this.PostVideos.GetAndClear()?.DistinctBy(postVideo => postVideo.Url).Select(postVideo =>
            {
                postVideo.User = user;
                postVideo.PostUser = user;
                return postVideo;
            }).ToDictionary(postVideo => postVideo.Url ?? string.Empty, postVideo => postVideo) ?? [];

            // The keys are copied to an array so that entries can be removed from the dictionary
            // while the loop runs.
            var keys = postVideoUrls.Keys.ToArray();

            for (var i = 0; i < keys.Length && !cancellationToken.IsCancellationRequested; i++)
            {
                // A video is dropped when a stored TwitterPosts row has the same URL hash,
                // computed by EncryptSHA.
                var urlSHA = keys[i].EncryptSHA();

                if (await this.TwitterPosts.Query.AnyAsync(twitterPost => twitterPost.UrlSHA == urlSHA, cancellationToken))
                {
                    _ = postVideoUrls.Remove(keys[i]);
                }
            }

            return postVideoUrls.Values;
        }

        /// <summary>
        /// 釋放資料
        /// </summary>
        public void Dispose()
        {
            // The handlers exist only after LoginAsync ran with interception, hence the null
            // checks. They are detached before the browser helper is disposed.
            if (this.Request != null)
            {
                this.browsingHelper.Request -= this.Request;
            }

            if (this.Response != null)
            {
                this.browsingHelper.Response -= this.Response;
            }

            this.browsingHelper.Dispose();
        }
    }
}
