/*
 * Drives the app end to end through the Stubs Device. Each test resets the device, points
 * Constants at its own Server on a free loopback port and launches MainActivity. It then asserts
 * on the device log, the page URL, the notifications shown or the requests that server recorded.
 * Constants, the Device and MyFirebaseMessagingService.overwriteNotificationIconColor are static
 * and shared, so the assembly turns off test parallelization and the constructor sets them again
 * before every test. Small helpers build launch intents, call the page's JSCS bridge, count log
 * lines and wait for requests that arrive on the server's own task.
 */
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using AndroidX.SwipeRefreshLayout.Widget;
using BrivaVel;
using BrivaVel.Service;
using Microsoft.Maui.Storage;
using Stubs;
using Xunit;
using Data = System.Collections.Generic.Dictionary<string, string>;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// What a person does with the app, against a tenant on this machine.
public class AppTests : IDisposable
{
	/// <summary>
	/// Adds the local server's host to the app hosts so its pages stay in the WebView; the tests
	/// still expect 127.0.0.1.example.org, which only begins with that host, to open in the
	/// browser.
	/// </summary>
	static readonly string[] AppUrls = [.. Constants.AppUrls, "127.0.0.1"];
	/// <summary>
	/// xUnit builds a new class instance for every test, so each test gets its own listener on a
	/// fresh port and closes it in Dispose.
	/// </summary>
	readonly Server server = new(Server.FreePort());

	public AppTests()
	{
		// Points the app at this test's server and clears the tenant selection URL; these fields
		// are static, so every test sets them again.
		Device.Reset();
		(Constants.MainUrl, Constants.TenantSelectionUrl, Constants.AppUrls) = (server.Url, null, AppUrls);
		// The bridge test leaves a color in this static field; clearing it makes notification
		// colors depend on the push data alone.
		MyFirebaseMessagingService.overwriteNotificationIconColor = null;
	}

	public void Dispose() => server.Dispose();

	/// <summary>
	/// Builds an intent for MainActivity; a null action is a plain launch, while the share tests
	/// pass ActionSend or ActionSendMultiple.
	/// </summary>
	static Intent App(string action = null) => new Intent(null, typeof(MainActivity)).SetAction(action);
	static void Start(Intent intent = null) => Device.Launch(intent ?? App());
	static string Url => Device.Page.Url;
	/// <summary>
	/// Calls a method of the page's JSCS bridge the way page script would, with the given
	/// arguments.
	/// </summary>
	static void Js(string method, params object[] args) => Device.Bridge("JSCS", method, args);
	static int Count(string prefix) => Device.Log.Count(l => l.StartsWith(prefix));
	static T View<T>(int id) where T : View => Device.Current.FindViewById<T>(id);
	/// <summary>
	/// Requests arrive on the server's task, so the list is read under the same lock the server
	/// takes when adding; after 10 seconds without a match this returns false and the Assert.True
	/// around it fails.
	/// </summary>
	bool Posted(Func<Server.Request, bool> match) => SpinWait.SpinUntil(() => { lock (server.Requests) { return server.Requests.Any(match); } }, 10000);

	[Fact]
	public void Start_OpensTenantWithVersion_WrongConfigFinishes()
	{
		// The rawopenurl extra is expected to open in the browser, and then the tenant page loads
		// tagged with isapp=android, version 1.0 and build 1.
		Start(App().PutExtra("rawopenurl", "https://127.0.0.1.example.org/"));
		Assert.Contains("browser: https://127.0.0.1.example.org/", Device.Log);
		Assert.Equal("page: " + server.Url + "?isapp=android&cversion=1.0&cbuild=1", Device.Log[^1]);
		// The first load carries no pushtoken; after a pull-to-refresh the URL must end with the
		// device token.
		Device.Pull();
		Assert.EndsWith("&pushtoken=" + Device.Token, Url);

		Device.Reset();
		// Without the trailing slash the app is expected to show the wrong-config toast and finish
		// without loading any page.
		Constants.MainUrl = server.Url.TrimEnd('/');
		Start();
		Assert.Equal(["activity started: MainActivity", "toast: Wrong urlconfig!", "MainActivity finished"], Device.Log);
	}

