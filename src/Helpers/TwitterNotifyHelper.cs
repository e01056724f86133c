/*
 * Sends status messages to the chat webhook set in TwitterOption and keeps track of which post
 * authors have already been reported. Each status method posts one formatted line and turns any
 * exception into false. SendAsync and FilterNotifiedAsync count a user as already notified if the
 * user is in the notify table (by the EncryptSHA value or by plain name) or has a subfolder in the
 * download folder. FilterNotifiedAsync also checks the lines of the notify file. After SendAsync
 * reports a new user, it records that user and then moves the notify file's names into the table.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using NET.Extensions;
using NET.Extensions.Database;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Twitter.Helper.Models;
using Twitter.Helper.Options;

namespace Twitter.Helper.Helpers
{
    internal class TwitterNotifyHelper : ITwitterNotifyHelper
    {
        private readonly IOptions<TwitterOption> options;
        private readonly IDatabase<TwitterDbContext> database;
        public TwitterNotifyHelper(IOptions<TwitterOption> options, IDatabase<TwitterDbContext> database)
        {
            this.options = options;
            this.database = database;
        }
        /// <summary>
        /// This fetches the table from the database on each access instead of caching it.
        /// </summary>
        private IDatabaseTable<TwitterNotifyModel> TwitterNotifies => database.Table<TwitterNotifyModel>();
        /// <summary>
        /// Each enumeration creates the download folder if it is missing and lists the names of its
        /// direct subfolders. The list is rebuilt on every use, so folders added between checks are
        /// seen.
        /// </summary>
        private IEnumerable<string> DownloadedUsers => System.IO.Directory.CreateDirectory(options.Value.DownloadFolder).GetDirectories().Select(directory => directory.Name);
        public async Task<bool> SendReadAsync(string user, int count, CancellationToken cancellationToken = default)
        {
            using var httpClient = new HttpClient();
            try
            {
                // Any failure, from the webhook or from missing configuration, gives false instead
                // of throwing. The caller only gets a success flag.
                await httpClient.SendToChatAsync($"# 讀取貼文 {count} 筆: https://x.com/{user}", null, options.Value.SynologyChatWebhook, cancellationToken /* Synology Chat Webhook Address */);
                return true;
            }
            catch
            {
                return false;
            }
        }
        public async Task<bool> SendReadMediaAsync(string user, int count, CancellationToken cancellationToken = default)
        {
            using var httpClient = new HttpClient();
            try
            {
                await httpClient.SendToChatAsync($"# 讀取圖片 {count} 筆: https://x.com/{user}", null, options.Value.SynologyChatWebhook, cancellationToken /* Synology Chat Webhook Address */);
                return true;
            }
            catch
            {
                return false;
            }
        }
        public async Task<bool> SendDownloadAsync(string user, int count, CancellationToken cancellationToken = default)
        {
            using var httpClient = new HttpClient();
            try
            {
                await httpClient.SendToChatAsync($"# 下載 {count} 筆: https://x.com/{user}", null, options.Value.SynologyChatWebhook, cancellationToken /* Synology Chat Webhook Address */);
                return true;
            }
            catch
            {
                return false;
            }
        }
        public async Task<bool> SummaryAsync(int day, IEnumerable<string> users, CancellationToken cancellationToken = default)
        {
            using var httpClient = new HttpClient();
            try
            {
                // Only the number of users is sent, not their names.
                await httpClient.SendToChatAsync($"有 {users.Count()} 筆，於 {day} 天內未更新", null, options.Value.SynologyChatWebhook, cancellationToken /* Synology Chat Webhook Address */);
                return true;
            }
            catch
            {
                return false;
            }
        }
        private async Task ImportFileAsync(CancellationToken cancellationToken = default)
        {
            // If there is no notify file, there is nothing to import.
            if (!System.IO.File.Exists(options.Value.NotifyFile))
            {
                return;
            }

            // Each line becomes one record, including blank or repeated lines. Nothing is checked
            // against rows already in the table.
            var twitterUsers = (await System.IO.File.ReadAllLinesAsync(options.Value.NotifyFile, cancellationToken)).Select(user => new TwitterNotifyModel()
            {
                User = user,
                UserSHA = user.EncryptSHA()
            });
            await TwitterNotifies.InsertAsync(twitterUsers, cancellationToken);
            // The file is deleted only after the insert finishes. If the insert throws, the file
            // stays in place for the next attempt.
            System.IO.File.Delete(options.Value.NotifyFile);
        }
        public async Task<IEnumerable<TwitterPostModel>> FilterNotifiedAsync(IEnumerable<TwitterPostModel> posts, CancellationToken cancellationToken = default)
        {
            // Each post's author is PostUser, or User if PostUser is null. Blank names are dropped
            // and duplicates are merged, so posts by A, A and B lead to two lookups, not three.
            var postUserNotified = posts
                .Select(post => post.PostUser ?? post.User ?? string.Empty)
                .Where(postUser => !string.IsNullOrWhiteSpace(postUser))
                .Distinct()
                .ToDictionary(postUser => postUser, _ => false);
            // The file is read once here, not once per user.
            var notifiedUsers = System.IO.File.Exists(options.Value.NotifyFile)
                ? await System.IO.File.ReadAllLinesAsync(options.Value.NotifyFile, cancellationToken)
                : Array.Empty<string>();
            foreach (var user in postUserNotified.Keys)
            {
                // If cancelled, the loop stops early. Users not yet checked keep false, so their
                // posts are returned as not notified.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                // Checks run in this order: table by hash, table by name, download folders, then
                // file lines. They stop at the first match.
                postUserNotified[user] = await TwitterNotifies.Query.AnyAsync(twitterNotify => twitterNotify.UserSHA == user.EncryptSHA(), cancellationToken)
                    || await TwitterNotifies.Query.AnyAsync(twitterNotify => twitterNotify.User == user, cancellationToken)
                    || DownloadedUsers.Any(downloadedUser => downloadedUser == user)
                    || notifiedUsers.Any(notifiedUser => notifiedUser == user);
            }

            // Posts with a blank author are dropped. The dictionary lookup cannot miss, because
            // its keys were built with the same author expression.
            return posts.Where(post =>
            {
                var postUser = post.PostUser ?? post.User ?? string.Empty;
                return !string.IsNullOrWhiteSpace(postUser)
                    && !postUserNotified[postUser];
            }).ToArray();
        }
        public async Task<bool> SendAsync(TwitterPostModel post, CancellationToken cancellationToken = default)
        {
            // A post without PostUser counts as a failure.
            if (string.IsNullOrWhiteSpace(post.PostUser))
            {
                return false;
            }
            // A post whose PostUser equals its User is treated as handled and sends no message.
            if (post.User == post.PostUser)
            {
                return true;
            }
            if (DownloadedUsers.Any(downloadedUser => downloadedUser == post.PostUser))
            {
                return true;
            }
            // The hash and plain-name lookups match both kinds of rows, including names imported
            // from the file.
            if (await TwitterNotifies.Query.AnyAsync(twitterNotify => twitterNotify.UserSHA == post.PostUser!.EncryptSHA(), cancellationToken)
                || await TwitterNotifies.Query.AnyAsync(twitterNotify => twitterNotify.User == post.PostUser, cancellationToken))
            {
                return true;
            }

            using var httpClient = new HttpClient();
            try
            {
                // The user is recorded only after the message is sent. If sending throws, no row
                // is written and false is returned, so a later call tries again.
                await httpClient.SendToChatAsync("# 未讀: https://x.com/" + post.PostUser, null, options.Value.SynologyChatWebhook, cancellationToken /* Synology Chat Webhook Address */);
                await TwitterNotifies.InsertAsync([new TwitterNotifyModel() { User = post.PostUser, UserSHA = post.PostUser.EncryptSHA() }], cancellationToken);
                // Names waiting in the notify file are merged into the table after each new
                // notification.
                await ImportFileAsync(cancellationToken);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public async Task<bool> SendReadCommunityAsync(string communityId, int count, CancellationToken cancellationToken = default)
        {
            using var httpClient = new HttpClient();
            try
            {
                // This is the same send pattern as the other status methods, but the link points
                // to the community page.
                await httpClient.SendToChatAsync($"# 讀取社區貼文 {count} 筆: https://x.com/i/communities/{communityId}", null, options.Value.SynologyChatWebhook, cancellationToken /* Synology Chat Webhook Address */);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
