// Host side of the stand-in Android device: what the launcher, the person holding the phone and
// Android's services do to the app. It prints what a person would see and keeps it in Log.
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Webkit;
using AndroidX.SwipeRefreshLayout.Widget;
using Firebase.Messaging;
using Java.Interop;
using Plugin.Fingerprint.Abstractions;

namespace Stubs;

public static class Device
{
	public static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
	public static readonly string Storage = Directory.CreateTempSubdirectory("device").FullName;
	public static readonly string Token = Guid.NewGuid().ToString("N");
	public static readonly List<string> Log = new();
	internal static readonly List<Activity> Activities = new();
	public static readonly Dictionary<int, Notification> Notifications = new();
	public static bool Biometrics = true, KeyboardOpen;
	internal static readonly HttpClient Http = new(new HttpClientHandler { UseCookies = false });
	internal static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context)> Receivers = new();
	internal static AlertDialog Dialog;
	internal static TaskCompletionSource<FingerprintAuthenticationResult> Sensor;
	static readonly Queue<Action> looper = new();
	static (Activity Activity, int RequestCode) waiting;
	static Assembly app;

	public static Activity Current => Activities.LastOrDefault();
	public static WebView Page => Activities.SelectMany(a => a.Views).OfType<WebView>().Last();
	internal static XElement Manifest => XDocument.Load(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml")).Root;
	internal static string Res(string path) => Path.Combine(AppContext.BaseDirectory, "Resources", path);

	public static void Print(string line) { lock (Log) { Log.Add(line); } Console.WriteLine(line); }

	public static bool WaitFor(string line) => SpinWait.SpinUntil(() => { lock (Log) { return Log.Contains(line); } }, 10000);

	public static void Reset()
	{
		lock (Log) { Log.Clear(); }
		Activities.Clear(); Notifications.Clear(); Receivers.Clear(); looper.Clear();
		Microsoft.Maui.Storage.Preferences.Values.Clear();
		CookieManager.Instance = new();
		(Biometrics, KeyboardOpen, Dialog) = (true, false, null);
	}

	// The main thread's queue: what the app posts runs once the event in hand is done.
	internal static void Post(Action action) => looper.Enqueue(action);

	static void Handle(Action action) { action(); while (looper.TryDequeue(out var posted)) { posted(); } }

	public static void Launch(Intent intent, Bundle savedInstanceState = null) => Handle(() => Launch(intent, null, 0, savedInstanceState));

	static void Launch(Intent intent, Activity caller, int requestCode, Bundle savedInstanceState)
	{
		app = intent.Component.Assembly;
		if (Current?.GetType() == intent.Component && intent.Component.GetCustomAttribute<ActivityAttribute>()?.LaunchMode == LaunchMode.SingleTop)
		{
			Current.OnNewIntent(intent);
			return;
		}
		var activity = (Activity)Activator.CreateInstance(intent.Component);
		(activity.Intent, activity.Caller, activity.RequestCode) = (intent, caller, requestCode);
		Activities.Add(activity);
		Print("activity started: " + intent.Component.Name);
		activity.OnCreate(savedInstanceState);
		if (activity.IsFinishing) { activity.OnDestroy(); return; }
		activity.OnStart();
		if (savedInstanceState != null) { activity.OnRestoreInstanceState(savedInstanceState); }
		activity.OnResume();
	}

	// An activity of the app is launched; any other (chooser, camera) waits for the host's Result.
	internal static void Start(Intent intent, Activity caller, int requestCode)
	{
		if (intent.Component != null) { Launch(intent, caller, requestCode, null); return; }
		Print("activity started: " + intent.Action);
		waiting = (caller, requestCode);
	}

	internal static void Finished(Activity activity)
	{
		Print(activity.GetType().Name + " finished");
		Activities.Remove(activity);
		// The caller gets OnActivityResult at once, inside Finish; Android delivers it later,
		// before the caller resumes.
		activity.Caller?.OnActivityResult(activity.RequestCode, activity.Outcome.Code, activity.Outcome.Data);
	}

	public static void Result(Result resultCode, Intent data) => Handle(() => waiting.Activity.OnActivityResult(waiting.RequestCode, resultCode, data));
	public static Bitmap Picture(int[] argb, int width, int height) => new() { Pixels = argb, Width = width, Height = height };
	/// <summary>
	/// Pauses and stops without OnSaveInstanceState, which Android also calls when an activity
	/// stops; only Recreate saves state here.
	/// </summary>
	public static void Background() { Current.OnPause(); Current.OnStop(); }
	public static void Foreground() => Handle(() => { Current.OnRestart(); Current.OnStart(); Current.OnResume(); });
	public static void Destroy() { Background(); Current.OnDestroy(); Activities.Remove(Current); }

	// The app killed in the background and started again with the state it saved.
	public static void Recreate() { var (intent, state) = (Current.Intent, new Bundle()); Current.OnSaveInstanceState(state); Destroy(); Launch(intent, state); }

	/// <summary>
	/// Only OnKeyUp or OnKeyLongPress is delivered. Unlike on a device, OnKeyDown never comes
	/// first, and the key event is never canceled.
	/// </summary>
	public static void Key(Keycode key, bool longPress = false) => Handle(() => _ = longPress ? Current.OnKeyLongPress(key, new KeyEvent()) : Current.OnKeyUp(key, new KeyEvent()));
	public static void Keyboard(bool open) { KeyboardOpen = open; Current.Window.DecorView.ViewTreeObserver.Layout(); }
	public static void Click(int viewId) => Handle(() => Current.Views.First(v => v.Id == viewId).PerformClick());
	public static void Pull() => Handle(() => Current.Views.OfType<SwipeRefreshLayout>().First().Pull());

	public static void FollowLink(string href) => Handle(() =>
	{
		var url = new Uri(new Uri(Page.Url), href).ToString();
		if (!Page.Client.ShouldOverrideUrlLoading(Page, new PageRequest(url))) { Page.LoadUrl(url); }
	});

	// The page calls a method of an object added with AddJavascriptInterface.
	public static void Bridge(string interfaceName, string method, params object[] args) => Handle(() =>
	{
		var bridge = Page.Interfaces[interfaceName];
		bridge.GetType().GetMethods().First(m => m.GetCustomAttribute<ExportAttribute>()?.Name == method && m.IsDefined(typeof(JavascriptInterfaceAttribute))).Invoke(bridge, args);
	});

	public static void FileInput() => Handle(() => Page.ChromeClient.OnShowFileChooser(Page, new PageCallback(), new WebChromeClient.FileChooserParams()));

	public static void FullScreen(bool on) { if (on) { Page.ChromeClient.OnShowCustomView(new View(), null); } else { Page.ChromeClient.OnHideCustomView(); } }

	// Firebase hands a push to the app's service for com.google.firebase.MESSAGING_EVENT.
	public static void Push(IDictionary<string, string> data)
	{
		var type = app.GetTypes().First(t => t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains("com.google.firebase.MESSAGING_EVENT")));
		((FirebaseMessagingService)Activator.CreateInstance(type)).OnMessageReceived(new RemoteMessage(data));
	}

	public static void TapNotification(int id)
	{
		Print("notification tapped: " + id);
		var intent = Notifications[id].ContentIntent?.Intent;
		Notifications.Remove(id);
		if (intent != null) { Launch(intent); }
	}

	public static void TapDialogButton() => Dialog.Positive(Dialog, new DialogClickEventArgs(-1));
	public static void TouchSensor(bool accepted) => Sensor.SetResult(new() { Authenticated = accepted });

	public static void Broadcast(Intent intent) { foreach (var r in Receivers.ToArray().Where(r => r.Filter.Actions.Contains(intent.Action))) { r.Receiver.OnReceive(r.Context, intent); } }

	// One view for each element of the layout, of the stand-in class of its name.
	internal static List<View> Inflate(int layoutId)
	{
		var name = Name(typeof(BrivaVel.Resource.Layout), layoutId);
		Print("screen: " + name);
		return XDocument.Load(Res($"layout/{name}.xml")).Root.DescendantsAndSelf().Select(e =>
		{
			var type = typeof(View).Assembly.GetTypes().FirstOrDefault(t => t.IsSubclassOf(typeof(View)) && t.Name == e.Name.LocalName.Split('.')[^1]);
			var view = (View)Activator.CreateInstance(type ?? typeof(View));
			var id = e.Attribute(AndroidNs + "id")?.Value.Split('/')[1];
			if (id != null) { view.Id = (int)typeof(BrivaVel.Resource.Id).GetField(id).GetValue(null); }
			if (Enum.TryParse<ViewStates>(e.Attribute(AndroidNs + "visibility")?.Value, true, out var visibility)) { view.Visibility = visibility; }
			return view;
		}).ToList();
	}

	internal static string Value(Type resourceType, int id, string file) =>
		XDocument.Load(Res("values/" + file)).Root.Elements().First(e => e.Attribute("name").Value == Name(resourceType, id)).Value;

	static string Name(Type resourceType, int id) => resourceType.GetFields().First(f => (int)f.GetValue(null) == id).Name;

	internal record PageRequest(string Link) : IWebResourceRequest
	{
		public bool IsForMainFrame => true;
		public Android.Net.Uri Url => Android.Net.Uri.Parse(Link);
	}

	class PageCallback : Java.Lang.Object, IValueCallback { public void OnReceiveValue(Java.Lang.Object value) => Print("upload: " + (value?.ToString() ?? "null")); }
}
