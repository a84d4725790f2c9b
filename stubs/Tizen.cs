// Stand-in for the Tizen TV platform, which is not on these machines: only the members that the
// service calls, working on the host folder's plain files (TIZEN_HOST_DIR, else the current folder).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Tizen
{
    /// <summary>
    /// The host folder's files, each of key=value lines; a missing file holds nothing.
    /// </summary>
    internal static class Host
    {
        internal static string PathOf(string file)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("TIZEN_HOST_DIR") ?? ".", file);
        }

        internal static IEnumerable<string> Lines(string file)
        {
            return File.Exists(PathOf(file)) ? File.ReadLines(PathOf(file)) : Array.Empty<string>();
        }

        internal static OrderedDictionary<string, string> Parse(IEnumerable<string> pairs)
        {
            var values = new OrderedDictionary<string, string>();
            foreach (string pair in pairs)
            {
                int split = pair.IndexOf('=');
                if (split > 0)
                {
                    values[pair.Substring(0, split)] = pair.Substring(split + 1);
                }
            }
            return values;
        }

        internal static OrderedDictionary<string, string> Read(string file)
        {
            return Parse(Lines(file));
        }
    }

    public static class Log
    {
        public static void Info(string tag, string message)
        {
            Console.Error.WriteLine("I/" + tag + ": " + message);
        }

        public static void Error(string tag, string message)
        {
            Console.Error.WriteLine("E/" + tag + ": " + message);
        }
    }
}

namespace Tizen.Applications
{
    public class DirectoryInfo
    {
        /// <summary>
        /// The res/ folder beside the service's assembly.
        /// </summary>
        public string Resource => AppContext.BaseDirectory + "res/";
    }

    public class ApplicationInfo
    {
        public ApplicationInfo(string applicationId)
        {
            ApplicationId = applicationId;
        }

        public string ApplicationId { get; }

        /// <summary>
        /// The label in apps.txt; an app that is not installed there throws.
        /// </summary>
        public string Label => Host.Read("apps.txt").TryGetValue(ApplicationId, out string label)
            ? label : throw new ArgumentException("Application is not installed : " + ApplicationId);
    }

    public abstract class Application : IDisposable
    {
        public static Application Current { get; protected set; }

        public ApplicationInfo ApplicationInfo { get; } = new ApplicationInfo(Assembly.GetEntryAssembly().GetName().Name);

        public DirectoryInfo DirectoryInfo { get; } = new DirectoryInfo();

        public void Dispose()
        {
            Current = null;
        }
    }

    public class ServiceApplication : Application
    {
        private readonly BlockingCollection<string> lines_ = new BlockingCollection<string>();
        private readonly CancellationTokenSource exit_ = new CancellationTokenSource();

