/*
 * Builds the URLs the app loads: the start page from the last saved URL, MainUrl or the tenant
 * selection page, and links with the stored push token appended as a query parameter.
 */
using Android.Content;
using Microsoft.Maui.Storage;

namespace BrivaVel;

public static class Helper
{
    // The tenant's base URL, ending in "/".
    public static string GetUrlToLoad(bool withQuery)
    {
        var url = Preferences.Get(Constants.SecureStorage_LastUrlKey, null) ?? Constants.MainUrl ?? Constants.TenantSelectionUrl;
        return withQuery ? url + "?" + Constants.IsApp : url;
    }

    public static string MergeUrlWithToken(Context context, string url, bool force)
    {
        var token = Preferences.Get("pushtoken", null);
        if (string.IsNullOrWhiteSpace(token) || !url.StartsWith("http") || url.Contains("pushtoken=")) { return url; }
        // Unless forced, only links whose lowercased host ends with an AppUrls entry get the
        // token.
        if (!force && !Constants.AppUrls.Any(s => Android.Net.Uri.Parse(url).Host.ToLower().EndsWith(s))) { return url; }
        return url + (url.Contains('?') ? "&" : "?") + "pushtoken=" + Uri.EscapeDataString(token);
    }
}
