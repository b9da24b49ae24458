/*
 * Helpers for building requests: random tokens drawn from a cryptographic generator, and an
 * escaped query pair appended to a URI. FormBuilder produces an HTML page whose form posts hidden
 * fields as soon as it loads.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Telbeto.Utility.Misc;

public static class RandomString
{
    /// <summary>
    /// Base64 of n bytes has 4*ceil(n/3) characters, never fewer than n, with padding only beyond
    /// n. Create(8) encodes 12 characters and keeps 8, which may hold '+' and '/' but no '='.
    /// </summary>
    public static string Create(int length) =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(length))[..length];

    public static string MakeUrlFriendly(string value) => value.Replace('+', '-').Replace('/', '_').TrimEnd('=');
}

public static class UriExtensions
{
    public static Uri AddQuery(this Uri uri, string name, string value)
    {
        var builder = new UriBuilder(uri);
        var pair = Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(value);
        builder.Query = builder.Query.Length > 1 ? builder.Query[1..] + "&" + pair : pair;
        return builder.Uri;
    }
}

/// <summary>
/// Verilen adrese kendini gönderen bir HTML form sayfası oluşturur
/// </summary>
public class FormBuilder(string url, string method)
{
    private readonly Dictionary<string, object> _inputs = new();

    public FormBuilder AddInputFromModel(IDictionary<string, object> model)
    {
        foreach (var input in model)
            _inputs[input.Key] = input.Value;
        return this;
    }

    public string Build()
    {
        var html = new StringBuilder("<!DOCTYPE html><html><body onload=\"document.forms[0].submit()\">");
        html.Append($"<form method=\"{method}\" action=\"{WebUtility.HtmlEncode(url)}\">");
        foreach (var input in _inputs)
            html.Append($"<input type=\"hidden\" name=\"{WebUtility.HtmlEncode(input.Key)}\" value=\"{WebUtility.HtmlEncode(Convert.ToString(input.Value))}\"/>");
        return html.Append("</form></body></html>").ToString();
    }
}
