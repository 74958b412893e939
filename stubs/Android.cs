// Stand-in for the Android device (Mono.Android): only the members BrivaVel calls, under their real
// namespaces and names. It prints what a person would see; Device.cs is the host side.
using System.Net.Http.Headers;
using Android.Content;
using Android.Views;
using Stubs;

namespace Android
{
	public static class Manifest { public static class Permission { public const string PostNotifications = "android.permission.POST_NOTIFICATIONS", WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE", ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE"; } }

	public static class Resource { public static class Id { public const int Content = 16908290; } }
}

namespace Android.App
{
	public sealed class ActivityAttribute : Attribute
	{
		public string Label, Theme;
		public bool MainLauncher;
		public Content.PM.ConfigChanges ConfigurationChanges;
		public Content.PM.LaunchMode LaunchMode;
	}

	public sealed class ServiceAttribute : Attribute { public bool Exported; }

	public sealed class IntentFilterAttribute(string[] actions) : Attribute
	{
		public string[] Actions { get; } = actions;
		public string[] Categories, DataMimeTypes;
	}

	public enum Result { Canceled = 0, Ok = -1 }

	public class Activity : Context
	{
		internal readonly List<View> Views = new();
		internal Activity Caller;
		internal int RequestCode;
		internal (Result Code, Intent Data) Outcome;
		public Intent Intent { get; set; }
		public Window Window { get; } = new();
		internal bool IsFinishing;
		protected internal virtual void OnCreate(OS.Bundle savedInstanceState) { }
		protected internal virtual void OnStart() { }
		protected internal virtual void OnRestart() { }
		protected internal virtual void OnResume() { }
		protected internal virtual void OnPause() { }
		protected internal virtual void OnStop() { }
		protected internal virtual void OnDestroy() { }
		protected internal virtual void OnNewIntent(Intent intent) { }
		protected internal virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
		protected internal virtual void OnSaveInstanceState(OS.Bundle outState) { }
		protected internal virtual void OnRestoreInstanceState(OS.Bundle savedInstanceState) { }
		public virtual bool OnKeyDown(Keycode keyCode, KeyEvent e) => false;
		public virtual bool OnKeyUp(Keycode keyCode, KeyEvent e) => false;
		public virtual bool OnKeyLongPress(Keycode keyCode, KeyEvent e) => false;
		public virtual bool OnCreateOptionsMenu(IMenu menu) => false;
		public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
		public void SetTheme(int resid) { }
		public void SetContentView(int layoutResID) { Views.Clear(); Views.AddRange(Device.Inflate(layoutResID)); }
		public T FindViewById<T>(int id) where T : View => (T)Views.FirstOrDefault(v => v.Id == id);
		public void SetResult(Result resultCode, Intent data) => Outcome = (resultCode, data);
		public void Finish() { IsFinishing = true; Device.Finished(this); }
		/// <summary>
		/// Only prints. Unlike on Android, the activity gets no OnPause or OnStop;
		/// Device.Background does that.
		/// </summary>
		public bool MoveTaskToBack(bool nonRoot) { Device.Print("app moved to the background"); return true; }
		public void StartActivityForResult(Intent intent, int requestCode) => Device.Start(intent, this, requestCode);
		/// <summary>
		/// Runs the action at once on the calling thread; Android does so only when called on the
		/// UI thread, and otherwise queues it there.
		/// </summary>
		public void RunOnUiThread(Action action) => action();
	}

	public class Service : Context { }

	public class AlertDialog : Java.Lang.Object
	{
		internal string Message, Button;
		internal EventHandler<DialogClickEventArgs> Positive;
		public void Show() { Device.Dialog = this; Device.Print($"dialog: {Message} [{Button}]"); }

