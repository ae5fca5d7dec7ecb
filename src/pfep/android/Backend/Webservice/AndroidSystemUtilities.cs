/*
 * Supplies the Android side of the platform utilities interface. Battery level comes from the
 * sticky battery broadcast. Showing the start page, building the login browser and quitting all go
 * through the static MainActivity instance, and UI work is queued onto the main thread through
 * Xamarin.Essentials.
 */
using System;
using protokoll.backend.Backend.Util;
using protokoll.backend.Backend.Webservice;

using Xamarin.Essentials;

using System.Diagnostics;

namespace pfep.android.Backend.Webservice
{
	class AndroidSystemUtilities : ISystemUtilities
	{
		/// <summary>
		/// Reads MainActivity.Instance on every access, so it reflects whichever activity instance
		/// is current at that moment.
		/// </summary>
		public lernverlauf.android.MainActivity Activity
		{
			get
			{
				return lernverlauf.android.MainActivity.Instance;
			}
		}

		public string StartupParams { get; set; }
		public string IntentDataString { get; set; }

		/// <summary>
		/// Registering a null receiver only returns the last sticky battery-changed intent; level
		/// is scaled by scale into a percent, for example level 37 of scale 50 gives floor(3700 /
		/// 50) = 74.
		/// </summary>
		public int GetBatteryState()
		{
			try
			{
				using (var filter = new Android.Content.IntentFilter(Android.Content.Intent.ActionBatteryChanged))
				using (var battery = global::Android.App.Application.Context.RegisterReceiver(null, filter))
				{
					var level = battery.GetIntExtra("level", -1);
					var scale = battery.GetIntExtra("scale", -1);

					return (int)Math.Floor(level * 100D / scale);
				}
			}
			catch
			{
				Debug.WriteLine("Ensure you have android.permission.BATTERY_STATS");
			}
			// Reached only when the broadcast lookup throws; callers then see a full battery.
			return 100;
		}

		public void OpenFile(string fileName)
		{
		}

		public void MinimizeApplication()
		{
		}

		/// <summary>
		/// Queued rather than run inline, so the caller returns before the page changes.
		/// </summary>
		public void ShowStartPage()
		{
			MainThread.BeginInvokeOnMainThread(() =>
			{
				this.Activity.ShowStartPage();
			});
		}

		public void ToTray()
		{
		}

		public void FromTray()
		{
		}

		public void InvokeImportTrigger()
		{
		}

		public string SelectFile(FileFilterSettings fileFilterSettings)
		{
			return null;
		}

		public string GetScreenShotAsBase64()
		{
			return "";
		}

		public object ApplicationInstance { get; set; }

		private object _browserView { get; set; }
		/// <summary>
		/// Created on first read with the current activity and reused on later reads.
		/// </summary>
		public object BrowserView
		{
			get
			{
				if (this._browserView == null)
				{
					this._browserView = new lernverlauf.android.Backend.Interface.ChromeLoginBrowser(Activity);
				}
				return this._browserView;
			}
			set {
			}
		}

		public void Quit()
		{
			lernverlauf.android.MainActivity.Instance.FinishAndRemoveTask();
		}

		public void InvokeOnGuiThread(Action action)
		{
			MainThread.BeginInvokeOnMainThread(action);
		}
	}
}
