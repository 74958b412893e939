/*
 * Lets page JavaScript call into the app: each exported method either stores a value for later use
 * (a preference or the notification icon colour) or hands a UI change to the activity's UI thread,
 * because WebView bridge calls arrive on a background thread. ScanQrCode starts QrScannerActivity
 * under MainActivity.REQUESTCODE_QrScanner, so the scanned text comes back through MainActivity's
 * activity-result handling.
 */
using Android.Content;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using BrivaVel.Service;
using Java.Interop;
using Microsoft.Maui.Storage;

namespace BrivaVel;

// The page's bridge into the app, added to the WebView as "JSCS".
public class LorritiaJSInterface : Java.Lang.Object
{
    private readonly MainActivity activity;
    private readonly ProgressBar progressBar;

    public LorritiaJSInterface(MainActivity activity, ProgressBar progressBar)
    {
        this.activity = activity;
        this.progressBar = progressBar;
    }

    [JavascriptInterface]
    [Export("SetPreference")]
    public void SetPreference(string key, string value)
    {
        // Saved through MAUI Preferences, so the value outlasts an app restart under the given
        // key.
        Preferences.Set(key, value);
    }

    [JavascriptInterface]
    [Export("SetSwipeRefreshEnabled")]
    public void SetSwipeRefreshEnabled(bool enabled)
    {
        activity.RunOnUiThread(() => activity.SetSwipeRefreshEnabled(enabled));
    }

    [JavascriptInterface]
    [Export("SetNotificationIconColor")]
    public void SetNotificationIconColor(string color)
    {
        // Only sets a static field read by MyFirebaseMessagingService; the string is not parsed or
        // checked here.
        MyFirebaseMessagingService.overwriteNotificationIconColor = color;
    }

    [JavascriptInterface]
    [Export("SetProgressBarVisible")]
    public void SetProgressBarVisible(bool visible)
    {
        // Invisible keeps the bar's layout space, unlike Gone.
        activity.RunOnUiThread(() => progressBar.Visibility = visible ? ViewStates.Visible : ViewStates.Invisible);
    }

    [JavascriptInterface]
    [Export("ScanQrCode")]
    public void ScanQrCode()
    {
        activity.RunOnUiThread(() => activity.StartActivityForResult(new Intent(activity, typeof(QrScannerActivity)), MainActivity.REQUESTCODE_QrScanner));
    }
}