		public class Builder(Context context)
		{
			readonly AlertDialog dialog = new();
			public Builder SetMessage(string message) { dialog.Message = message; return this; }
			public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler) { (dialog.Button, dialog.Positive) = (context.Resources.GetText(textId), handler); return this; }
			public AlertDialog Create() => dialog;
		}
	}

	public enum NotificationImportance { Min = 1, Default = 3 }
	public enum NotificationVisibility { Secret = -1, Public = 1 }
	[Flags] public enum NotificationDefaults { All = -1 }
	[Flags] public enum PendingIntentFlags { Immutable = 67108864, UpdateCurrent = 134217728 }

	public class NotificationChannel(string id, string name, NotificationImportance importance) : Java.Lang.Object
	{
		public string Description;
		public NotificationVisibility LockscreenVisibility;
		public void EnableLights(bool lights) { }
		public void EnableVibration(bool vibration) { }
	}

	public class NotificationManager : Java.Lang.Object
	{
		public void CreateNotificationChannel(NotificationChannel channel) { }
		public void Notify(int id, Notification notification) { Device.Notifications[id] = notification; Device.Print($"notification {id}: {notification.Title} | {notification.Text}"); }
		public void Cancel(int id) { if (Device.Notifications.Remove(id)) { Device.Print($"notification {id} cancelled"); } }
	}

	public class PendingIntent : Java.Lang.Object
	{
		internal Intent Intent;
		/// <summary>
		/// The request code and flags are ignored and every call gives a new PendingIntent; on
		/// Android, the same request code and intent reuse one, and UpdateCurrent replaces its
		/// extras.
		/// </summary>
		public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new() { Intent = intent };
	}

	public class Notification : Java.Lang.Object
	{
		public string Title, Text, ChannelId;
		public int Color, Number;
		public PendingIntent ContentIntent;
		public Graphics.Bitmap BigPicture;

		public class Style : Java.Lang.Object { }

		public class BigTextStyle : Style
		{
			public void SetBigContentTitle(string title) { }
			public void SetSummaryText(string cs) { }
		}

		public class BigPictureStyle : Style
		{
			internal Graphics.Bitmap Picture;
			public BigPictureStyle BigPicture(Graphics.Bitmap b) { Picture = b; return this; }
			public BigPictureStyle SetSummaryText(string cs) => this;
		}

		public class Builder
		{
			readonly Notification n = new();
			public Builder(Context context) { }
			public Builder(Context context, string channelId) => n.ChannelId = channelId;
			/// <summary>
			/// The sound, vibration, defaults, time, auto-cancel, icon and visibility setters keep
			/// nothing here; on a device they shape how the notification is shown.
			/// </summary>
			public Builder SetSound(Net.Uri sound) => this;
			public Builder SetVibrate(long[] pattern) => this;
			public Builder SetDefaults(NotificationDefaults defaults) => this;
			public Builder SetShowWhen(bool show) => this;
			public Builder SetAutoCancel(bool autoCancel) => this;
			public Builder SetSmallIcon(int icon) => this;
			public Builder SetVisibility(NotificationVisibility visibility) => this;
			public Builder SetContentTitle(string title) { n.Title = title; return this; }
			public Builder SetContentText(string text) { n.Text = text; return this; }
			public Builder SetNumber(int number) { n.Number = number; return this; }
			public Builder SetColor(int argb) { n.Color = argb; return this; }
			public Builder SetContentIntent(PendingIntent intent) { n.ContentIntent = intent; return this; }
			public Builder SetChannelId(string channelId) { n.ChannelId = channelId; return this; }
			public Builder SetStyle(Style style) { n.BigPicture = (style as BigPictureStyle)?.Picture; return this; }
			public Notification Build() => (Notification)n.MemberwiseClone();
		}
	}

	public enum DownloadVisibility { VisibleNotifyCompleted = 1 }

	public class DownloadManager : Java.Lang.Object
	{
		public const string ActionDownloadComplete = "android.intent.action.DOWNLOAD_COMPLETE", ActionViewDownloads = "android.intent.action.VIEW_DOWNLOADS", ExtraDownloadId = "extra_download_id";
		static long lastId;

		public class Request(Net.Uri uri)
		{
			internal readonly HttpRequestMessage Message = new(HttpMethod.Get, uri.ToString());
			internal string Title, Path;
			public void AllowScanningByMediaScanner() { }
			public Request SetMimeType(string mimeType) => this;
			public Request AddRequestHeader(string header, string value) { Message.Headers.TryAddWithoutValidation(header, value); return this; }
			public Request SetTitle(string title) { Title = title; return this; }
			public Request SetDestinationInExternalPublicDir(string dirType, string subPath) { Path = System.IO.Path.Combine(Device.Storage, dirType, subPath); return this; }
			public Request SetNotificationVisibility(DownloadVisibility visibility) => this;
		}

		public long Enqueue(Request request)
		{
			var id = Interlocked.Increment(ref lastId);
			// Runs on a thread-pool task, so receivers get the completion broadcast on that thread
			// rather than the main one. The response body is written whatever its status. A
			// request that throws sends no broadcast, while Android also broadcasts
			// DOWNLOAD_COMPLETE for failed downloads.
			Task.Run(async () =>
			{
				using var response = await Device.Http.SendAsync(request.Message);
				Directory.CreateDirectory(Path.GetDirectoryName(request.Path));
				await File.WriteAllBytesAsync(request.Path, await response.Content.ReadAsByteArrayAsync());
				Device.Print("download finished: " + request.Path);
				Device.Broadcast(new Intent(ActionDownloadComplete).PutExtra(ExtraDownloadId, id));
			});
			return id;
		}
	}
}

