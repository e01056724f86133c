/*
 * Registers the Twitter helpers with dependency injection: the setting lookups, TwitterOption, the
 * browsing helper, a SQL Server TwitterDbContext and three scoped helper interfaces. Both
 * overloads share the same post-configuration: the webhook and connection string fall back to
 * named settings and throw if neither exists, and login fields are replaced by environment
 * variables when those are set. The first overload binds options from the "Twitter" configuration
 * section; the second takes a settings URL and environment name and binds no configuration
 * section.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using NET.Extensions.Enum;
using NET.Extensions.Setting;
using NET.Helper.Browsing.Extensions;
using NET.Extensions;
using NET.Extensions.Database.SqlServer;
using Twitter.Helper.Helpers;
using Twitter.Helper.Models;
using Twitter.Helper.Options;

namespace Twitter.Helper.Extensions;

public static class ServiceCollectionExtension
{
    public static IServiceCollection AddTwitterHelper(this IServiceCollection services, string settingConnectionName = "TWITTER", string settingUrlName = "TWITTER_CHAT", bool isDebug = false)
    {
        services
            .AddSettingConnection()
            .AddSettingUrl()
            .AddOptions<TwitterOption>()
            .BindConfiguration("Twitter")
            .PostConfigure<ISettingConnection, ISettingUrl>((option, settingConnection, settingUrl) =>
            {
                // ??= keeps an already configured webhook, and the named setting is looked up only
                // when it is null; a null lookup throws, so resolving the options fails rather
                // than leaving the webhook empty.
                option.SynologyChatWebhook ??= settingUrl.GetUrl(settingUrlName) ?? throw new Exception($"無法從網頁設定取得連結名稱為 {settingUrlName} 的字串");

                option.ConnectionString ??= settingConnection.GetConnection(settingConnectionName) ?? throw new Exception($"無法從網頁設定取得連線名稱為 {settingConnectionName} 的字串");

                // Environment variables take precedence over configured values; an unset variable
                // leaves the existing value as it was, possibly null.
                option.LoginUsername = Environment.GetEnvironmentVariable("LOGIN_USERNAME") ?? option.LoginUsername;
                option.LoginPassword = Environment.GetEnvironmentVariable("LOGIN_PASSWORD") ?? option.LoginPassword;
                option.LoginName = Environment.GetEnvironmentVariable("LOGIN_NAME") ?? option.LoginName;
                option.LoginOTP = Environment.GetEnvironmentVariable("LOGIN_OTP") ?? option.LoginOTP;
            });
        services.AddBrowsingHelper(isDebug);
        // The null-forgiving operator relies on the post-configuration above having either filled
        // ConnectionString or thrown.
        services.AddSqlServerContext<TwitterDbContext, TwitterOption>(option => option.ConnectionString!);
        // TryAddScoped leaves any earlier registration of these interfaces in place, so callers
        // can substitute their own implementations.
        services.TryAddScoped<ITwitterHelper, TwitterHelper>();
        services.TryAddScoped<ITwitterNotifyHelper, TwitterNotifyHelper>();
        services.TryAddScoped<ITwitterRecordHelper, TwitterRecordHelper>();

        return services;
    }

    /// <summary>
    /// Makes the same registrations, but settings come from the given URL and environment, and no
    /// configuration section is bound, so option values start from their defaults.
    /// </summary>
    public static IServiceCollection AddTwitterHelper(this IServiceCollection services, string url, EnvironmentName environmentName, string settingConnectionName = "TWITTER", string settingUrlName = "TWITTER_CHAT", bool isDebug = false)
    {
        services
            .AddSettingConnection(url, environmentName)
            .AddSettingUrl(url, environmentName)
            .AddOptions<TwitterOption>()
            .PostConfigure<ISettingConnection, ISettingUrl>((option, settingConnection, settingUrl) =>
            {
                option.SynologyChatWebhook ??= settingUrl.GetUrl(settingUrlName) ?? throw new Exception($"無法從網頁設定取得連結名稱為 {settingUrlName} 的字串");

                option.ConnectionString ??= settingConnection.GetConnection(settingConnectionName) ?? throw new Exception($"無法從網頁設定取得連線名稱為 {settingConnectionName} 的字串");

                option.LoginUsername = Environment.GetEnvironmentVariable("LOGIN_USERNAME") ?? option.LoginUsername;
                option.LoginPassword = Environment.GetEnvironmentVariable("LOGIN_PASSWORD") ?? option.LoginPassword;
                option.LoginName = Environment.GetEnvironmentVariable("LOGIN_NAME") ?? option.LoginName;
                option.LoginOTP = Environment.GetEnvironmentVariable("LOGIN_OTP") ?? option.LoginOTP;
            });
        services.AddBrowsingHelper(isDebug);
        services.AddSqlServerContext<TwitterDbContext, TwitterOption>(option => option.ConnectionString!);
        services.TryAddScoped<ITwitterHelper, TwitterHelper>();
        services.TryAddScoped<ITwitterNotifyHelper, TwitterNotifyHelper>();
        services.TryAddScoped<ITwitterRecordHelper, TwitterRecordHelper>();

        return services;
    }
}
