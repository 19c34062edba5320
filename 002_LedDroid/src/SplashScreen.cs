/*
 * Starts the app as the launcher splash screen and also receives view intents for .galc files,
 * whose content it reads as JSON share data while MvvmCross startup goes on. OnCreate first hands
 * any intent URI to OpenConfigurationScreen, which keeps only content URIs, reads the whole stream
 * and stores the result in the shared App.AppShareInfo. When the app has already started, that
 * method sets App.OpenedFromFileOnActiveApp and finishes this activity. A launcher start that
 * lands on top of an existing task also finishes right away.
 */
using System;
using System.Diagnostics;
using Acr.UserDialogs;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Firebase.Crashlytics;
using Java.IO;
using Led.Common;
using Led.Common.Model.Manager;
using Led.Common.Resources;
using MvvmCross;
using MvvmCross.Platforms.Android.Views;
using MvvmCross.ViewModels;
using Newtonsoft.Json;

namespace Led.Droid
{
    [Activity(Label = "Auto Lube"
        , MainLauncher = true
        , NoHistory = true
        , ScreenOrientation = ScreenOrientation.Portrait
        , LaunchMode = LaunchMode.SingleTask
        , Theme = "@style/AppTheme")]
	[IntentFilter(new[] { Intent.ActionView },
       Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable, Intent.CategoryOpenable },
       DataHost = "*",
	   DataPathPatterns = new [] { ".*.galc", ".*\\.galc", ".*\\..*\\.galc", ".*\\..*\\..*\\.galc", ".*\\..*\\..*\\..*\\.galc", ".*\\..*\\..*\\..*\\..*\\.galc" },
       DataMimeTypes = new[] { "application/galc" , "application/octet-stream" })]

    public class SplashScreen : MvxSplashScreenActivity<Setup, Common.App>
	{
		public SplashScreen() : base(Resource.Layout.SplashScreen)
        {

	    }

        protected override void OnCreate(Bundle bundle)
        {
	        base.OnCreate(bundle);
	        
	        var data = Intent.Data;
	        if (data != null)
	        {
		        OpenConfigurationScreen(data);
	        }

			// When this activity is not the task's root, other activities of the app are already
			// in the task below it, and finishing then shows them instead of a second startup.
			if (IsTaskRoot)
				return;

			var intent = Intent;
			var action = intent.Action;
			if (intent.HasCategory(Intent.CategoryLauncher) && action != null && action.Equals(Intent.ActionMain))
			{
				Finish();
				return;
			}
        }

        private void OpenConfigurationScreen(Android.Net.Uri data)
        {
	        var uriScheme = data.Scheme;

	        if ("content" == uriScheme)
	        {
		        try
		        {
			        if (ContentResolver != null)
			        {
				        var inputStream = ContentResolver.OpenInputStream(data);
				        if (inputStream == null)
				        {
					        return;
				        }
				        var sb = new Java.Lang.StringBuffer();
				        BufferedReader r = new BufferedReader(new InputStreamReader(inputStream));
				        string line;
				        // ReadLine drops line ends, so each line gets "\n" back; the extra one
				        // after the last line is only whitespace to the JSON parser.
				        while ((line = r.ReadLine()) != null)
				        {
					        sb.Append(line + "\n");
				        }
				        inputStream.Close();
				        App.AppShareInfo = JsonConvert.DeserializeObject<ShareAppInfoModel>(sb.ToString());
				        if(Mvx.IoCProvider.TryResolve<IMvxAppStart>(out var appStart) && appStart.IsStarted)
				        {
					        App.OpenedFromFileOnActiveApp = true;
					        Finish();
				        }
			        }
		        }
		        catch (Exception e)
		        {
			        // A file that can't be read or isn't valid JSON is reported, and startup goes on without it.
			        FirebaseCrashlytics.Instance.RecordException(Java.Lang.Throwable.FromException(e));
			        Android.Widget.Toast.MakeText(this, StringRes.Error, Android.Widget.ToastLength.Long).Show();
		        }
	        }
        }
	}
}