namespace Android.Content
{
	public class Context : Java.Lang.Object
	{
		public const string NotificationService = "notification", DownloadService = "download";
		public Context ApplicationContext => this;
		public Context BaseContext => this;
		public ContentResolver ContentResolver { get; } = new();
		public Res.Resources Resources { get; } = new();
		public string PackageName => Device.Manifest.Attribute("package").Value;
		/// <summary>
		/// Any name other than the notification one gives a new DownloadManager; Android gives null
		/// for a name it does not know.
		/// </summary>
		public Java.Lang.Object GetSystemService(string name) => name == NotificationService ? new App.NotificationManager() : new App.DownloadManager();
		/// <summary>
		/// Unlike on Android, the directory is not created here.
		/// </summary>
		public Java.IO.File GetExternalFilesDir(string type) => new(Path.Combine(Device.Storage, PackageName, "files", type));
		public void StartActivity(Intent intent) => Device.Start(intent, null, 0);
		public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) { Device.Receivers.Add((receiver, filter, this)); return null; }
		public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter, ReceiverFlags flags) => RegisterReceiver(receiver, filter);
		public void UnregisterReceiver(BroadcastReceiver receiver) { if (Device.Receivers.RemoveAll(r => r.Receiver == receiver) == 0) { throw new ArgumentException("Receiver not registered"); } }
	}

	[Flags] public enum ReceiverFlags { Exported = 2 }

	public abstract class BroadcastReceiver : Java.Lang.Object { public abstract void OnReceive(Context context, Intent intent); }

	public class IntentFilter : Java.Lang.Object
	{
		internal readonly List<string> Actions = new();
		public IntentFilter() { }
		public IntentFilter(string action) => AddAction(action);
		public void AddAction(string action) => Actions.Add(action);
	}

	public record DialogClickEventArgs(int Which);

	public class Intent : Java.Lang.Object, OS.IParcelable
	{
		public const string ActionSend = "android.intent.action.SEND", ActionSendMultiple = "android.intent.action.SEND_MULTIPLE", ActionView = "android.intent.action.VIEW",
			CategoryDefault = "android.intent.category.DEFAULT", ExtraText = "android.intent.extra.TEXT", ExtraInitialIntents = "android.intent.extra.INITIAL_INTENTS";
		internal System.Type Component;
		public Intent() { }
		public Intent(string action) => Action = action;
		public Intent(string action, Net.Uri uri) : this(action) => Data = uri;
		public Intent(Context packageContext, System.Type type) => Component = type;
		public string Action { get; private set; }
		public string Type { get; private set; }
		public Net.Uri Data { get; set; }
		public ClipData ClipData { get; set; }
		public OS.Bundle Extras { get; private set; }
		public Intent SetAction(string action) { Action = action; return this; }
		public Intent SetType(string type) { Type = type; return this; }
		Intent Put(string name, object value) { (Extras ??= new()).Map[name] = value; return this; }
		public Intent PutExtra(string name, string value) => Put(name, value);
		public Intent PutExtra(string name, long value) => Put(name, value);
		public Intent PutExtra(string name, OS.IParcelable value) => Put(name, value);
		public Intent PutExtra(string name, OS.IParcelable[] value) => Put(name, value);
		public string GetStringExtra(string name) => Extras?.GetString(name);
		public long GetLongExtra(string name, long defaultValue) => Extras?.Map.GetValueOrDefault(name) as long? ?? defaultValue;
		public static Intent CreateChooser(Intent target, string title) => new Intent("android.intent.action.CHOOSER").PutExtra("android.intent.extra.INTENT", target);
	}

	public class ClipData(params ClipData.Item[] items) : Java.Lang.Object
	{
		public record Item(Net.Uri Uri);

		public int ItemCount => items.Length;
		public Item GetItemAt(int index) => items[index];
	}

	public class ContentResolver : Java.Lang.Object
	{
		static string PathOf(Net.Uri uri) => new System.Uri(uri.ToString()).LocalPath;

		public Database.ICursor Query(Net.Uri uri, string[] projection, OS.Bundle queryArgs, OS.CancellationSignal cancellationSignal) => new FileCursor(Path.GetFileName(PathOf(uri)));
		/// <summary>
		/// The type comes from the file extension; Android asks the content provider that owns the
		/// URI.
		/// </summary>
		public string GetType(Net.Uri uri) => new Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider().TryGetContentType(PathOf(uri), out var type) ? type : null;
		public Stream OpenInputStream(Net.Uri uri) => File.OpenRead(PathOf(uri));

		class FileCursor(string displayName) : Database.ICursor
		{
			public bool MoveToFirst() => true;
			public int GetColumnIndex(string columnName) => columnName == "_display_name" ? 0 : -1;
			public string GetString(int columnIndex) => displayName;
		}
	}
}