        /// <summary>
        /// Calls OnCreate, then hands each line of standard input, in order, to this thread until
        /// Exit is called: "locale=..." is a language change, any other line an app-control request.
        /// </summary>
        public void Run(string[] args)
        {
            Current = this;
            OnCreate();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    lines_.Add(line);
                }
            }) { IsBackground = true }.Start();
            try
            {
                foreach (string line in lines_.GetConsumingEnumerable(exit_.Token))
                {
                    if (line.StartsWith("locale="))
                    {
                        OnLocaleChanged(new LocaleChangedEventArgs(line.Substring("locale=".Length)));
                    }
                    else if (line.Trim().Length > 0)
                    {
                        OnAppControlReceived(new AppControlReceivedEventArgs(new ReceivedAppControl(line)));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Exit was called.
            }
        }

        public void Exit()
        {
            exit_.Cancel();
        }

        protected virtual void OnCreate()
        {
        }

        protected virtual void OnAppControlReceived(AppControlReceivedEventArgs e)
        {
        }

        protected virtual void OnLocaleChanged(LocaleChangedEventArgs e)
        {
        }
    }

    public class AppControl
    {
        public string ApplicationId { get; set; }

        public ExtraDataCollection ExtraData { get; } = new ExtraDataCollection();

        /// <summary>
        /// Prints "launch &lt;app id&gt;", then " key=value" for each extra in the order added.
        /// </summary>
        public static void SendLaunchRequest(AppControl launchRequest)
        {
            Console.WriteLine("launch " + launchRequest.ApplicationId
                + string.Concat(launchRequest.ExtraData.Items.Select(extra => " " + extra.Key + "=" + extra.Value)));
        }

        public class ExtraDataCollection
        {
            internal readonly OrderedDictionary<string, string> Items = new OrderedDictionary<string, string>();

            public void Add(string key, string value)
            {
                Items.Add(key, value);
            }

            public object Get(string key)
            {
                return Items[key];
            }

            public bool TryGet(string key, out string value)
            {
                return Items.TryGetValue(key, out value);
            }
        }
    }

    public class ReceivedAppControl : AppControl
    {
        /// <summary>
        /// One request line of space-separated key=value pairs; "caller" sets the caller.
        /// </summary>
        internal ReceivedAppControl(string request)
        {
            foreach (KeyValuePair<string, string> pair in Host.Parse(request.Split(' ')))
            {
                if (pair.Key == "caller")
                {
                    CallerApplicationId = pair.Value;
                }
                else
                {
                    ExtraData.Add(pair.Key, pair.Value);
                }
            }
        }

        public string CallerApplicationId { get; }
    }

    public class AppControlReceivedEventArgs : EventArgs
    {
        internal AppControlReceivedEventArgs(ReceivedAppControl receivedAppControl)
        {
            ReceivedAppControl = receivedAppControl;
        }

        public ReceivedAppControl ReceivedAppControl { get; }
    }

    public class LocaleChangedEventArgs : EventArgs
    {
        internal LocaleChangedEventArgs(string locale)
        {
            Locale = locale;
        }

        public string Locale { get; }
    }

    /// <summary>
    /// The service's preferences, kept in preference.txt so that they outlive the run.
    /// </summary>
    public static class Preference
    {
        public static bool Contains(string key)
        {
            return Host.Read("preference.txt").ContainsKey(key);
        }

        public static T Get<T>(string key)
        {
            return (T)Convert.ChangeType(Host.Read("preference.txt")[key], typeof(T));
        }

        public static void Set(string key, object value)
        {
            OrderedDictionary<string, string> values = Host.Read("preference.txt");
            values[key] = value.ToString();
            File.WriteAllLines(Host.PathOf("preference.txt"), values.Select(pair => pair.Key + "=" + pair.Value));
        }
    }
}

namespace Tizen.TV.Device.Terms
{
    public class Terms
    {
        public static Terms GetInstance()
        {
            return new Terms();
        }

        /// <summary>
        /// Sets agreed from terms.txt; an item that is not there leaves it as it was.
        /// </summary>
        public void GetDisclaimerItemAgreement(string item, ref int agreed)
        {
            if (Host.Read("terms.txt").TryGetValue(item, out string value))
            {
                agreed = int.Parse(value);
            }
        }
    }
}

namespace Tizen.TV.DownloadableApplications
{
    public class DownLoadableAppException : Exception
    {
        public DownLoadableAppException(string message) : base(message)
        {
        }
    }

    public class DownloadableApp
    {
        public string Title { get; internal set; }
    }

    public class AppDB
    {
        /// <summary>
        /// The app in downloadable.txt; an app that is not there throws.
        /// </summary>
        public DownloadableApp GetDownloadableApp(string applicationId)
        {
            if (Host.Read("downloadable.txt").TryGetValue(applicationId, out string title))
            {
                return new DownloadableApp { Title = title };
            }
            throw new DownLoadableAppException("Not a downloadable app : " + applicationId);
        }
    }
}

namespace Tizen.TV.System
{
    public static class Vconf
    {
        /// <summary>
        /// The value in vconf.txt; a key that is not set reads "".
        /// </summary>
        public static string GetString(string key)
        {
            return Host.Read("vconf.txt").GetValueOrDefault(key, "");
        }
    }
}

namespace Tizen.TV.Application
{
    public static class AppContextExtension
    {
        /// <summary>
        /// The app on screen: the first line of fullscreen.txt.
        /// </summary>
        public static string GetFullscreenApplicationId()
        {
            return Host.Lines("fullscreen.txt").FirstOrDefault() ?? "";
        }
    }
}

namespace Tizen.TV.Application.Utility
{
    public static class LanguageUtil
    {
        /// <summary>
        /// Drops what follows a '.' and turns '_' into '-': "ko_KR.UTF-8" gives "ko-KR".
        /// </summary>
        public static string ConvertTizenLocaleToDotnetLocale(string locale)
        {
            return locale.Split('.')[0].Replace('_', '-');
        }
    }
}
