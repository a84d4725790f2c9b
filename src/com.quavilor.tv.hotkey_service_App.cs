/*
 * A Tizen TV service that handles hotkey requests arriving as app controls. A "press" extra
 * launches the application stored in preferences under that hotkey's name. A "longpress" extra
 * stores the current fullscreen application under that name. Launching requires a
 * terms-and-conditions agreement; without it a system popup is shown, and the popup's button reply
 * comes back through OnAppControlReceived, where the first button opens the setup wizard. A
 * 5-second timer, restarted after each non-popup app control, exits the service once no requests
 * arrive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Tizen.Applications;
using Tizen.TV.Device.Terms;
using Tizen.TV.DownloadableApplications;
using Tizen.TV.System;

namespace com.quavilor.tv.hotkey_service
{
    /// <summary>
    /// This is the hot key service application.
    /// </summary>
    internal class App : ServiceApplication
    {
        private const string ALERT_SYS_POPUP_APP_ID = "org.tizen.alert-syspopup";

        private const string ANDROID_LAUNCHER_APP_ID = "com.quavilor.tv.android-launcher";

        private const string WIZARD_APP_ID = "org.tizen.wizard";

        private const string SEARCH_APP_ID = "com.quavilor.tv.searchall";

        private const string TERMS_AND_CONDITIONS_POPUP_PARAM = "TnC";

        private const string PARTIAL_APP_VCONF_KEY = "memory/appfw/current_partial_appid";

        private const string LAST_ANDROID_APP_VCONF_KEY = "db/appfw/last_android_appid";

        private const string HOTKEY_PRESS = "press";

        private const string HOTKEY_LONG_PRESS = "longpress";

        /// <summary>
        /// This function is called when hot key application create.
        /// </summary>
        protected override void OnCreate()
        {
            base.OnCreate();
            // Only the handler is attached here; the timer is started for the first time in
            // OnAppControlReceived.
            timer_.Elapsed += OnTimerElapsed;
        }

        private void OnTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // This fires 5000 ms after the last restart in OnAppControlReceived and ends the
            // service.
            Exit();
        }

        /// <summary>
        /// Load the allowlist.txt file.
        /// </summary>
        /// <returns>String list which lines from allowlist.txt</returns>
        private List<string> LoadAllowlist()
        {
            List<string> applicationIDList = new List<string>();
            // Each line of allowlist.txt in the resource directory is taken as one app id,
            // untrimmed. Entries are later compared by exact string equality, so surrounding
            // spaces make a line match nothing.
            foreach (string line in File.ReadLines(DirectoryInfo.Resource + "allowlist.txt"))
            {
                applicationIDList.Add(line);
            }

            return applicationIDList;
        }

        private void LaunchToast(string message)
        {
            try
            {
                AppControl toastAppControl = new AppControl
                {
                    ApplicationId = ALERT_SYS_POPUP_APP_ID
                };
                // The toast is a launch request to the alert popup app, which receives the type,
                // timeout and text as extras. Failures are only logged.
                toastAppControl.ExtraData.Add("type", "toast");
                toastAppControl.ExtraData.Add("timeout", "3");
                toastAppControl.ExtraData.Add("text", message);
                AppControl.SendLaunchRequest(toastAppControl);
            }
            catch (Exception e)
            {
                Tizen.Log.Error(LOG_TAG, e.Message);
            }
        }

        private string GetApplicationLabel(string applicationId)
        {
            // Starts with the id so that, if ApplicationInfo throws, the toast shows the raw app
            // id instead of a label.
            string applicationLabel = applicationId;
            try
            {
                applicationLabel = new ApplicationInfo(applicationId).Label;
            }
            catch (Exception e)
            {
                Tizen.Log.Error(LOG_TAG, "Failed to get label : " + applicationId);
                Tizen.Log.Error(LOG_TAG, e.Message);
            }

            return applicationLabel;
        }

        public void LaunchTermsAndConditionsPopup()
        {
            try
            {
                AppControl popup = new AppControl
                {
                    ApplicationId = ALERT_SYS_POPUP_APP_ID
                };
                popup.ExtraData.Add("type", "title_message_2button");
                popup.ExtraData.Add("title", HotkeyServiceTextResources.TextResource.Resources.COM_TV_TERMS_AND_CONDITIONS);
                popup.ExtraData.Add("text", HotkeyServiceTextResources.TextResource.Resources.TV_SID_AGREE_TERMS_CONDITIONS_FEATURE_NOW);
                popup.ExtraData.Add("btn1_txt", HotkeyServiceTextResources.TextResource.Resources.COM_SID_ACCESSIBILITY_CAFEB_SETUP);
                popup.ExtraData.Add("btn2_txt", HotkeyServiceTextResources.TextResource.Resources.COM_SID_CANCEL);
                popup.ExtraData.Add("timeout", "60");
                // This marker is sent back in the popup's reply, and CheckPopupButtonEvent uses it
                // to recognise a T&C result.
                popup.ExtraData.Add("user_param", TERMS_AND_CONDITIONS_POPUP_PARAM);
                popup.ExtraData.Add("app_name", Tizen.Applications.Application.Current.ApplicationInfo.ApplicationId);
                AppControl.SendLaunchRequest(popup);
            }
            catch (Exception e)
            {
                Tizen.Log.Error(LOG_TAG, e.Message);
            }
        }

        private bool IsTermsAndConditionsNotAgreed()
        {
            int isAgree = 0;
            // If GetInstance returns null, isAgree stays 0 and the terms count as not agreed. Any
            // nonzero value means agreed.
            Terms.GetInstance()?.GetDisclaimerItemAgreement("tnc", ref isAgree);
            return (isAgree == 0);
        }

        private void TryToLaunchApplication(string hotkey)
        {
            // The preference key is the hotkey string itself. The assignment is checked before the
            // terms, so an unassigned key shows the toast even when the terms are not agreed.
            if (Tizen.Applications.Preference.Contains(hotkey))
            {
                if (IsTermsAndConditionsNotAgreed())
                {
                    LaunchTermsAndConditionsPopup();
                }
                else
                {
                    string applicationId = Tizen.Applications.Preference.Get<string>(hotkey);
                    // A key stored with a null value is ignored silently, with no toast.
                    if (applicationId == null)
                    {
                        return;
                    }
                    try
                    {
                        AppControl appControl = new AppControl
                        {
                            ApplicationId = applicationId
                        };
                        appControl.ExtraData.Add("__K_SPLASH_SCREEN", "LA_UI_DEFAULT");
                        AppControl.SendLaunchRequest(appControl);
                    }
                    catch (Exception e)
                    {
                        Tizen.Log.Error(LOG_TAG, e.Message);
                    }
                }
            }
            else
            {
                // Not found the shortcut key registered.
                LaunchToast(HotkeyServiceTextResources.TextResource.Resources.TV_SID_KM_CCAUG_NO_APP_ASSIGNED_THIS_KEY + " " + HotkeyServiceTextResources.TextResource.Resources.TV_SID_KM_CCAUG_OPEEN_APP_ASSIGN_PRESS_HOLD_KEY);
            }
        }

        private void TryToSaveFullscreenApp(string hotkey)
        {
            string partialAppId = Vconf.GetString(PARTIAL_APP_VCONF_KEY);
            // A non-empty partial-app id rejects the request before any fullscreen lookup.
            if (partialAppId.Length > 0)
            {
                // Partial app is not allowed.
                Tizen.Log.Info(LOG_TAG, "Partial app is not allowed : " + partialAppId);
                LaunchToast(HotkeyServiceTextResources.TextResource.Resources.TV_SID_KM_CCAUG_APP_NOT_AVAIL_CREATE_SHORTCUT_DIFFERENT_APP);
                return;
            }
            string fullscreenId = Tizen.TV.Application.AppContextExtension.GetFullscreenApplicationId();
            DownloadableApp downloadableApp = null;
            try
            {
                downloadableApp = new AppDB().GetDownloadableApp(fullscreenId);
            }
            catch (DownLoadableAppException e)
            {
                Tizen.Log.Error(LOG_TAG, e.Message);
            }
            // Downloadable apps skip the allowlist. If the AppDB lookup throws, downloadableApp
            // stays null and only the allowlist decides. Example: a fullscreen id that is not
            // downloadable and is not in the list gets the "not available" toast, and nothing is
            // saved.
            List<string> allowlist = LoadAllowlist();
            // Downloadable app is allowed all
            if ((downloadableApp == null) && (allowlist.FindIndex(x => x == fullscreenId) < 0))
            {
                // Not allowed app.
                Tizen.Log.Info(LOG_TAG, "App is not allowed : " + fullscreenId);
                LaunchToast(HotkeyServiceTextResources.TextResource.Resources.TV_SID_KM_CCAUG_APP_NOT_AVAIL_CREATE_SHORTCUT_DIFFERENT_APP);
                return;
            }

            // Convert the appid to the last launched android app because the fullscreen appid is android-launcher.
            if (fullscreenId == ANDROID_LAUNCHER_APP_ID)
            {
                // This swap happens after the allowlist check, so the launcher id itself must be
                // allowed or downloadable. The stored value becomes the last Android app id.
                fullscreenId = Vconf.GetString(LAST_ANDROID_APP_VCONF_KEY);
                Tizen.Log.Info(LOG_TAG, "fullscreen id is changed to " + fullscreenId);
            }

            // This overwrites any earlier assignment for this hotkey, and it is the value
            // TryToLaunchApplication reads on a later press.
            Tizen.Applications.Preference.Set(hotkey, fullscreenId);
            // The label comes from the downloadable app title if there is one, otherwise from the
            // ApplicationInfo label, falling back to the id. The search app is then given the
            // localized search text instead.
            string applicationLabel = downloadableApp?.Title ?? GetApplicationLabel(fullscreenId);
            if (fullscreenId.Equals(SEARCH_APP_ID))
            {
                applicationLabel = HotkeyServiceTextResources.TextResource.Resources.COM_TV_SID_SEARCH;
            }
            // The resource uses a printf-style %s, which becomes {0} so that string.Format can
            // insert the label. For example, "%s …" becomes "{0} …" with the label in place of
            // {0}.
            LaunchToast(string.Format(HotkeyServiceTextResources.TextResource.Resources.DREAM_IME_BODY_PS_HAS_BEEN_ASSIGNED?.Replace("%s", "{0}"), applicationLabel));
        }

        private void LaunchTermsAndConditionsSetupPage()
        {
            try
            {
                AppControl wizardAppControl = new AppControl
                {
                    ApplicationId = WIZARD_APP_ID
                };
                wizardAppControl.ExtraData.Add("type", "SMARTHUB_SETUP");
                AppControl.SendLaunchRequest(wizardAppControl);
            }
            catch (Exception e)
            {
                Tizen.Log.Error(LOG_TAG, e.Message);
            }
        }

        private bool CheckPopupButtonEvent(AppControlReceivedEventArgs args)
        {
            // Any app control whose caller is the alert popup app counts as a popup reply and
            // returns true, even when it is not a T&C result or its parsing throws. This keeps it
            // from being treated as a hotkey.
            if (args.ReceivedAppControl?.CallerApplicationId == ALERT_SYS_POPUP_APP_ID)
            {
                // The button click event is reached.
                try
                {
                    string buttonIndex = args.ReceivedAppControl.ExtraData?.Get("button")?.ToString();
                    string popupTypeString = args.ReceivedAppControl.ExtraData?.Get("user_param")?.ToString();
                    // A missing user_param or button extra gives a null here, and the resulting
                    // exception is caught and logged below. A button index of "0" is the first
                    // button, the setup one, which opens the Smart Hub setup wizard.
                    if (popupTypeString.Equals(TERMS_AND_CONDITIONS_POPUP_PARAM))
                    {
                        // Popup result is from T&C popup
                        if (buttonIndex.Equals("0"))
                        {
                            // The first button is touch
                            LaunchTermsAndConditionsSetupPage();
                        }
                    }
                }
                catch (Exception e)
                {
                    Tizen.Log.Error(LOG_TAG, e.Message);
                }
                return true;
            }
            return false;
        }

        protected override void OnAppControlReceived(AppControlReceivedEventArgs args)
        {
            base.OnAppControlReceived(args);
            // Popup replies return before the timer restart, so they do not extend the service's
            // lifetime.
            if (CheckPopupButtonEvent(args))
                return;

            string hotkey;
            // "press" is checked first. If both extras are present, only the press is handled.
            if (args.ReceivedAppControl.ExtraData.TryGet(HOTKEY_PRESS, out hotkey))
            {
                Tizen.Log.Info(LOG_TAG, "Press : " + hotkey);
                TryToLaunchApplication(hotkey);
            }
            else if (args.ReceivedAppControl.ExtraData.TryGet(HOTKEY_LONG_PRESS, out hotkey))
            {
                Tizen.Log.Info(LOG_TAG, "Longpress : " + hotkey);
                TryToSaveFullscreenApp(hotkey);
            }

            // Stopping and then starting resets the countdown. The service therefore exits 5 s
            // after the most recent hotkey request, not the first one.
            timer_.Stop();
            timer_.Start();
        }

        protected override void OnLocaleChanged(LocaleChangedEventArgs e)
        {
            base.OnLocaleChanged(e);

            try
            {
                // The Tizen locale is converted to a .NET culture name for the resource lookups.
                // If the conversion or the culture creation throws, the strings fall back to
                // en-US.
                HotkeyServiceTextResources.TextResource.Resources.Culture =
                    new System.Globalization.CultureInfo(Tizen.TV.Application.Utility.LanguageUtil.ConvertTizenLocaleToDotnetLocale(e.Locale));
            }
            catch
            {
                Tizen.Log.Error(LOG_TAG, "Failed to change Culture. restart required.");
                HotkeyServiceTextResources.TextResource.Resources.Culture = new System.Globalization.CultureInfo("en-US");
            }
        }

        private static void Main(string[] args)
        {
            var app = new App();
            // Run blocks until Exit is called, so Dispose runs only after the service ends.
            app.Run(args);
            app.Dispose();
        }

        private readonly string LOG_TAG = "HOTKEY_SERVICE";
        /// <summary>
        /// The interval is 5000 ms. It is only started and restarted in OnAppControlReceived.
        /// </summary>
        private System.Timers.Timer timer_ = new System.Timers.Timer(5000);
    }
}
