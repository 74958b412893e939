/*
 * Turns each incoming Firebase data message into an Android notification, or cancels one.
 * OnMessageReceived reads optional string keys from message.Data, builds a Notification.Builder
 * whose sound and channel depend on the silent flag, then adds colour, a tap action that opens
 * MainActivity, and a text or picture style. It posts the result under an id taken from a static
 * counter shared by all messages, unless the message supplies its own id. The static
 * overwriteNotificationIconColor is read here but never assigned in this class.
 */
using System;
using System.Globalization;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using AndroidX.Core.App;
using Firebase.Messaging;

namespace BrivaVel.Service
{
    [Service(Exported = false)]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class MyFirebaseMessagingService : FirebaseMessagingService
    {
        const string TAG = "MyFirebaseMsgService";
        // Shared across every received message: it is incremented once per message, and
        // setnotificationid replaces its value, so later messages count on from there.
        static int notificationId = 0;

		public static string overwriteNotificationIconColor;
		
		// Tries the current culture first, then the invariant culture. Any failure is logged and
		// gives null. For example, "12" returns 12, while "abc" makes int.Parse throw, which is
		// caught and returns null.
		private int? ParseInt(String value)
		{
			try
			{
				int intValue;

				if (int.TryParse(value, out intValue))
				{
					return intValue;
				}
				else
				{
					return int.Parse(value, CultureInfo.InvariantCulture);
				}
			}
			catch (Exception ex)
			{
				System.Console.WriteLine(value + " " + ex.ToString());
				System.Console.Error.WriteLine(value + " " + ex.StackTrace);
			}
			return null;
		}
		
        public override void OnMessageReceived(RemoteMessage message)
        {
			// Missing title or body falls back to "-". The other text keys fall back to "", which
			// the later blank checks treat as absent.
			var notificationBody = message.Data.ContainsKey("body") ? message.Data["body"] : "-";
            var notificationTitle = message.Data.ContainsKey("title")  ? message.Data["title"] : "-";
			var notificationImageUrl = message.Data.ContainsKey("imageurl") ? message.Data["imageurl"] : "";
			var cacheKey = message.Data.ContainsKey("cacheKey") ? message.Data["cacheKey"] : "";
			var openUrl = message.Data.ContainsKey("openurl") ? message.Data["openurl"] : "";
			var iconColor = message.Data.ContainsKey("iconcolor") ? message.Data["iconcolor"] : "";
			// Only the exact value "1" makes a message silent.
			var silent = (message.Data.ContainsKey("issilent") && message.Data["issilent"] == "1");
			
			// A blank or unparsable value leaves these null, so the features they control are
			// skipped.
			int? showBadges = (message.Data.ContainsKey("showbadges") && !string.IsNullOrWhiteSpace(message.Data["showbadges"])) ? ParseInt(message.Data["showbadges"]) : null;
			int? setNotificationId = (message.Data.ContainsKey("setnotificationid") && !string.IsNullOrWhiteSpace(message.Data["setnotificationid"])) ? ParseInt(message.Data["setnotificationid"]) : null;

            Notification.Builder notificationBuilder;

			// Before Android O there are no channels, so sound, vibration and lock-screen
			// visibility are set on the notification itself.
			if (Build.VERSION.SdkInt < BuildVersionCodes.O)
			{
				notificationBuilder = new Notification.Builder(this);
			
				if(silent == true)
				{
					notificationBuilder = notificationBuilder.SetSound(null).SetVibrate(null).SetVisibility(NotificationVisibility.Secret);
				}
				else
				{
					//SetDefaults
					notificationBuilder = notificationBuilder.SetDefaults(NotificationDefaults.All);
				}
			}
			else
			{
				// From O on, silent messages use a separate channel whose id is the base id plus
				// "silent".
				notificationBuilder = new Notification.Builder(this, Constants.CHANNEL_ID + (silent ? "silent" : ""));
			}
			notificationBuilder = notificationBuilder
                .SetContentTitle(notificationTitle)
                .SetContentText(notificationBody)
                .SetShowWhen(true)
				.SetAutoCancel(true)
                .SetSmallIcon(Resource.Drawable.ic_stat_ic_notification);

			if(showBadges.HasValue)
			{
				notificationBuilder = notificationBuilder.SetNumber(showBadges.Value);
			}
			
			try {
			    // The check is strictly greater than O, so O itself gets no colour. A per-message
			    // iconcolor is applied second and so overrides the static colour. A malformed
			    // colour string is caught and logged.
			    if(Build.VERSION.SdkInt > BuildVersionCodes.O){
					if(!string.IsNullOrWhiteSpace(overwriteNotificationIconColor))
					{
						notificationBuilder.SetColor(Color.ParseColor(overwriteNotificationIconColor).ToArgb());
					}
				    if(!string.IsNullOrWhiteSpace(iconColor))
				    {
					    notificationBuilder.SetColor(Color.ParseColor(iconColor).ToArgb());
				    }
			    }
			} catch(Exception e){
				System.Console.WriteLine(e.ToString());
			}
			
			if (!string.IsNullOrWhiteSpace(openUrl))
			{
				var resultIntent = new Intent(this, typeof(MainActivity));
				resultIntent.SetAction("doaction");
				resultIntent.PutExtra("rawopenurl", openUrl);

				
				// A random request code in the range 0 to 4999 makes it less likely that this tap
				// intent matches an earlier one, which UpdateCurrent would overwrite along with
				// its openurl extra.
				int requestId = new Random().Next(5000);
				
				PendingIntent pendingIntent = null;
				// Android S and later require an explicit mutability flag on PendingIntents.
				if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.S)
				{
					pendingIntent = PendingIntent.GetActivity(this.ApplicationContext, requestId, resultIntent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);
				}
				else 
				{
					pendingIntent = PendingIntent.GetActivity(this.ApplicationContext, requestId, resultIntent, PendingIntentFlags.UpdateCurrent);
				}

				notificationBuilder = notificationBuilder.SetContentIntent(pendingIntent);
			}
			
            Notification.BigTextStyle style = new Notification.BigTextStyle();
            style.SetBigContentTitle(notificationTitle);
            style.SetSummaryText(notificationBody);
            notificationBuilder.SetStyle(style);

			
			// The picture style needs both cacheKey and imageurl. If the download fails, the
			// big-text style set above stays in place.
			if (!string.IsNullOrWhiteSpace(cacheKey) && !string.IsNullOrWhiteSpace(notificationImageUrl))
			{
				try {
					
					Notification.BigPictureStyle bigPictureStyle = new Notification.BigPictureStyle();
					bigPictureStyle.BigPicture(GetImageBitmapFromUrl(notificationImageUrl));
					bigPictureStyle.SetSummaryText(notificationBody);
					notificationBuilder.SetStyle(bigPictureStyle);
				}catch(Exception ex){
					System.Console.Write("Image Download failed! " + ex.Message);
				}
            }

			
			var filter = new IntentFilter();
			filter.AddAction("callback1");
			filter.AddAction("callback2");
			filter.AddAction("callback3");

			var notification = notificationBuilder.Build();
			var notificationManager = GetSystemService(Context.NotificationService) as NotificationManager;
            // The counter is incremented before any override. For example, if it is 3 and the
            // message sets 10, the notification uses 10 and the next message gets 11.
            notificationId++;
			
			if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
				
				if(silent == true)
				{
					// Silent messages get a minimum-importance channel. All other messages get a
					// default-importance channel with lights, vibration and public lock-screen
					// visibility.
					NotificationChannel channel = new NotificationChannel(Constants.CHANNEL_ID + (silent ? "silent" : ""), "Lorritia" + (silent ? "silent" : ""), NotificationImportance.Min);
					notificationManager.CreateNotificationChannel(channel);
					notificationBuilder.SetChannelId(Constants.CHANNEL_ID + (silent ? "silent" : ""));
					notificationBuilder.SetVisibility(NotificationVisibility.Secret);
				}
				else
				{
                    NotificationChannel channel = new NotificationChannel(Constants.CHANNEL_ID, "Lorritia", NotificationImportance.Default);
					channel.EnableLights(true);
					channel.EnableVibration(true);
					channel.LockscreenVisibility = NotificationVisibility.Public;
					notificationManager.CreateNotificationChannel(channel);
					notificationBuilder.SetChannelId(Constants.CHANNEL_ID);
				}
            }

			
			if(setNotificationId.HasValue)
			{
				notificationId = setNotificationId.Value;
			}
			
			// A showbadges value of -1 removes the notification with the chosen id instead of
			// posting one.
			if(showBadges.HasValue && showBadges == -1)
			{
				notificationManager.Cancel(notificationId);
			}
			else
			{
				notificationManager.Notify(notificationId, notification);
			}
        }

		private Bitmap GetImageBitmapFromUrl(string url)
		{
		    Bitmap imageBitmap = null;
		
		    using (var webClient = new System.Net.Http.HttpClient())
		    {
		        // Blocks on the download. A failure surfaces as an exception that the caller
		        // catches.
		        var imageBytes = webClient.GetByteArrayAsync(url).Result;
		        if (imageBytes != null && imageBytes.Length > 0)
		        {
		            imageBitmap = BitmapFactory.DecodeByteArray(imageBytes, 0, imageBytes.Length);
		        }
		    }
		
		    return imageBitmap;
		}

    }
}
