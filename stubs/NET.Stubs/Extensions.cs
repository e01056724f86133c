// Stand-in for the maker's NET.Extensions package (not served by any registry): only the members
// that Twitter.Helper calls.
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NET.Extensions;

public static class StringExtension
{
    /// <summary>
    /// SHA-256 of the UTF-8 text as lower-case hex; null for null.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static string? EncryptSHA(this string? value) => value is null ? null : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}

public static class ObjectExtension
{
    /// <summary>
    /// A new TTarget with every same-named public property of source copied.
    /// </summary>
    public static TTarget Map<TSource, TTarget>(this TSource source) where TTarget : new()
    {
        var target = new TTarget();

        foreach (var property in typeof(TTarget).GetProperties().Where(property => property.CanWrite))
        {
            if (typeof(TSource).GetProperty(property.Name) is { CanRead: true } sourceProperty && property.PropertyType.IsAssignableFrom(sourceProperty.PropertyType))
            {
                property.SetValue(target, sourceProperty.GetValue(source));
            }
        }

        return target;
    }
}

public static class HttpClientExtension
{
    /// <summary>
    /// GETs url and writes the body to file; returns the bytes written and throws on a failed status.
    /// </summary>
    public static async Task<long> DownloadAsync(this HttpClient httpClient, string url, string file, CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        await using var stream = File.Create(file);
        await response.Content.CopyToAsync(stream, cancellationToken);

        return stream.Length;
    }

    /// <summary>
    /// Posts text (and fileUrl when given) to a Synology Chat incoming webhook as the form field
    /// "payload"; throws when the status is not a success.
    /// </summary>
    public static async Task SendToChatAsync(this HttpClient httpClient, string text, string? fileUrl, string? webhook, CancellationToken cancellationToken = default)
    {
        var payload = new Dictionary<string, string> { ["text"] = text };

        if (!string.IsNullOrWhiteSpace(fileUrl))
        {
            payload["file_url"] = fileUrl;
        }

        using var content = new FormUrlEncodedContent([new("payload", JsonSerializer.Serialize(payload))]);
        using var response = await httpClient.PostAsync(webhook, content, cancellationToken);
        response.EnsureSuccessStatusCode();
    }
}