namespace Android.Content.PM
{
	[Flags] public enum ConfigChanges { Orientation = 128, ScreenSize = 1024 }
	public enum LaunchMode { SingleTop = 1 }
	public enum Permission { Denied = -1, Granted = 0 }
}

namespace Android.Content.Res
{
	public class Resources { public string GetText(int id) => Device.Value(typeof(BrivaVel.Resource.String), id, "strings.xml"); }
}

namespace Android.Database
{
	public interface ICursor
	{
		bool MoveToFirst();
		int GetColumnIndex(string columnName);
		string GetString(int columnIndex);
	}
}

namespace Android.Graphics
{
	public struct Color(int argb)
	{
		public static Color White => new(-1);
		public int ToArgb() => argb;

		public static Color ParseColor(string colorString)
		{
			// Only #RRGGBB and #AARRGGBB are accepted; Android's ParseColor also takes color names
			// such as "red".
			var value = colorString[0] == '#' && colorString.Length is 7 or 9 ? Convert.ToUInt32(colorString[1..], 16) : throw new ArgumentException("Unknown color");
			return new((int)(colorString.Length == 7 ? value | 0xFF000000 : value));
		}
	}

	public class Rect { public int Bottom; }

	public class Bitmap : Java.Lang.Object, OS.IParcelable
	{
		internal int[] Pixels;
		public int Width { get; internal set; }
		public int Height { get; internal set; }
		/// <summary>
		/// Ignores stride, x and y, and copies width*height values from the start; Android copies
		/// the given rectangle, one stride apart per row.
		/// </summary>
		public void GetPixels(int[] pixels, int offset, int stride, int x, int y, int width, int height) => Array.Copy(Pixels, 0, pixels, offset, width * height);
	}

	/// <summary>
	/// Gives an empty bitmap with no pixels and zero size for any bytes; Android decodes them, or
	/// gives null when they are not an image.
	/// </summary>
	public static class BitmapFactory { public static Bitmap DecodeByteArray(byte[] data, int offset, int length) => new(); }
}

namespace Android.Graphics.Drawables
{
	public class Drawable : Java.Lang.Object { }
	public class ColorDrawable(Color color) : Drawable { }
}

namespace Android.Net
{
	public class Uri : Java.Lang.Object, OS.IParcelable
	{
		string uriString;
		public static Uri Parse(string uriString) => new() { uriString = uriString };
		public string Host => System.Uri.TryCreate(uriString, UriKind.Absolute, out var uri) ? uri.Host : null;
		public override string ToString() => uriString;
	}
}

namespace Android.OS
{
	public enum BuildVersionCodes { Lollipop = 21, O = 26, Q = 29, S = 31, Tiramisu = 33 }

	public static class Build { public static class VERSION { public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu; } }

	public static class Environment { public const string DirectoryDownloads = "Download", DirectoryPictures = "Pictures"; }
	public interface IParcelable { }
	public class CancellationSignal { }

	public class Bundle : Java.Lang.Object
	{
		internal readonly Dictionary<string, object> Map = new();
		public Java.Lang.Object Get(string key) => Map.GetValueOrDefault(key) as Java.Lang.Object;
		public string GetString(string key) => Map.GetValueOrDefault(key) as string;
	}
}