	[Fact]
	public void Links_OutsideHostInBrowser_AppHostInWebView()
	{
		Start();
		// An absolute link to a foreign host goes to the browser; the relative /next resolves
		// against the server URL, giving server.Url + "next".
		Device.FollowLink("https://127.0.0.1.example.org/info");
		Device.FollowLink("/next");
		Assert.Contains("browser: https://127.0.0.1.example.org/info", Device.Log);
		Assert.Equal(server.Url + "next", Url);
	}

	[Fact]
	public void ErrorPage_WithoutServer_ButtonLoadsStartUrl()
	{
		// Nothing listens on this free port yet, so the load fails and the error screen
		// activity_main is the last thing shown.
		var port = Server.FreePort();
		Constants.MainUrl = $"http://127.0.0.1:{port}/";
		Start();
		Assert.Equal("screen: activity_main", Device.Log[^1]);

		// A server now answers on the same port; the floating button reloads the start URL, which
		// this time carries a pushtoken.
		using var back = new Server(port);
		Device.Click(Resource.Id.fab);
		Assert.StartsWith(back.Url + "?isapp=android&pushtoken=", Url);
	}

	[Fact]
	public void Tenant_RememberedByPage_ForgottenByLongPressBack()
	{
		using var tenant = new Server(Server.FreePort());
		Start();
		// The page stores a tenant URL under the last-URL key; after the activity is destroyed and
		// started again, that tenant opens instead of MainUrl.
		Js("SetPreference", Constants.SecureStorage_LastUrlKey, tenant.Url);
		Device.Destroy();
		Start();
		Assert.StartsWith(tenant.Url + "?isapp=android&cversion=1.0", Url);

		// A long press on Back forgets the remembered tenant and returns to MainUrl with version
		// and build.
		Device.Key(Keycode.Back, longPress: true);
		Assert.Equal(server.Url + "?isapp=android&cversion=1.0&cbuild=1", Url);
	}

	[Fact]
	public void Notification_ShownAndTapped_OpensItsUrl()
	{
		Start();
		// The relative openurl resolves against the server URL, and the tap loads it with the
		// token appended: /invoices/7 becomes server.Url + "invoices/7?pushtoken=" + token.
		Device.Push(new Data { ["title"] = "Invoice", ["body"] = "Paid", ["openurl"] = "/invoices/7" });
		var (id, notification) = Device.Notifications.Single();
		Assert.Equal(("Invoice", "Paid", Constants.CHANNEL_ID), (notification.Title, notification.Text, notification.ChannelId));
		Device.TapNotification(id);
		Assert.Equal(server.Url + "invoices/7?pushtoken=" + Device.Token, Url);

		// A foreign absolute openurl opens in the browser instead of the WebView.
		Device.Push(new Data { ["openurl"] = "https://127.0.0.1.example.org/news" });
		Device.TapNotification(Device.Notifications.Keys.Single());
		Assert.Equal("browser: https://127.0.0.1.example.org/news", Device.Log[^1]);
	}

	[Fact]
	public void Notification_DataRules()
	{
		Start();
		// One push sets every option: issilent picks the silent channel, showbadges the number and
		// setnotificationid the id. Iconcolor #00FF00 becomes opaque ARGB 0xFF00FF00, and imageurl
		// is fetched from the server as the big picture.
		Device.Push(new Data { ["issilent"] = "1", ["showbadges"] = "5", ["setnotificationid"] = "42", ["iconcolor"] = "#00FF00", ["cacheKey"] = "k", ["imageurl"] = server.Url + "a.png" });
		var silent = Device.Notifications[42];
		Assert.Equal((Constants.CHANNEL_ID + "silent", 5, unchecked((int)0xFF00FF00), true), (silent.ChannelId, silent.Number, silent.Color, silent.BigPicture != null));

		// A badge count that is not a number gives 0, and showbadges -1 for an existing id removes
		// that notification.
		Device.Push(new Data { ["showbadges"] = "many", ["setnotificationid"] = "43" });
		Assert.Equal(0, Device.Notifications[43].Number);
		Device.Push(new Data { ["showbadges"] = "-1", ["setnotificationid"] = "42" });
		Assert.False(Device.Notifications.ContainsKey(42));
	}

