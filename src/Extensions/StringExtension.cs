/*
 * Passes the pair, joined as "value1:value2", to the string EncryptSHA extension; returns null
 * when either is null or whitespace.
 */
using NET.Extensions;

namespace Twitter.Helper.Extensions;

public static class StringExtension
{
    public static string? EncryptSHA(this (string? value1, string? value2) value)
    {
        if (string.IsNullOrWhiteSpace(value.value1) || string.IsNullOrWhiteSpace(value.value2)) return default;
        return $"{value.value1}:{value.value2}".EncryptSHA();
    }
}
