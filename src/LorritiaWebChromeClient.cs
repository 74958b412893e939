/*
 * Answers the WebView's requests that need the phone. A page's file input opens a chooser built
 * from the page's own file intent, with a camera capture offered beside it. A full-screen view is
 * shown in nativeGet in place of the swipe-refresh page, and removed again on hide. The page's
 * callback is passed to the owner's uploadCallback and kept in MainActivity.mPendingUploadMessage,
 * to be answered once the chooser started under REQUESTCODE_FileChooser returns.
 */
using Android.Content;
using Android.OS;
using Android.Provider;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.SwipeRefreshLayout.Widget;

namespace BrivaVel;

public class LorritiaWebChromeClient : WebChromeClient
{
    public const int FILECHOOSER_RESULTCODE = 1;
    public const int FILECHOOSER_RESET = 2;

    private readonly MainActivity activity;
    private readonly Action<int, IValueCallback> uploadCallback;
    private readonly LinearLayout nativeGet;
    private readonly SwipeRefreshLayout swipeRefresh;
    private View customView;

    public LorritiaWebChromeClient(MainActivity activity, Action<int, IValueCallback> uploadCallback, LinearLayout nativeGet, SwipeRefreshLayout swipeRefresh)
    {
        this.activity = activity;
        this.uploadCallback = uploadCallback;
        this.nativeGet = nativeGet;
        this.swipeRefresh = swipeRefresh;
    }

    // The page's file input: its own chooser, with the camera offered beside it.
    public override bool OnShowFileChooser(WebView webView, IValueCallback filePathCallback, FileChooserParams fileChooserParams)
    {
        uploadCallback(FILECHOOSER_RESET, null);
        uploadCallback(FILECHOOSER_RESULTCODE, filePathCallback);
        MainActivity.mPendingUploadMessage = filePathCallback;

        // The camera writes to a new file named after the current second in the app's Pictures
        // folder, shared through the package's file provider; the file and its URI are kept in
        // static fields of App and MainActivity.
        App._dir = activity.GetExternalFilesDir(Android.OS.Environment.DirectoryPictures);
        App._file = new Java.IO.File(App._dir, $"photo_{DateTime.Now:yyyyMMdd_HHmmss}.jpg");
        MainActivity.mCameraPhotoPath = FileProvider.GetUriForFile(activity, activity.PackageName + ".fileprovider", App._file);
        var cameraIntent = new Intent(MediaStore.ActionImageCapture);
        cameraIntent.PutExtra(MediaStore.ExtraOutput, MainActivity.mCameraPhotoPath);

        var chooser = Intent.CreateChooser(fileChooserParams.CreateIntent(), "");
        chooser.PutExtra(Intent.ExtraInitialIntents, new IParcelable[] { cameraIntent });
        activity.StartActivityForResult(chooser, MainActivity.REQUESTCODE_FileChooser);
        // Returning true tells WebView that this code will answer the callback, so the chooser's
        // result has to reach it.
        return true;
    }

    public override void OnShowCustomView(View view, ICustomViewCallback callback)
    {
        customView = view;
        nativeGet.AddView(view);
        nativeGet.Visibility = ViewStates.Visible;
        swipeRefresh.Visibility = ViewStates.Gone;
    }

    public override void OnHideCustomView()
    {
        nativeGet.RemoveView(customView);
        customView = null;
        nativeGet.Visibility = ViewStates.Gone;
        swipeRefresh.Visibility = ViewStates.Visible;
    }
}