	[Fact]
	public void Share_TextAndFiles_PostedToTheTenant()
	{
		Start();
		// Shares text and two files at once; each file holds its own name, so every posted body
		// can be matched to its file.
		var share = App(Intent.ActionSendMultiple).SetType("*/*").PutExtra(Intent.ExtraText, "hello");
		var files = new[] { "notes.txt", "photo.png" }.Select(name => Path.Combine(Device.Storage, name)).ToArray();
		Array.ForEach(files, file => File.WriteAllText(file, Path.GetFileName(file)));
		share.ClipData = new ClipData(files.Select(file => new ClipData.Item(Android.Net.Uri.Parse("file://" + file))).ToArray());
		Start(share);
		// The app is expected to open appsendto/{guid}; the guid is the last path segment before
		// the query.
		var guid = Url.Split('/')[^1].Split('?')[0];
		Assert.Equal(server.Url + $"appsendto/{guid}?itemCount=2", Url);
		// Each item is posted to /api/appsendto/{guid}/{index}/{count} with its file name, a
		// content type from its extension and the session cookie the server set on the first page
		// load.
		Assert.True(Posted(p => p.Url == $"/api/appsendto/{guid}/0/2?filename=notes.txt" && p.Type == "text/plain" && p.Body == "notes.txt" && p.Cookie == "session=s1"));
		Assert.True(Posted(p => p.Url == $"/api/appsendto/{guid}/1/2?filename=photo.png" && p.Type == "image/png"));

		var text = App(Intent.ActionSend).SetType("text/plain").PutExtra(Intent.ExtraText, "just tëxt");
		// A ClipData item without a Uri leaves only the text, which is posted as the single item
		// with an empty filename; the ë checks that the body arrives unchanged.
		text.ClipData = new ClipData(new ClipData.Item(null));
		Start(text);
		Assert.True(Posted(p => p.Body == "just tëxt" && p.Type == "text/plain" && p.Url.EndsWith("/0/1?filename=")));
	}

	[Fact]
	public void Upload_PickedFilesCameraPhotoOrCancel_ReachThePage()
	{
		Start();
		// A file input opens a chooser; an OK result with ClipData uploads each Uri in order.
		Device.FileInput();
		Assert.Equal("activity started: android.intent.action.CHOOSER", Device.Log[^1]);
		Device.Result(Result.Ok, new Intent { ClipData = new(new(Android.Net.Uri.Parse("file:///a.pdf")), new(Android.Net.Uri.Parse("file:///b.pdf"))) });
		Assert.Equal("upload: file:///a.pdf, file:///b.pdf", Device.Log[^1]);

		Device.FileInput();
		// An OK result with no data is taken as a camera photo, handed over as a FileProvider
		// content Uri under the pictures path.
		Device.Result(Result.Ok, null);
		Assert.StartsWith("upload: content://net.lorritia.brivavel.fileprovider/pictures/photo_", Device.Log[^1]);

		Device.FileInput();
		// Cancelling still completes the upload, with null.
		Device.Result(Result.Canceled, null);
		Assert.Equal("upload: null", Device.Log[^1]);
	}

	[Fact]
	public void FullScreen_ShownInNativeGet_AndBack()
	{
		Start();
		// Full screen is expected to move one view into native_get and hide the swipe layout;
		// leaving it empties native_get and shows the swipe layout again.
		var (nativeGet, swipe) = (View<LinearLayout>(Resource.Id.native_get), View<SwipeRefreshLayout>(Resource.Id.swiperefresh));
		Device.FullScreen(true);
		Assert.Equal((1, ViewStates.Visible, ViewStates.Gone), (nativeGet.Children.Count, nativeGet.Visibility, swipe.Visibility));
		Device.FullScreen(false);
		Assert.Equal((0, ViewStates.Gone, ViewStates.Visible), (nativeGet.Children.Count, nativeGet.Visibility, swipe.Visibility));
	}

