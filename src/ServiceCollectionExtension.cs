/*
 * Registers Twitter helper services for dependency injection. TwitterOption is bound from the
 * "Twitter" configuration section, or filled with fixed defaults when no IConfiguration is
 * registered. The method then adds the browsing helper, a SQL Server context for TwitterDbContext
 * and three scoped helpers.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NET.Extensions.Database.SqlServer;
using NET.Helper.Browsing.Extensions;
using Twitter.Helper.Helpers;
using Twitter.Helper.Models;
using Twitter.Helper.Options;

namespace Twitter.Helper
{
    public static class ServiceCollectionExtension
    {
        public static IServiceCollection AddTwitterHelper(this IServiceCollection services)
        {
            // A provider is built from the registrations made so far, so IConfiguration must be
            // registered before this call to be found.
            IConfiguration? configuration = services.BuildServiceProvider()
                                                    .GetService<IConfiguration>();

            if (configuration is null)
            {
                // Fallback values apply only when no IConfiguration is registered.
                services.AddOptions<TwitterOption>()
                    .Configure(option =>
                    {
                        option.DownloadFolder = "downloads";
                        option.DownloadTimeout = 60;
                        option.DownloadInterval = 1;
                        option.PageInterval = 10;
                        option.PageRetryTimes = 10;
                        option.LoginInterval = 30;

                        option.LoginUsername = "monitor@example.com";
                        option.LoginPassword = "YOUR_PASSWORD";
                        option.LoginName = "monitor_account";
                        option.SynologyChatWebhook = "https://chat.example/chat/webapi/entry.cgi?api=SYNO.Chat.External&method=incoming&version=2&token=%22YOUR_TOKEN%22";
                        option.CheckCount = 10;
                    });
            }
            else
            {
                // Keys missing from the section keep TwitterOption's own property defaults.
                services.Configure<TwitterOption>(configuration.GetSection("Twitter"));
            }

            services.AddBrowsingHelper();
            // The connection string is read from the bound TwitterOption; the ! only suppresses
            // the nullable warning.
            services.AddSqlServerContext<TwitterDbContext, TwitterOption>(option => option.ConnectionString!);
            // Scoped lifetime gives one instance per DI scope.
            services.AddScoped<ITwitterHelper, TwitterHelper>();
            services.AddScoped<ITwitterNotifyHelper, TwitterNotifyHelper>();
            services.AddScoped<ITwitterRecordHelper, TwitterRecordHelper>();

            return services;
        }
    }
}
