// Stand-in for the maker's NET.Extensions.Setting package and its settings web service (not served
// by any registry): values come from the registered IConfiguration, or from a settings service at
// a url answering GET {url}/{environmentName}/connections/{name} and .../urls/{name}.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using NET.Extensions.Enum;
using System.Net;

namespace NET.Extensions.Setting;

public interface ISettingConnection
{
    /// <summary>
    /// The connection string named name; null when the name is unknown.
    /// </summary>
    string? GetConnection(string name);
}

public interface ISettingUrl
{
    /// <summary>
    /// The url named name; null when the name is unknown.
    /// </summary>
    string? GetUrl(string name);
}

internal class ConfigurationSetting(IConfiguration configuration) : ISettingConnection, ISettingUrl
{
    public string? GetConnection(string name) => configuration[$"ConnectionStrings:{name}"];

    public string? GetUrl(string name) => configuration[$"Urls:{name}"];
}

internal class WebSetting(string url, EnvironmentName environmentName) : ISettingConnection, ISettingUrl
{
    public string? GetConnection(string name) => this.Get("connections", name);

    public string? GetUrl(string name) => this.Get("urls", name);

    private string? Get(string kind, string name)
    {
        using var httpClient = new HttpClient();
        using var response = httpClient.Send(new HttpRequestMessage(HttpMethod.Get, $"{url.TrimEnd('/')}/{environmentName}/{kind}/{Uri.EscapeDataString(name)}"));

        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();

        return new StreamReader(response.Content.ReadAsStream()).ReadToEnd();
    }
}

public static class ServiceCollectionExtension
{
    public static IServiceCollection AddSettingConnection(this IServiceCollection services)
    {
        services.TryAddSingleton<ISettingConnection>(provider => new ConfigurationSetting(provider.GetRequiredService<IConfiguration>()));
        return services;
    }

    public static IServiceCollection AddSettingUrl(this IServiceCollection services)
    {
        services.TryAddSingleton<ISettingUrl>(provider => new ConfigurationSetting(provider.GetRequiredService<IConfiguration>()));
        return services;
    }

    public static IServiceCollection AddSettingConnection(this IServiceCollection services, string url, EnvironmentName environmentName)
    {
        services.TryAddSingleton<ISettingConnection>(new WebSetting(url, environmentName));
        return services;
    }

    public static IServiceCollection AddSettingUrl(this IServiceCollection services, string url, EnvironmentName environmentName)
    {
        services.TryAddSingleton<ISettingUrl>(new WebSetting(url, environmentName));
        return services;
    }
}
