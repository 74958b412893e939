/*
 * Completion listener for a token request: on success it stores the result's string form as the
 * "pushtoken" preference; on failure it toasts the exception message, if any.
 */
using Android.Gms.Tasks;
using Android.Widget;
using Microsoft.Maui.Storage;

namespace BrivaVel.Service
{
	public class MyFirebaseIIDService : Java.Lang.Object, IOnCompleteListener
	{
		private readonly MainActivity activity;

		public MyFirebaseIIDService(MainActivity activity)
		{
			this.activity = activity;
		}

		public void OnComplete(Android.Gms.Tasks.Task task)
		{
			if (task.IsSuccessful)
			{
				Preferences.Set("pushtoken", task.Result.ToString());
			}
			else
			{
				Toast.MakeText(activity, "Push-registration-failed: " + task.Exception?.Message, ToastLength.Short).Show();
			}
		}
	}
}
