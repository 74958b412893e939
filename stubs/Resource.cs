// Stand-in for the Resource class that the Android build generates from src/Resources.
namespace BrivaVel
{
	public partial class Resource
	{
		/// <summary>
		/// Fixed values repeating across classes, unlike Android's distinct build-assigned resource
		/// IDs.
		/// </summary>
		public static class Color { public const int colorPrimary = 1; }
		public static class Drawable { public const int ic_stat_ic_notification = 1; }
		public static class Id { public const int fab = 1, main_progressbar = 2, native_get = 3, swiperefresh = 4, webout = 5; }
		public static class Layout { public const int activity_main = 1, activity_web = 2; }
		public static class Style { public const int MyTheme_Main = 1, MyTheme_Splash = 2; }

		public static class String
		{
			public const int app_name = 1, biometric_fallback_pw_expired = 2, biometric_message = 3, biometric_not_enabled = 4,
				biometric_not_enabled_ext = 5, biometric_title = 6, exitapp = 7;
		}
	}
}