namespace Android.Provider
{
	public static class MediaStore { public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE", ExtraOutput = "output"; }
}

namespace Android.Runtime
{
	public sealed class GeneratedEnumAttribute : Attribute { }
}

namespace Android.Util
{
	/// <summary>
	/// Discards the message and returns 0, where Android writes it to the log.
	/// </summary>
	public static class Log { public static int Error(string tag, string msg) => 0; }
}

namespace Android.Views
{
	public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
	[Flags] public enum WindowManagerFlags { Fullscreen = 1024 }
	public enum Keycode { Back = 4 }
	public class KeyEvent { public bool IsCanceled { get; init; } }
	public interface IMenu { }
	public interface IMenuItem { }

	public class Window
	{
		public View DecorView { get; } = new() { Id = Android.Resource.Id.Content };
		public void ClearFlags(WindowManagerFlags flags) { }
		public void SetBackgroundDrawable(Graphics.Drawables.Drawable drawable) { }
		public void SetStatusBarColor(Graphics.Color color) { }
	}

	public class ViewTreeObserver
	{
		public event EventHandler GlobalLayout;
		internal void Layout() => GlobalLayout?.Invoke(this, EventArgs.Empty);
	}

	public class View : Java.Lang.Object
	{
		public int Id { get; set; }
		public ViewStates Visibility { get; set; }
		public bool Enabled { get; set; } = true;
		public int Height => 2000;
		public View RootView => this;
		public ViewTreeObserver ViewTreeObserver { get; } = new();
		public event EventHandler Click;
		internal void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
		/// <summary>
		/// Matches only this view's own id, even on a ViewGroup; Android also searches the
		/// children.
		/// </summary>
		public View FindViewById(int id) => id == Id ? this : null;
		/// <summary>
		/// Only Bottom is set: half of the fixed height of 2000 while Device.KeyboardOpen is set,
		/// otherwise all of it.
		/// </summary>
		public void GetWindowVisibleDisplayFrame(Graphics.Rect outRect) => outRect.Bottom = Device.KeyboardOpen ? Height / 2 : Height;
	}

	public class ViewGroup : View
	{
		public readonly List<View> Children = new();
		public void AddView(View child) => Children.Add(child);
		public void RemoveView(View view) => Children.Remove(view);
	}
}

namespace Android.Widget
{
	public class ProgressBar : Views.View { }
	public class LinearLayout : Views.ViewGroup { }
	public enum ToastLength { Short, Long }

	public class Toast
	{
		string text;
		public static Toast MakeText(Context context, string text, ToastLength duration) => new() { text = text };
		public void Show() => Device.Print("toast: " + text);
	}
}

namespace Android.Webkit
{
	public enum CacheModes { Normal = -1 }

	public sealed class JavascriptInterfaceAttribute : Attribute { }

	public interface IValueCallback { void OnReceiveValue(Java.Lang.Object value); }

	public interface IWebResourceRequest
	{
		bool IsForMainFrame { get; }
		Net.Uri Url { get; }
	}

	public record WebResourceError(string Description);

	public class WebSettings
	{
		public bool JavaScriptEnabled, JavaScriptCanOpenWindowsAutomatically, DomStorageEnabled, AllowContentAccess, AllowFileAccess;
		public CacheModes CacheMode;
		public string UserAgentString = "Mozilla/5.0 (Linux; Android 13; wv) Chrome/120.0 Mobile";
	}

	public record DownloadEventArgs(string Url, string UserAgent, string ContentDisposition, string Mimetype, long ContentLength);

	public static class URLUtil
	{
		/// <summary>
		/// The MIME type is ignored. The name comes from the Content-Disposition filename, else
		/// from the URL's last path segment; Android can also add an extension from the type or
		/// fall back to a default name.
		/// </summary>
		public static string GuessFileName(string url, string contentDisposition, string mimeType) =>
			(ContentDispositionHeaderValue.TryParse(contentDisposition, out var disposition) ? disposition.FileName?.Trim('"') : null) ?? Path.GetFileName(new System.Uri(url).LocalPath);
	}

	public class CookieManager
	{
		readonly Dictionary<string, Dictionary<string, string>> jar = new();
		public static CookieManager Instance { get; internal set; } = new();
		public void SetAcceptCookie(bool accept) { }
		public void SetAcceptThirdPartyCookies(WebView webview, bool accept) { }