	[Fact]
	public void QrScan_UrlOpensInWebView_NoCodeShowsToast()
	{
		Start();
		Js("ScanQrCode");
		// Renders a real QR code for server.Url + "scanned" with ZXing to serve as the camera
		// result.
		var qr = new ZXing.BarcodeWriterPixelData { Format = ZXing.BarcodeFormat.QR_CODE, Options = new() { Width = 200, Height = 200 } }.Write(server.Url + "scanned");
		var argb = new int[qr.Width * qr.Height];
		// ZXing's pixel data holds four bytes per pixel, so Pixels.Length is 4 × Width × Height
		// and the byte copy fills argb exactly, one int per pixel.
		Buffer.BlockCopy(qr.Pixels, 0, argb, 0, qr.Pixels.Length);
		Device.Result(Result.Ok, new Intent().PutExtra("data", Device.Picture(argb, qr.Width, qr.Height)));
		Assert.Equal(server.Url + "scanned?pushtoken=" + Device.Token, Url);

		Js("ScanQrCode");
		// A blank 10-by-10 picture holds no code, so the scanner shows a toast and finishes, and
		// the page URL stays as before.
		Device.Result(Result.Ok, new Intent().PutExtra("data", Device.Picture(new int[100], 10, 10)));
		Assert.Equal(["toast: No QR code found", "QrScannerActivity finished"], Device.Log[^2..]);
		Assert.Equal(server.Url + "scanned?pushtoken=" + Device.Token, Url);
	}

	[Fact]
	public void Download_SavedWithCookieAndAgent_ToastForItsIdOnly()
	{
		Start();
		// The server marks .pdf as an attachment, so following this link downloads report.pdf into
		// Download instead of showing it.
		Device.FollowLink("/files/report.pdf");
		Assert.True(Device.WaitFor("toast: Download complete"));
		Assert.Equal("content of /files/report.pdf", File.ReadAllText(Path.Combine(Device.Storage, "Download", "report.pdf")));
		// The download request carries the WebView's session cookie and a user agent ending in "
		// isapp=android".
		Assert.True(Posted(r => r.Url == "/files/report.pdf" && r.Cookie == "session=s1" && r.Agent.EndsWith(" isapp=android")));

		// A completion broadcast for an id the app did not start must not show a toast again, so
		// the count stays at 1.
		Device.Broadcast(new Intent(DownloadManager.ActionDownloadComplete).PutExtra(DownloadManager.ExtraDownloadId, 9999L));
		Assert.Equal(1, Count("toast: Download complete"));
	}

	[Fact]
	public void BiometricLock_HidesPageUntilAccepted_ElseLogoutOrExit()
	{
		Start();
		// Once the page turns biometrics on, a restart prompts for them; a failed touch keeps the
		// page invisible and prompts once more, for two prompts in all.
		Js("SetPreference", "BiometricEnabled", "1");
		Device.Destroy();
		Start();
		Device.TouchSensor(false);
		Assert.Equal((ViewStates.Invisible, 2), (Device.Page.Visibility, Count("biometric prompt: Unlock BrivaVel")));
		Device.TouchSensor(true);
		Assert.Equal(ViewStates.Visible, Device.Page.Visibility);

		// Without biometrics available and with fallback expiry on, the app logs the user out
		// through the page's DoAutoLogout.
		Device.Biometrics = false;
		Js("SetPreference", "BiometricFallbackPasswordExpireEnabled", "1");
		Device.Destroy();
		Start();
		Assert.Contains("js: DoAutoLogout('android');", Device.Log);

		// With fallback expiry off, the app shows a dialog over the hidden page instead, and the
		// dialog's button finishes the activity.
		Js("SetPreference", "BiometricFallbackPasswordExpireEnabled", "0");
		Device.Destroy();
		Start();
		Assert.Equal((ViewStates.Invisible, 1), (Device.Page.Visibility, Count("dialog: Biometric unlock is not set up.")));
		Device.TapDialogButton();
		Assert.Equal("MainActivity finished", Device.Log[^1]);
	}

