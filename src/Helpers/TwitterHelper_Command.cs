/*
 * Runs the same timeline flow for communities instead of profiles. The two Get methods open the
 * community page, set PostCommunity, stamp the community id as User and seed PreviousPosts, and
 * neither returns a total count. The two Scroll methods then follow the rules of ScrollPostAsync
 * and ScrollMediaAsync, keyed by PostCommunity and without the follow step. They share
 * TimelineEnd, PreviousPosts and GraphUrls with the profile methods, so a profile timeline and a
 * community timeline cannot be scrolled at the same time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Twitter.Helper.Models;

namespace Twitter.Helper.Helpers
{
    internal partial class TwitterHelper
    {
        /// <summary>
        /// 取得社區貼文
        /// </summary>
        /// <param name="communityId">社區編號</param>
        /// <param name="cancellationToken">取消權杖</param>
        /// <returns>任務</returns>
        public async Task<(int Skip, IEnumerable<TwitterPostModel> Posts)> GetCommunityPostAsync(string communityId, CancellationToken cancellationToken = default)
        {
            // Resets TimelineEnd and sets PostCommunity, not PostUser, before loading the
            // community page with the cookie file.
            this.TimelineEnd = false;
            this.PostCommunity = communityId;
            await this.browsingHelper.PageToAsync($"https://x.com/i/communities/{communityId}", this.options.Value.PageInterval, this.options.Value.CookieFile);

            _ = await this.browsingHelper.TryPageClickAsync("button", "div > span > span", "Yes, view profile");

            (_, var skip, this.PreviousPosts) = await this.twitterRecordHelper.FilterDownloadedAsync(this.Posts.Select(post =>
            {
                // The community id stands in as User, so filtering and later downloads treat the
                // community like an account name.
                post.User = communityId;
                return post;
            }), cancellationToken);

            // Only skip and the filtered posts are returned; the posts also seed PreviousPosts for
            // ScrollCommunityPostAsync.
            return (skip, this.PreviousPosts);
        }

        /// <summary>
        /// 取得社區媒體
        /// </summary>
        /// <param name="communityId">社區編號</param>
        /// <param name="cancellationToken">取消權杖</param>
        /// <returns>任務</returns>
        public async Task<(int Skip, IEnumerable<TwitterPostModel> Posts)> GetCommunityMediaAsync(string communityId, CancellationToken cancellationToken = default)
        {
            this.TimelineEnd = false;
            this.PostCommunity = communityId;
            await this.browsingHelper.PageToAsync($"https://x.com/i/communities/{communityId}", this.options.Value.PageInterval, this.options.Value.CookieFile);

            _ = await this.browsingHelper.TryPageClickAsync("button", "div > span > span", "Yes, view profile");

            // The Media tab is matched by its English or its Chinese label, and the call throws if
            // neither can be clicked.
            if (!(await this.browsingHelper.TryPageClickAsync("a[role='tab']", "div > div > span", "Media") || await this.browsingHelper.TryPageClickAsync("a[role='tab']", "div > div > span", "媒體")))
            {
                throw new Exception("無法點選社區媒體頁籤");
            }

            (_, var skip, this.PreviousPosts) = await this.twitterRecordHelper.FilterDownloadedAsync(this.Media.Select(media => new TwitterPostModel
            {
                User = communityId,
                Url = media,
                PostUser = communityId
            }), cancellationToken);

            // Images take the community id as both User and PostUser, so they share one download
            // folder.
            return (skip, this.PreviousPosts);
        }

        /// <summary>
        /// 滾動社區貼文
        /// </summary>
        /// <param name="timelineEndByHistory">由歷史紀錄控制</param>
        /// <param name="cancellationToken">取消權杖</param>
        /// <returns>任務</returns>
        public async Task<(int Skip, IEnumerable<TwitterPostModel> Posts)> ScrollCommunityPostAsync(bool timelineEndByHistory = true, CancellationToken cancellationToken = default)
        {
            // Requires PostCommunity, set by GetCommunityPostAsync or GetCommunityMediaAsync.
            if (string.IsNullOrWhiteSpace(this.PostCommunity))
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

            // Uses the same URL exclusion against PreviousPosts as ScrollPostAsync, with the
            // community id as the owner.
            var posts = this.Posts.Where(post => !this.PreviousPosts.Any(previousPost => previousPost.Url == post.Url)).Select(post =>
            {
                post.User = this.PostCommunity;
                return post;
            });

            var (count, skip, result) = await this.twitterRecordHelper.FilterDownloadedAsync(posts, cancellationToken);

            if (result.Any())
            {
                var currentPreviousPosts = this.PreviousPosts.ToList();
                currentPreviousPosts.AddRange(result);
                this.PreviousPosts = currentPreviousPosts;
            }

            // The end holds only when no GraphQL request is outstanding, or when the CheckCount
            // history rule forces it. No follow click comes after.
            this.TimelineEnd = this.TimelineEnd && this.GraphUrls.Count == 0;
            this.TimelineEnd = this.TimelineEnd || (timelineEndByHistory && !(count < this.options.Value.CheckCount));

            return (skip, result);
        }

        /// <summary>
        /// 滾動社區媒體
        /// </summary>
        /// <param name="timelineEndByHistory">由歷史紀錄控制</param>
        /// <param name="cancellationToken">取消權杖</param>
        /// <returns>任務</returns>
        public async Task<(int Skip, IEnumerable<TwitterPostModel> Posts)> ScrollCommunityMediaAsync(bool timelineEndByHistory = false, CancellationToken cancellationToken = default)
        {
            // Media counterpart of ScrollCommunityPostAsync: there is no GraphUrls check, and
            // history control is off by default.
            if (string.IsNullOrWhiteSpace(this.PostCommunity))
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

            // Image URLs not yet in PreviousPosts become models owned by the community id.
            var (count, skip, result) = await this.twitterRecordHelper.FilterDownloadedAsync(this.Media.Where(imageUrl => !this.PreviousPosts.Any(previousPost => previousPost.Url == imageUrl)).Select(imageUrl => new TwitterPostModel
            {
                User = this.PostCommunity,
                Url = imageUrl,
                PostUser = this.PostCommunity
            }), cancellationToken);

            if (result.Any())
            {
                var currentPreviousPosts = this.PreviousPosts.ToList();
                currentPreviousPosts.AddRange(result);
                this.PreviousPosts = currentPreviousPosts;
            }

            // Only the history rule can force the end here, so a true scroll result otherwise
            // stands.
            this.TimelineEnd = this.TimelineEnd || (timelineEndByHistory && !(count < this.options.Value.CheckCount));

            return (skip, result);
        }
    }
}
