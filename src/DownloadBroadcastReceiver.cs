/*
 * Shows a short toast when a received broadcast carries the download id held in
 * MainActivity.LastDownloadID, ignoring other downloads.
 */
using Android.App;
using Android.Content;
using Android.Widget;

namespace BrivaVel;

public class DownloadBroadcastReceiver : BroadcastReceiver
{
    public override void OnReceive(Context context, Intent intent)
    {
        // A missing extra yields -1, so such intents match only if LastDownloadID is also -1.
        if (intent.GetLongExtra(DownloadManager.ExtraDownloadId, -1) == MainActivity.LastDownloadID)
        {
            Toast.MakeText(context, "Download complete", ToastLength.Short).Show();
        }
    }
}
