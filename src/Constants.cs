/*
 * Holds app-wide settings as static members: a secure-storage key name, a main URL, a list of host
 * names, a query fragment and a channel id.
 */
namespace BrivaVel;

public static class Constants
{
    public const string SecureStorage_LastUrlKey = "lasttenanturl";
    
    public static string MainUrl = "https://solrara.lorritia.net/";
    
    public static string TenantSelectionUrl = null; 
    
    /// <summary>
    /// Entries starting with a dot are domain suffixes, and the others are full host names.
    /// </summary>
    public static string[] AppUrls = { ".lorritia.net", ".lorritia.at", ".lorritia.app", ".microsoftonline.com", ".lorritia2go.net", ".msauth.net",
        "login.live.com", "accounts.google.com", "accounts.google.at", "accounts.google.de", "accounts.google.ch",
        "accounts.youtube.com", "www.gstatic.com", "ssl.gstatic.com", "fonts.gstatic.com", };
    
    public static string IsApp = "isapp=android";
    
    public static readonly string CHANNEL_ID = "lorritia_android_channel";
}