	[Fact]
	public void AppState_LifecycleKeyboardBackRefreshAndRestore()
	{
		Start();
		Device.Background();
		Device.Foreground();
		Device.Keyboard(true);
		Device.Keyboard(false);
		// The first DoAppReconnect comes from the start itself; going to the background and back
		// then adds a disconnect and another reconnect.
		Assert.Equal(["js: DoAppReconnect();", "js: DoAppDisconnect();", "js: DoAppReconnect();", "js: KeyboardShow('android');", "js: KeyboardHide('android');"], Device.Log.Where(l => l.StartsWith("js:")));

		var start = Url;
		Device.FollowLink("/second");
		// Back first goes back in the WebView history; at the start page a second Back moves the
		// app to the background instead of finishing it.
		Device.Key(Keycode.Back);
		Assert.Equal(start, Url);
		Device.Key(Keycode.Back);
		Assert.Equal("app moved to the background", Device.Log[^1]);
		// A pull after that reloads the start page.
		Device.Pull();
		Assert.StartsWith("page: " + start, Device.Log[^1]);

		Device.FollowLink("/second");
		// Recreating the activity is expected to restore both the page and its back history.
		Device.Recreate();
		Assert.Equal((server.Url + "second", true), (Url, Device.Page.CanGoBack()));
	}

	[Fact]
	public void Bridge_SetsRefreshProgressBarAndIconColor()
	{
		Start();
		// Turning swipe refresh off disables the layout, so the pull fires no refresh and no page
		// load is logged.
		Js("SetSwipeRefreshEnabled", false);
		var pages = Count("page:");
		Device.Pull();
		Assert.Equal(pages, Count("page:"));

		Js("SetProgressBarVisible", true);
		Assert.Equal(ViewStates.Visible, View<ProgressBar>(Resource.Id.main_progressbar).Visibility);
		Js("SetProgressBarVisible", false);
		// Hiding uses Invisible, not Gone, so the bar keeps its space in the layout.
		Assert.Equal(ViewStates.Invisible, View<ProgressBar>(Resource.Id.main_progressbar).Visibility);

		// A color set by the page applies to later notifications that bring no iconcolor: #FF0000
		// gives 0xFFFF0000.
		Js("SetNotificationIconColor", "#FF0000");
		Device.Push(new Data { ["title"] = "red" });
		Assert.Equal(unchecked((int)0xFFFF0000), Device.Notifications.Values.Single().Color);
	}

	[Fact]
	public void Helper_UrlToLoadAndTokenMerging()
	{
		(Constants.MainUrl, Constants.TenantSelectionUrl) = (null, "https://select.lorritia.net/");
		// With no MainUrl the start URL is the tenant selection page, tagged only with
		// isapp=android.
		Assert.Equal("https://select.lorritia.net/?isapp=android", Helper.GetUrlToLoad(true));

		// Calls the helper with no context and an optional force flag.
		string Merge(string url, bool force = false) => Helper.MergeUrlWithToken(null, url, force);
		// No push token is stored yet, so even a forced merge leaves the URL unchanged.
		Assert.Equal("https://t.lorritia.net/", Merge("https://t.lorritia.net/", true));
		Preferences.Set("pushtoken", "tok");
		// With the token set to tok, an app-host URL gets it after its existing query and an
		// existing pushtoken is kept. A host that only begins with the app host is left unchanged,
		// while force adds the token even to a foreign host.
		Assert.Equal(["https://t.lorritia.net/?a=1&pushtoken=tok", "https://t.lorritia.net/?pushtoken=old", "https://t.lorritia.net.example.org/", "https://example.org/?pushtoken=tok"],
			[Merge("https://t.lorritia.net/?a=1"), Merge("https://t.lorritia.net/?pushtoken=old"), Merge("https://t.lorritia.net.example.org/"), Merge("https://example.org/", true)]);
	}
}