		public string GetCookie(string url)
		{
			// Cookies are kept per host only, as the name and value before the first ';'. Domain,
			// path and expiry attributes are dropped, so a cookie is never sent to subdomains or
			// parent domains as it can be on Android.
			lock (jar) { return jar.TryGetValue(Net.Uri.Parse(url).Host, out var cookies) ? string.Join("; ", cookies.Select(c => c.Key + "=" + c.Value)) : null; }
		}

		public void SetCookie(string url, string value)
		{
			var pair = value.Split(';')[0].Split('=', 2);
			lock (jar) { (jar.TryGetValue(Net.Uri.Parse(url).Host, out var cookies) ? cookies : jar[Net.Uri.Parse(url).Host] = new())[pair[0].Trim()] = pair[1]; }
		}
	}

	public class WebViewClient : Java.Lang.Object
	{
		public virtual void OnPageStarted(WebView view, string url, Graphics.Bitmap favicon) { }
		public virtual void OnPageFinished(WebView view, string url) { }
		public virtual void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error) { }
		public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) => false;
	}

	public class WebChromeClient : Java.Lang.Object
	{
		public interface ICustomViewCallback { }

		public class FileChooserParams : Java.Lang.Object
		{
			public Intent CreateIntent() => new Intent("android.intent.action.GET_CONTENT").SetType("*/*");
			public static Net.Uri[] ParseResult(int resultCode, Intent data) => resultCode == -1 && data?.Data != null ? [data.Data] : null;
		}

		public virtual bool OnShowFileChooser(WebView webView, IValueCallback filePathCallback, FileChooserParams fileChooserParams) => false;
		public virtual void OnShowCustomView(View view, ICustomViewCallback callback) { }
		public virtual void OnHideCustomView() { }
	}

	public class WebView : View
	{
		readonly List<string> history = new();
		internal WebViewClient Client = new();
		internal WebChromeClient ChromeClient = new();
		internal readonly Dictionary<string, Java.Lang.Object> Interfaces = new();
		public WebSettings Settings { get; } = new();
		public string Url => history.LastOrDefault();
		public event EventHandler<DownloadEventArgs> Download;
		public void SetWebViewClient(WebViewClient client) => Client = client;
		public void SetWebChromeClient(WebChromeClient client) => ChromeClient = client;
		public void AddJavascriptInterface(Java.Lang.Object obj, string interfaceName) => Interfaces[interfaceName] = obj;
		/// <summary>
		/// Only prints the script: nothing runs and resultCallback is never called, while Android
		/// passes the result to it.
		/// </summary>
		public void EvaluateJavascript(string script, IValueCallback resultCallback) => Device.Print("js: " + script);
		public void LoadUrl(string url) => Device.Post(() => Open(url, true));
		public bool CanGoBack() => history.Count > 1;
		public void GoBack() { history.RemoveAt(history.Count - 1); Device.Post(() => Open(Url, false)); }
		public void SaveState(OS.Bundle outState) => outState.Map["webview"] = history.ToArray();
		public void RestoreState(OS.Bundle inState) { history.AddRange((string[])inState.Map["webview"]); Device.Post(() => Open(Url, false)); }

		void Open(string url, bool push)
		{
			Client.OnPageStarted(this, url, null);
			var request = new HttpRequestMessage(HttpMethod.Get, url);
			request.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgentString);
			if (CookieManager.Instance.GetCookie(url) is { } cookies) { request.Headers.TryAddWithoutValidation("Cookie", cookies); }
			HttpResponseMessage response;
			try { response = Device.Http.Send(request); }
			catch (Exception e)
			{
				Device.Print($"page failed: {url} ({e.Message})");
				Client.OnReceivedError(this, new Device.PageRequest(url), new WebResourceError(e.Message));
				return;
			}
			foreach (var cookie in response.Headers.TryGetValues("Set-Cookie", out var values) ? values : []) { CookieManager.Instance.SetCookie(url, cookie); }
			var content = response.Content.Headers;
			if (content.ContentDisposition?.DispositionType == "attachment")
			{
				Download?.Invoke(this, new DownloadEventArgs(url, Settings.UserAgentString, content.ContentDisposition.ToString(), content.ContentType?.MediaType, content.ContentLength ?? -1));
				return;
			}
			if (push) { history.Add(url); }
			Device.Print("page: " + url);
			Client.OnPageFinished(this, url);
		}
	}
}
