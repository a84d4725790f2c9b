/*
 * Runs the built service as a separate process for each case, on a new temporary host folder whose
 * key=value files the Tizen classes read: preferences, terms agreement, installed apps,
 * downloadable apps, vconf keys and the app on screen. Requests go in as standard-input lines. The
 * assertions compare the exact "launch ..." lines the service printed, in order. Service.Run also
 * requires the process to exit with code 0 within 60 seconds.
 */
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace com.quavilor.tv.hotkey_service.Tests
{
    /// <summary>
    /// Run compares whole printed lines, so these must match the service's output character for
    /// character, including the spaces inside values.
    /// </summary>
    internal static class Expected
    {
        internal const string NoAppAssigned = "launch org.tizen.alert-syspopup type=toast timeout=3 text=No app is assigned to this key. To assign one, open an app, then press and hold this key.";

        internal const string NotAvailable = "launch org.tizen.alert-syspopup type=toast timeout=3 text=A shortcut can't be made for this app. Try a different app.";

        internal const string TermsPopup = "launch org.tizen.alert-syspopup type=title_message_2button title=Terms & Conditions text=To use this feature, agree to the Terms & Conditions. Agree now? btn1_txt=Set Up btn2_txt=Cancel timeout=60 user_param=TnC app_name=com.quavilor.tv.hotkey_service";
    }

    public class IdleExitTest
    {
        [Fact]
        public void ExitsByItselfNoSoonerThanFiveSecondsAfterTheLastRequest()
        {
            using Process service = Service.Start(Service.NewHost());
            service.StandardInput.WriteLine("press=red");
            Thread.Sleep(2000);
            // The stopwatch starts just before the second write, so its reading can only
            // undercount the time since the last request.
            Stopwatch sinceLastRequest = Stopwatch.StartNew();
            service.StandardInput.WriteLine("press=red");
            // Closing input does not end the Run loop, because the collection is never marked
            // complete, so the process ends only once the service calls Exit.
            service.StandardInput.Close();

            Assert.True(service.WaitForExit(60000));
            Assert.True(sinceLastRequest.ElapsedMilliseconds >= 5000, sinceLastRequest.ElapsedMilliseconds + " ms");
            Assert.Equal(0, service.ExitCode);
        }
    }

    public class PressTest
    {
        [Fact]
        public void AssignedKeyWithTermsAgreedLaunchesTheApp()
        {
            // Red is assigned and the terms item reads 1, so the press is expected to launch the
            // app with the splash-screen extra.
            string host = Service.NewHost(("preference.txt", "red=com.example.app"), ("terms.txt", "tnc=1"));

            Assert.Equal(new[] { "launch com.example.app __K_SPLASH_SCREEN=LA_UI_DEFAULT" }, Service.Run(host, "press=red"));
        }

        [Fact]
        public void UnassignedKeyToastsNoAppAssigned()
        {
            Assert.Equal(new[] { Expected.NoAppAssigned }, Service.Run(Service.NewHost(), "press=red"));
        }
    }

    public class TermsTest
    {
        [Fact]
        public void AssignedKeyWithTermsNotAgreedShowsTheTermsPopup()
        {
            string host = Service.NewHost(("preference.txt", "red=com.example.app"), ("terms.txt", "tnc=0"));

            Assert.Equal(new[] { Expected.TermsPopup }, Service.Run(host, "press=red"));
        }

        [Fact]
        public void OnlyTheFirstButtonOfTheTermsPopupOpensTheSetup()
        {
            // With no terms.txt, GetDisclaimerItemAgreement leaves the service's own starting
            // value in place, and the press is expected to bring up the terms popup.
            string host = Service.NewHost(("preference.txt", "red=com.example.app"));

            // Only the button=0 reply should open the setup wizard. The button=1 reply and a press
            // sent from the popup's caller must print nothing.
            string[] launches = Service.Run(host, "press=red",
                "caller=org.tizen.alert-syspopup button=0 user_param=TnC",
                "caller=org.tizen.alert-syspopup button=1 user_param=TnC",
                "caller=org.tizen.alert-syspopup press=red");

            Assert.Equal(new[] { Expected.TermsPopup, "launch org.tizen.wizard type=SMARTHUB_SETUP" }, launches);
        }
    }

    public class LongPressTest
    {
        /// <summary>
        /// Red holds "com.example.old" before the long press; the press after it launches what red
        /// holds then.
        /// </summary>
        [Theory]
        [InlineData("com.quavilor.tv.searchall", "vconf.txt", "memory/appfw/current_partial_appid=", "Search has been assigned.", "com.quavilor.tv.searchall")]
        [InlineData("com.example.game", "downloadable.txt", "com.example.game=Game", "Game has been assigned.", "com.example.game")]
        [InlineData("com.quavilor.tv.android-launcher", "vconf.txt", "db/appfw/last_android_appid=com.example.tube", "Tube has been assigned.", "com.example.tube")]
        [InlineData("com.quavilor.tv.searchall", "vconf.txt", "memory/appfw/current_partial_appid=com.example.partial", null, "com.example.old")]
        [InlineData("com.example.other", "downloadable.txt", "com.example.game=Game", null, "com.example.old")]
        public void AssignsTheAppOnScreenOrRefusesIt(string fullscreen, string file, string text, string assigned, string launched)
        {
            // The first three rows should be assigned: Search with an empty partial id, Game found
            // in downloadable.txt, and Tube through its apps.txt label. The last two rows should
            // be refused, leaving red on com.example.old.
            string host = Service.NewHost(("fullscreen.txt", fullscreen), (file, text), ("terms.txt", "tnc=1"),
                ("preference.txt", "red=com.example.old"), ("apps.txt", "com.example.tube=Tube"));

            // Both requests go to one run, so the press reads the preference written by the long
            // press.
            string[] launches = Service.Run(host, "longpress=red", "press=red");

            // A null assigned text marks a refused app, which is expected to toast NotAvailable
            // instead.
            string toast = assigned == null ? Expected.NotAvailable : "launch org.tizen.alert-syspopup type=toast timeout=3 text=" + assigned;
            Assert.Equal(new[] { toast, "launch " + launched + " __K_SPLASH_SCREEN=LA_UI_DEFAULT" }, launches);
        }
    }

    public class LanguageTest
    {
        [Fact]
        public void TextsFollowTheLocaleAndFallBackToEnglish()
        {
            // "@@" is not a usable locale, so the second press is expected to fall back to the
            // English text.
            string[] launches = Service.Run(Service.NewHost(), "locale=ko_KR.UTF-8", "press=red", "locale=@@", "press=red");

            Assert.Equal(new[]
            {
                "launch org.tizen.alert-syspopup type=toast timeout=3 text=이 키에 지정된 앱이 없습니다. 앱을 지정하려면 앱을 연 다음 이 키를 길게 누르세요.",
                Expected.NoAppAssigned,
            }, launches);
        }
    }
}
