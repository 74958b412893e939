// Stand-in for the libraries BrivaVel binds on Android (Java interop, AndroidX, Material, Google Play
// services, Firebase Messaging, MAUI Essentials, Plugin.Fingerprint): only the members it calls.
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Plugin.Fingerprint.Abstractions;
using Stubs;

namespace Java.Lang
{
	public class Object
	{
		object value;
		public override string ToString() => value is Object[] items ? string.Join(", ", items.Select(i => i.ToString())) : value?.ToString() ?? base.ToString();
		public static implicit operator Object(string value) => new() { value = value };
		public static explicit operator Object(Object[] value) => value == null ? null : new() { value = value };
	}

	public class Exception(string message) : System.Exception(message) { }
}

namespace Java.IO
{
	public class File(string pathname) : Lang.Object
	{
		public File(File parent, string child) : this(System.IO.Path.Combine(parent.Path, child)) { }
		public string Path { get; } = pathname;
		public string Name => System.IO.Path.GetFileName(Path);
	}
}

namespace Java.Interop
{
	public sealed class ExportAttribute(string name) : Attribute { public string Name { get; } = name; }
}

namespace AndroidX.AppCompat.App
{
	public class AppCompatActivity : Activity { }
}

namespace AndroidX.Core.App
{
	/// <summary>
	/// This stub only logs the request, whereas Android shows the permission prompt and reports the
	/// answer through OnRequestPermissionsResult.
	/// </summary>
	public static class ActivityCompat { public static void RequestPermissions(Activity activity, string[] permissions, int requestCode) => Device.Print("permission asked: " + string.Join(", ", permissions)); }
}

namespace AndroidX.Core.Content
{
	public static class ContextCompat
	{
		public static int GetColor(Context context, int id) => Android.Graphics.Color.ParseColor(Device.Value(typeof(BrivaVel.Resource.Color), id, "colors.xml")).ToArgb();
		/// <summary>
		/// Always reports Granted here, whereas Android returns the permission's real state, which
		/// can be Denied.
		/// </summary>
		public static Permission CheckSelfPermission(Context context, string permission) => Permission.Granted;
	}

	public static class FileProvider
	{
		public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
		{
			var root = XDocument.Load(Device.Res("xml/file_paths.xml")).Root.Elements().First(p => file.Path.Contains("/files/" + p.Attribute("path").Value));
			return Android.Net.Uri.Parse($"content://{authority}/{root.Attribute("name").Value}/{file.Name}");
		}
	}
}

namespace AndroidX.SwipeRefreshLayout.Widget
{
	public class SwipeRefreshLayout : Android.Views.ViewGroup
	{
		public event EventHandler Refresh;
		public bool Refreshing { get; set; }
		internal void Pull() { if (Enabled) { Refresh?.Invoke(this, EventArgs.Empty); } }
	}
}

namespace Google.Android.Material.FloatingActionButton
{
	public class FloatingActionButton : global::Android.Views.View { }
}

namespace Android.Gms.Common
{
	public static class ConnectionResult { public const int Success = 0; }

	public class GoogleApiAvailability
	{
		public static GoogleApiAvailability Instance { get; } = new();
		/// <summary>
		/// Always reports success here; the real check depends on the device.
		/// </summary>
		public int IsGooglePlayServicesAvailable(Context context) => ConnectionResult.Success;
		public bool IsUserResolvableError(int errorCode) => false;
		public string GetErrorString(int errorCode) => "Error " + errorCode;
	}
}

namespace Android.Gms.Tasks
{
	public interface IOnCompleteListener { void OnComplete(Task task); }

	public class Task : Java.Lang.Object
	{
		public bool IsSuccessful => Exception == null;
		public Java.Lang.Object Result { get; init; }
		public Java.Lang.Exception Exception { get; init; }
		/// <summary>
		/// Calls the listener at once on the calling thread, whereas Play services calls it on the
		/// main thread once the task completes.
		/// </summary>
		public Task AddOnCompleteListener(IOnCompleteListener listener) { listener.OnComplete(this); return this; }
	}
}

namespace Firebase.Messaging
{
	public class FirebaseMessaging
	{
		public static FirebaseMessaging Instance { get; } = new();
		public Android.Gms.Tasks.Task GetToken() => new() { Result = Device.Token };
	}

	public class FirebaseMessagingService : Service { public virtual void OnMessageReceived(RemoteMessage message) { } }

	public record RemoteMessage(IDictionary<string, string> Data);
}

namespace Microsoft.Maui.ApplicationModel
{
	public static class VersionTracking
	{
		public static void Track() { }
		public static string CurrentVersion => Device.Manifest.Attribute(Device.AndroidNs + "versionName").Value;
		public static string CurrentBuild => Device.Manifest.Attribute(Device.AndroidNs + "versionCode").Value;
	}

	public static class MainThread { public static void BeginInvokeOnMainThread(Action action) => action(); }

	public static class Browser { public static Task<bool> OpenAsync(string uri) { Device.Print("browser: " + uri); return Task.FromResult(true); } }
}

namespace Microsoft.Maui.Storage
{
	public class Preferences
	{
		internal static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> Values = new();
		public static Preferences Default { get; } = new();
		public static string Get(string key, string defaultValue) => Values.GetValueOrDefault(key, defaultValue);
		public static void Set(string key, string value) => Values[key] = value;
		public void Remove(string key) => Values.TryRemove(key, out _);
	}

	// The app keeps nothing in secure storage, so there is nothing to remove.
	public class SecureStorage
	{
		public static SecureStorage Default { get; } = new();
		public bool Remove(string key) => false;
	}
}

namespace Plugin.Fingerprint.Abstractions
{
	public record AuthenticationRequestConfiguration(string Title, string Reason)
	{
		public bool AllowAlternativeAuthentication { get; set; }
	}

	public class FingerprintAuthenticationResult
	{
		public bool Authenticated { get; init; }
	}
}

namespace Plugin.Fingerprint
{
	public class CrossFingerprint
	{
		public static CrossFingerprint Current { get; } = new CrossFingerprint();
		/// <summary>
		/// Ignores the resolver, which the real plugin uses to find the activity for its prompt.
		/// </summary>
		public static void SetCurrentActivityResolver(Func<Activity> resolver) { }
		public Task<bool> IsAvailableAsync(bool allowAlternativeAuthentication = false) => Task.FromResult(Device.Biometrics);

		public Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration authRequestConfig, CancellationToken cancellationToken = default)
		{
			Device.Print("biometric prompt: " + authRequestConfig.Title);
			return (Device.Sensor = new()).Task;
		}
	}
}
