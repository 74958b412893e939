/*
 * Hosts a web application inside a single WebView activity and connects it to native features:
 * push notification setup, biometric unlock on resume, uploads from the share sheet, file
 * downloads, and results from the file chooser and QR scanner. OnCreate checks the URL
 * configuration, builds the WebView through InitialLoad, registers for a Firebase token and a
 * download-complete receiver, then passes any incoming share to HandleShares. The lifecycle
 * overrides keep currentState and BiometricInProgress current and tell the page through the
 * DoAppDisconnect and DoAppReconnect scripts; OnResume can start GetBiometricAuth. http links
 * whose host does not end with an entry of Constants.AppUrls open in an external browser, and
 * other links load in the WebView. Public static fields hold the pending upload callback, the
 * camera photo path and the last download ID, which OnActivityResult and Web_view_Download read or
 * set.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Common;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using AndroidX.SwipeRefreshLayout.Widget;
using Firebase.Messaging;
using Google.Android.Material.FloatingActionButton;
using BrivaVel.Service;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;

namespace BrivaVel;

/// <summary>
/// Single-top launch mode sends a new intent for a running instance to OnNewIntent instead of
/// creating a second activity, and orientation or screen-size changes do not recreate it, so the
/// WebView keeps its page. The intent filter accepts single and multiple shares of images, video,
/// application types and plain text, and HandleShares uploads them.
/// </summary>
[Activity(Label = "@string/app_name", Theme = "@style/MyTheme.Splash", MainLauncher = true, ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, LaunchMode = LaunchMode.SingleTop)]
[IntentFilter(
    new[] { Intent.ActionSend, Intent.ActionSendMultiple },
    Categories = new[] { Intent.CategoryDefault },
    DataMimeTypes = new[]
    {
        "image/*",
        "video/*",
        "application/*",
        "text/plain"
    })]
public class MainActivity : AndroidX.AppCompat.App.AppCompatActivity
{
    //--------------------------------------------------------------------------------------------------------------
    private static readonly string TAG = "X:" + typeof(MainActivity).Name;
    // Set from VersionTracking in OnCreate, together with cbuild, and appended as cversion/cbuild
    // query parameters to the start URL; both stay empty if tracking throws.
    public static string cversion = "";
    public static string cbuild = "";
    // Stays -1 until Web_view_Download enqueues a request, then holds the ID that
    // DownloadManager.Enqueue returned.
    public static long LastDownloadID = -1;

    private WebView web_view;
    private ProgressBar progressBar;
    private SwipeRefreshLayout mySwipeRefresh;

    public const int REQUESTCODE_QrScanner = 14;
    public const int REQUESTCODE_FileChooser = 15;
    // OnActivityResult uses this as a fallback when mUploadMessage is null, and clears it at the
    // end of every result.
    public static IValueCallback mPendingUploadMessage;
    // Assigned by the chrome client callback in InitialLoad. OnActivityResult hands the chosen
    // URIs to it, and any callback still set afterwards receives null so the page's chooser is
    // released.
    private IValueCallback mUploadMessage;
    // Used as the upload result only when the chooser returns neither clip data nor a data URI.
    public static Android.Net.Uri mCameraPhotoPath = null;


    // Records the last reported keyboard state so that KeyboardShow and KeyboardHide run only on a
    // transition, not on every layout pass.
    private bool KeyboardIsOpen;
    // Stops OnResume from starting a second prompt while one is showing; pause, stop and destroy
    // reset it.
    private bool BiometricInProgress;

    private ActivityState currentState = ActivityState.Started;
    // Registered at the end of OnCreate. The flag below lets OnDestroy unregister it only when
    // registration happened, because OnCreate can return early on a bad config.
    protected BroadcastReceiver onDownloadComplete = new DownloadBroadcastReceiver();
    private bool onDownloadCompleteRegistered;

    // Returns true only when the result is Success. A user-resolvable error shows a toast and
    // keeps the activity; any other error also closes it. OnCreate ignores the return value.
    public bool IsPlayServicesAvailable()
    {
        int resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this);
        if (resultCode != ConnectionResult.Success)
        {
            if (GoogleApiAvailability.Instance.IsUserResolvableError(resultCode))
            {
                Toast.MakeText(this, GoogleApiAvailability.Instance.GetErrorString(resultCode), ToastLength.Short).Show();
            }
            else
            {
                Toast.MakeText(this, "Notifications: This device is not supported", ToastLength.Short).Show();
                Finish();
            }
            return false;
        }
        else
        {
            return true;
        }
    }

    void CreateNotificationChannel()
    {
        if (Build.VERSION.SdkInt < BuildVersionCodes.O)
        {
            // Notification channels are new in API 26 (and not a part of the
            // support library). There is no need to create a notification
            // channel on older versions of Android.
            return;
        }

        // Uses the ID in Constants.CHANNEL_ID. Android treats creating a channel that already
        // exists as an update, so running this on every OnCreate is harmless.
        var channel = new NotificationChannel(Constants.CHANNEL_ID,
                                              "FCM Notifications",
                                              NotificationImportance.Default)
        {
            Description = "Firebase Cloud Messages appear in this channel"
        };

        var notificationManager = (NotificationManager)GetSystemService(
            Android.Content.Context.NotificationService);
        notificationManager.CreateNotificationChannel(channel);
    }


    // async void: the download receiver is registered only after the awaited HandleShares has
    // finished its uploads.
    protected override async void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        currentState = ActivityState.Created;

        // validate config
        if ((!Constants.MainUrl?.EndsWith("/") ?? false) || (!Constants.TenantSelectionUrl?.EndsWith("/") ?? false)
            || (Constants.MainUrl != null && Constants.TenantSelectionUrl != null))
        {
            // The config is rejected when a set URL lacks a trailing slash, or when both MainUrl
            // and TenantSelectionUrl are set. The activity then closes before any view or receiver
            // exists.
            Toast.MakeText(this, "Wrong urlconfig!", ToastLength.Long).Show();
            Finish();
            return;
        }

        // Replaces the splash theme with the main theme before InitialLoad sets the content view.
        SetTheme(Resource.Style.MyTheme_Main);
        Window.ClearFlags(WindowManagerFlags.Fullscreen);
        if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
        {
            Window.SetBackgroundDrawable(new ColorDrawable(Color.White));
            var systemBarColor = ContextCompat.GetColor(this, Resource.Color.colorPrimary);
            Window.SetStatusBarColor(new Color(systemBarColor));
        }

        // The fingerprint plugin needs the current activity to host its prompt.
        CrossFingerprint.SetCurrentActivityResolver(() => this);
        try
        {
            VersionTracking.Track();
            cversion = VersionTracking.CurrentVersion;
            cbuild = VersionTracking.CurrentBuild;
        }
        catch (Exception e) { Android.Util.Log.Error(TAG, "VersionTracking: " + e.Message + e.StackTrace); }


        // get url from prefs
        var defaulturl = Helper.GetUrlToLoad(true) + "&cversion=" + cversion + "&cbuild=" + cbuild;
        // A "rawopenurl" extra, such as one from a notification, replaces the default start URL.
        var openurl = this.Intent.GetStringExtra("rawopenurl") ?? defaulturl;
        if (openurl.StartsWith("http") && !Constants.AppUrls.Any(s => Android.Net.Uri.Parse(openurl).Host.ToLower().EndsWith(s)))
        {
            InitialLoad(defaulturl, savedInstanceState);
            LoadUrlInExternalApp(openurl);
        }
        else { InitialLoad(openurl, savedInstanceState); }

        IsPlayServicesAvailable();
        try
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu && ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.PostNotifications) != Permission.Granted)
            {
                // On Android 13 and later, notifications need this runtime permission, requested
                // here with code 101.
                ActivityCompat.RequestPermissions(this, new String[] { Android.Manifest.Permission.PostNotifications }, 101);
            }
            // this is the new for google services
            FirebaseMessaging.Instance?.GetToken()?.AddOnCompleteListener(new Service.MyFirebaseIIDService(this));
        }
        catch (Exception e) { Toast.MakeText(this, "Push-registration-failed: " + e.Message, ToastLength.Short).Show(); }
        CreateNotificationChannel();

        var contentView = Window.DecorView.FindViewById(Android.Resource.Id.Content);
        // Runs on every layout pass. With a root height of 2000 px and a visible bottom of 1400,
        // keypadHeight is 600, which exceeds 300 (15%), so the keyboard counts as open.
        contentView.ViewTreeObserver.GlobalLayout += (sender, args) =>
        {
            var r = new Rect();
            contentView.GetWindowVisibleDisplayFrame(r);
            int screenHeight = contentView.RootView.Height;
            int keypadHeight = screenHeight - r.Bottom;

            if (keypadHeight > screenHeight * 0.15)
            { // 0.15 ratio is perhaps enough to determine keypad height.                
                if (!KeyboardIsOpen) { KeyboardIsOpen = true; web_view?.EvaluateJavascript("KeyboardShow('android');", null); }
            }
            else
            {
                if (KeyboardIsOpen) { KeyboardIsOpen = false; web_view?.EvaluateJavascript("KeyboardHide('android');", null); }
            }
        };

        await HandleShares(this.Intent);

        if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu)
        {
            // Android 13 and later require an explicit exported flag when a receiver is registered
            // at runtime.
            RegisterReceiver(onDownloadComplete, new IntentFilter(DownloadManager.ActionDownloadComplete), ReceiverFlags.Exported);
        }
        else { RegisterReceiver(onDownloadComplete, new IntentFilter(DownloadManager.ActionDownloadComplete)); }
        onDownloadCompleteRegistered = true;
    }

    protected override void OnRestart()
    {
        base.OnRestart();
        currentState = ActivityState.Started;
    }

    protected override void OnPause()
    {
        base.OnPause();
        currentState = ActivityState.Paused;
        BiometricInProgress = false;
        // Tells the page that the app went to the background; OnResume sends the matching
        // reconnect.
        web_view.EvaluateJavascript("DoAppDisconnect();", null);
    }

    protected override void OnStart()
    {
        base.OnStart();
        currentState = ActivityState.Started;
    }

    protected override void OnStop()
    {
        base.OnStop();
        currentState = ActivityState.Stopped;
        BiometricInProgress = false;
    }

    // async void, so the biometric prompt starts after the base resume work and the reconnect
    // script.
    protected override async void OnResume()
    {
        base.OnResume();
        currentState = ActivityState.Resumed;
        web_view.EvaluateJavascript("DoAppReconnect();", null);

        // Prompts only when more than 2 seconds have passed since the last resume.
        // GetBiometricAuth also resets LastResume after a prompt, so the resume that follows the
        // prompt closing does not start another one.
        if (DateTime.Now.Subtract(LastResume) > new TimeSpan(0, 0, 2) && Preferences.Get("BiometricEnabled", "0") == "1" && !BiometricInProgress) { await GetBiometricAuth(); }
        LastResume = DateTime.Now;
        LastAction = DateTime.Now;
    }

    // Both start at MinValue, so the first resume always passes the 2-second check. LastAction is
    // the reference time for the fallback password expiry.
    DateTime LastResume = DateTime.MinValue;
    public DateTime LastAction = DateTime.MinValue;


    // With biometrics available, the WebView stays hidden until authentication succeeds. A failure
    // retries by recursion while the state is Created, Started or Resumed, so a pause or stop ends
    // the loop. Without biometrics, the fallback preferences decide between an expiry check and an
    // exit-only dialog.
    private async Task GetBiometricAuth()
    {
        // When enabled, both the availability check and the prompt accept the device's alternative
        // authentication as well as biometrics.
        bool allowAlt = Preferences.Get("BiometricFallbackEnabled", "0") == "1";
        if (await CrossFingerprint.Current.IsAvailableAsync(allowAlt))
        {
            var title = this.Resources.GetText(Resource.String.biometric_title);
            var reason = this.Resources.GetText(Resource.String.biometric_message);
            AuthenticationRequestConfiguration c = new(title, reason);
            c.AllowAlternativeAuthentication = allowAlt;

            BiometricInProgress = true;
            // Hides the page content while the prompt is showing.
            web_view.Visibility = ViewStates.Invisible;
            var authResult = await CrossFingerprint.Current.AuthenticateAsync(c);
            BiometricInProgress = false;
            // Keeps the OnResume that follows this prompt within its 2-second guard.
            LastResume = DateTime.Now;
            if (authResult.Authenticated)
            {
                web_view.Visibility = ViewStates.Visible;
            }
            else
            {
                if (currentState == ActivityState.Started || currentState == ActivityState.Resumed || currentState == ActivityState.Created)
                {
                    await GetBiometricAuth();
                }
            }
        }
        else
        {
            var Title = this.Resources.GetText(Resource.String.biometric_not_enabled) + " " + this.Resources.GetText(Resource.String.biometric_not_enabled_ext);
            var Message = this.Resources.GetText(Resource.String.biometric_fallback_pw_expired);

            if (Preferences.Get("BiometricFallbackPasswordExpireEnabled", "0") == "1")
            {
                int mins = 0;
                // If the stored value does not parse, mins stays 0, so any time after LastAction
                // counts as expired.
                int.TryParse(Preferences.Get("BiometricFallbackPasswordExpireTime", "0"), out mins);

                // With mins = 15, LastAction 10:00 and now 10:20, the limit of 10:15 has passed,
                // so the page is told to log out and a toast explains why.
                if (DateTime.Now > LastAction.AddMinutes(mins))
                {
                    web_view?.EvaluateJavascript("DoAutoLogout('android');", null);
                    Toast.MakeText(this, Message, ToastLength.Long).Show();
                }
                web_view.Visibility = ViewStates.Visible;
            }
            else
            {
                // Without the fallback option the page stays hidden, and the dialog's only button
                // closes the activity.
                web_view.Visibility = ViewStates.Invisible;
                Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(this);
                builder.SetMessage(Title);
                builder.SetPositiveButton(Resource.String.exitapp, (c, ev) => { Finish(); });
                builder.Create().Show();
            }
        }
    }

    // Handles only send actions that carry a MIME type. It opens the server's appsendto page for a
    // new GUID, then posts up to 20 clip items to /api/appsendto/{guid}/{i}/{itemCount} on a
    // worker thread. The first failing request ends the loop and shows its message in a toast on
    // the main thread.
    private async Task HandleShares(Android.Content.Intent intent)
    {
        string url = null;
        string guid;
        int itemCount = 0;
        if (Intent.ActionSend.Equals(intent.Action) || Intent.ActionSendMultiple.Equals(intent.Action))
        {

            if (intent.Type != null)
            {
                itemCount = intent.ClipData.ItemCount;
                // Items beyond the twentieth are neither counted in the URL nor uploaded.
                if (itemCount > 20) { itemCount = 20; }
                guid = Guid.NewGuid().ToString();
                url = new Uri(string.IsNullOrWhiteSpace(web_view.Url) ? Helper.GetUrlToLoad(false) : web_view.Url).GetLeftPart(UriPartial.Authority);
                // Loads the receiving page first, so it can wait for the items posted under the
                // same GUID.
                web_view.LoadUrl($"{url}/appsendto/{guid}?itemCount={itemCount}");

                await Task.Run(async () =>
                {
                    try
                    {
                        var client = new HttpClient();
                        // Sends the WebView's cookies for that origin so that the server links the
                        // uploads to the page's session.
                        var cookie = CookieManager.Instance.GetCookie(url);
                        client.DefaultRequestHeaders.Add("cookie", cookie);

                        for (int i = 0; i < itemCount; i++)
                        {
                            var file = intent.ClipData.GetItemAt(i);
                            // The extra text is read on every pass, so when it is present it is
                            // posted under each index i, before that index's file.
                            var txt = intent.Extras.GetString(Intent.ExtraText);
                            if (!string.IsNullOrWhiteSpace(txt))
                            {
                                string filename = "";
                                var textStreamContent = new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(txt));
                                textStreamContent.Headers.Add("Content-Type", "text/plain");
                                var postresponse = await client.PostAsync($"{url}/api/appsendto/{guid}/{i}/{itemCount}?filename={filename}", textStreamContent);
                                await postresponse.Content.ReadAsStringAsync();
                            }

                            // Skips items without a URI and URIs containing "BlockedFile" in any
                            // letter case.
                            if (file.Uri != null && !file.Uri.ToString().Contains("BlockedFile", StringComparison.InvariantCultureIgnoreCase))
                            {
                                string filename = "file";
                                if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                                {
                                    // On API 26 and later the display name column provides the
                                    // file name; otherwise, or when there is no column, the name
                                    // stays "file".
                                    var cursor = ContentResolver.Query(file.Uri, null, null, null);
                                    if (cursor != null)
                                    {
                                        cursor.MoveToFirst();
                                        var displayNameColumn = cursor.GetColumnIndex("_display_name");
                                        if (displayNameColumn >= 0) { filename = cursor.GetString(displayNameColumn); }
                                    }
                                }
                                var mime = ContentResolver.GetType(file.Uri);
                                var stream = ContentResolver.OpenInputStream(file.Uri);
                                using var memoryStream = new MemoryStream();
                                // Reads the whole item into memory before posting it, so the size
                                // of each upload is limited by memory.
                                stream.CopyTo(memoryStream);
                                var content = new ByteArrayContent(memoryStream.ToArray());
                                content.Headers.Add("Content-Type", mime);
                                var response = await client.PostAsync($"{url}/api/appsendto/{guid}/{i}/{itemCount}?filename={filename}", content);
                                await response.Content.ReadAsStringAsync();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MainThread.BeginInvokeOnMainThread(() => { Toast.MakeText(this, ex.Message, ToastLength.Short).Show(); });
                    }
                });
            }
        }
    }

    protected override void OnDestroy()
    {
        // Skipped when OnCreate returned before registering the receiver.
        if (onDownloadCompleteRegistered) { UnregisterReceiver(onDownloadComplete); }
        base.OnDestroy();
        currentState = ActivityState.Destroyed;
        BiometricInProgress = false;
    }

    // Reaches a running instance through single-top launch mode. It applies the same external-link
    // rule as OnCreate, loads in-app links through LoadUrl, then handles any share in the new
    // intent.
    protected override async void OnNewIntent(Intent intent)
    {
        base.OnNewIntent(intent);
        // get url from prefs
        var openurl = intent.GetStringExtra("rawopenurl");
        if (!string.IsNullOrWhiteSpace(openurl))
        {
            // Relative paths lose their leading slashes and are appended to the base URL:
            // "/orders/5" becomes base + "orders/5".
            if (!openurl.StartsWith("http", StringComparison.InvariantCultureIgnoreCase)) { openurl = Helper.GetUrlToLoad(false) + openurl.TrimStart('/'); }

            if (openurl.StartsWith("http") && !Constants.AppUrls.Any(s => Android.Net.Uri.Parse(openurl).Host.ToLower().EndsWith(s)))
            {
                LoadUrlInExternalApp(openurl);
            }
            else { LoadUrl(openurl); }
        }
        await HandleShares(intent);
    }


    // Builds the web layout and wires the WebView to its clients, to the JS bridge and to the
    // download and refresh handlers. It loads the URL only when there is no saved state, because
    // OnRestoreInstanceState restores the history in that case.
    private void InitialLoad(string urlToLoad, Bundle savedInstanceState)
    {
        if (!urlToLoad.StartsWith("http", StringComparison.InvariantCultureIgnoreCase)) { urlToLoad = Helper.GetUrlToLoad(false) + urlToLoad.TrimStart('/'); }

        SetContentView(Resource.Layout.activity_web);
        // FILECHOOSER_RESET answers any pending callback with null and clears it.
        // FILECHOOSER_RESULTCODE stores the new callback for OnActivityResult.
        var chromeClient = new LorritiaWebChromeClient(this, (resultcode, uploadMsg) =>
        {
            // Default value.
            if (resultcode == LorritiaWebChromeClient.FILECHOOSER_RESET)
            {
                if (mUploadMessage != null)
                {
                    mUploadMessage.OnReceiveValue(null);
                    mUploadMessage = null;
                }

                return;
            }

            if (resultcode == LorritiaWebChromeClient.FILECHOOSER_RESULTCODE) { mUploadMessage = uploadMsg; }

        }, FindViewById<LinearLayout>(Resource.Id.native_get), FindViewById<SwipeRefreshLayout>(Resource.Id.swiperefresh));

        //Binds the names of the Views we created to variables so we can make full use of them        
        progressBar = FindViewById<ProgressBar>(Resource.Id.main_progressbar);
        // Reassigned on each call, including after ShowErrorPage replaced the layout.
        web_view = FindViewById<WebView>(Resource.Id.webout);

        //Section is pretty self explanitory. We are just setting up the WebView.
        web_view.Settings.JavaScriptEnabled = true;
        web_view.Settings.JavaScriptCanOpenWindowsAutomatically = true;
        web_view.Settings.DomStorageEnabled = true;
        web_view.Settings.AllowContentAccess = true;

        web_view.Settings.AllowFileAccess = true;

        web_view.Settings.CacheMode = CacheModes.Normal;

        var client = new LorritiaWebViewClient(this, ShowErrorPage, progressBar);
        // Passes the default user agent string to the client before the client is attached.
        client.SetUA(web_view.Settings.UserAgentString);
        //We create and set Webview clients that are in charge of controlling navigation, errors, and progress dialog.
        web_view.SetWebViewClient(client);
        web_view.SetWebChromeClient(chromeClient);
        // Page scripts reach the native bridge under the name "JSCS".
        web_view.AddJavascriptInterface(new LorritiaJSInterface(this, progressBar), "JSCS");
        //Finally we load our URL.

        if (savedInstanceState == null) { LoadUrl(urlToLoad); }

        // Sends WebView downloads to Web_view_Download and the system DownloadManager.
        web_view.Download += Web_view_Download;

        if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop) { CookieManager.Instance.SetAcceptThirdPartyCookies(web_view, true); }
        else { CookieManager.Instance.SetAcceptCookie(true); }

        mySwipeRefresh = FindViewById<SwipeRefreshLayout>(Resource.Id.swiperefresh);
        // Reloads the current URL through LoadUrl, so the token is merged again. The spinner stops
        // right away instead of waiting for the page.
        mySwipeRefresh.Refresh += (sender, e) => { LoadUrl(web_view.Url); mySwipeRefresh.Refreshing = false; };
    }

    // Needs InitialLoad to have run first, because mySwipeRefresh is assigned there.
    public void SetSwipeRefreshEnabled(bool onoff)
    {
        this.mySwipeRefresh.Enabled = onoff;
    }

    // Merges the token through Helper before loading. The share page and the long-press reset call
    // web_view.LoadUrl directly without this step.
    private void LoadUrl(string url)
    {
        url = Helper.MergeUrlWithToken(this, url, false);
        web_view.LoadUrl(url);
    }

    private bool hasWritePermissions()
    {
        return ContextCompat.CheckSelfPermission(BaseContext, Android.Manifest.Permission.WriteExternalStorage)
                == Permission.Granted;
    }


    private bool hasReadPermissions()
    {
        return ContextCompat.CheckSelfPermission(BaseContext, Android.Manifest.Permission.ReadExternalStorage)
                == Permission.Granted;
    }


    //Section is pretty self explanitory. We are just setting up the WebView.
    private void Web_view_Download(object sender, Android.Webkit.DownloadEventArgs e)
    {
        // From Android 13 on, the storage write permission is not checked and downloads go ahead.
        var downloadGranted = hasWritePermissions() || Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu;
        if (!downloadGranted)
        {
            string[] permissionRequested = { Android.Manifest.Permission.WriteExternalStorage };
            // Only asks for the permission; this download does not start, and the user has to
            // start it again.
            ActivityCompat.RequestPermissions(this, permissionRequested, 1);
        }
        else
        {
            string url = e.Url;
            DownloadManager.Request request = new DownloadManager.Request(Android.Net.Uri.Parse(url));
            if (Build.VERSION.SdkInt < BuildVersionCodes.Q) { request.AllowScanningByMediaScanner(); }
            request.SetMimeType(e.Mimetype);
            string cookie = CookieManager.Instance.GetCookie(url);
            request.AddRequestHeader("cookie", cookie);
            request.AddRequestHeader("User-Agent", e.UserAgent);

            string filename = URLUtil.GuessFileName(e.Url, e.ContentDisposition, e.Mimetype);
            string title = filename;
            // Cuts the guessed name at its first ';': "report.pdf;x" becomes "report.pdf", which
            // serves as both title and target file name.
            if (filename.Contains(";")) { title = filename.Substring(0, filename.IndexOf(";")); }

            request.SetTitle(title);
            request.SetDestinationInExternalPublicDir(Android.OS.Environment.DirectoryDownloads, title);
            request.SetNotificationVisibility(DownloadVisibility.VisibleNotifyCompleted);

            // The download-complete receiver can compare this ID with the finished download.
            LastDownloadID = ((DownloadManager)this.GetSystemService(Context.DownloadService)).Enqueue(request);
        }

        // Hide the progress bar when download pick permission has been returned
        this.progressBar.Visibility = ViewStates.Invisible;
    }


    //Our method for showing the downloads using our view
    public void showDownload(View view)
    {
        // Opens the system's list of downloads; the View parameter matches a layout onClick
        // handler.
        var i = new Intent();
        i.SetAction(DownloadManager.ActionViewDownloads);
        this.StartActivity(i);
    }

    //We show this view when we receive an error in our webview
    private void ShowErrorPage()
    {
        // Swaps in the error layout. The FAB rebuilds the web layout through FabOnClick.
        SetContentView(Resource.Layout.activity_main);
        FindViewById<FloatingActionButton>(Resource.Id.fab).Click += FabOnClick;
    }

    // For file-chooser results, multi-select clip data comes first, then a single data URI, then
    // the camera photo path; the first that applies is used. QR results load the scanned link. At
    // the end, any callback still pending receives null.
    protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
    {
        if (MainActivity.REQUESTCODE_FileChooser == requestCode && resultCode == Result.Ok)
        {
            if (mUploadMessage == null) mUploadMessage = mPendingUploadMessage;
            if (mUploadMessage != null)
            {
                if (data?.ClipData != null && data.ClipData.ItemCount > 0)
                {
                    var uriList = new List<Android.Net.Uri>();
                    for (int i = 0; i < data.ClipData.ItemCount; i++)
                    {
                        var item = data.ClipData.GetItemAt(i);
                        if (item.Uri != null) { uriList.Add(item.Uri); }
                    }
                    var uris = uriList.ToArray();
                    // The WebView expects an array of URIs, boxed here as a Java object.
                    mUploadMessage.OnReceiveValue((Java.Lang.Object)uris);
                    mUploadMessage = null;
                    mCameraPhotoPath = null;
                }

                else if (data?.Data != null)
                {
                    // Lets the platform turn a single-item result into the expected URI array.
                    mUploadMessage.OnReceiveValue((Java.Lang.Object)WebChromeClient.FileChooserParams.ParseResult((int)resultCode, data));
                    mUploadMessage = null;
                }

                else if (mCameraPhotoPath != null)
                {
                    var uris = new Android.Net.Uri[] { mCameraPhotoPath };
                    mUploadMessage.OnReceiveValue((Java.Lang.Object)uris);
                    mUploadMessage = null;
                    mCameraPhotoPath = null;
                }
            }
        }
        if (MainActivity.REQUESTCODE_QrScanner == requestCode && resultCode == Result.Ok)
        {
            // Reads the scanner's "scaneddata" extra; only values starting with http are loaded,
            // with the token merged.
            var scanneddata = data.GetStringExtra("scaneddata");
            if (!string.IsNullOrWhiteSpace(scanneddata) && scanneddata.StartsWith("http"))
            {
                string url = Helper.MergeUrlWithToken(this, scanneddata, false);
                web_view.LoadUrl(url);
            }
        }

        // Cancelled or unmatched results still answer the callback with null, because the WebView
        // offers no new chooser while one is still unanswered.
        mUploadMessage?.OnReceiveValue(null);
        mPendingUploadMessage = mUploadMessage = null;
    }

    // Back-Button handling

    public override bool OnKeyUp(Keycode keyCode, KeyEvent e)
    {
        // Check if the key event was the Back button and if there's history
        if (keyCode == Keycode.Back && web_view.CanGoBack() && !e.IsCanceled)
        {
            // Back moves through the WebView history before it leaves the page.
            web_view.GoBack();
            return true;
        }
        // If it wasn't the Back key or there's no web page history, bubble up to the default
        // system behavior - usually exiting the activity
        else if (keyCode == Keycode.Back && !web_view.CanGoBack() && !e.IsCanceled)
        {
            // With no history left, back moves the task to the background instead of finishing, so
            // the activity and page stay alive.
            MoveTaskToBack(true);
            return true;
        }

        return base.OnKeyDown(keyCode, e);
    }

    public override bool OnCreateOptionsMenu(IMenu menu)
    {
        // Returns true without adding items, so the menu is empty.
        return true;
    }

    public override bool OnOptionsItemSelected(IMenuItem item)
    {
        return base.OnOptionsItemSelected(item);
    }

    private void FabOnClick(object sender, EventArgs eventArgs)
    {
        SetContentView(Resource.Layout.activity_web);
        // A null bundle makes InitialLoad load the default start URL.
        InitialLoad(Helper.GetUrlToLoad(true), null);
    }

    protected override void OnSaveInstanceState(Bundle outState)
    {
        base.OnSaveInstanceState(outState);
        // Saves the WebView history; restored below, and InitialLoad skips its first load when a
        // bundle exists.
        web_view?.SaveState(outState);
    }

    protected override void OnRestoreInstanceState(Bundle savedInstanceState)
    {
        base.OnRestoreInstanceState(savedInstanceState);
        web_view?.RestoreState(savedInstanceState);
    }


    public void LoadUrlInExternalApp(string url)
    {
        // Opens through the MAUI Browser; if this call throws, an ACTION_VIEW intent for the same
        // URL is started instead.
        try { Browser.OpenAsync(url).ConfigureAwait(false); }
        catch (Exception ex) { Intent intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(url)); this.StartActivity(intent); }
    }


    // Long-pressing back removes the stored last URL from both SecureStorage and Preferences,
    // ignoring errors in either, and loads the start URL with the version parameters.
    public override bool OnKeyLongPress([Android.Runtime.GeneratedEnum] Keycode keyCode, KeyEvent e)
    {
        if (keyCode == Keycode.Back)
        {
            try { SecureStorage.Default.Remove(Constants.SecureStorage_LastUrlKey); } catch { }
            try { Preferences.Default.Remove(Constants.SecureStorage_LastUrlKey); } catch { }

            string url = Helper.GetUrlToLoad(true) + "&cversion=" + cversion + "&cbuild=" + cbuild;
            web_view.LoadUrl(url);
            return true;
        }

        return base.OnKeyLongPress(keyCode, e);
    }
}

/// <summary>
/// Set by the lifecycle overrides; GetBiometricAuth retries a failed prompt only in Created,
/// Started or Resumed.
/// </summary>
public enum ActivityState
{
    Created,
    Started,
    Resumed,
    Paused,
    Stopped,
    Destroyed,
}

/// <summary>
/// Static holders for a file, a directory and a bitmap, shared across the process through this
/// class.
/// </summary>
public static class App
{
    public static Java.IO.File _file;
    public static Java.IO.File _dir;
    public static Bitmap bitmap;
}
