using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Wms.Tests
{
    /// <summary>
    /// The stand-in host, booted once before any test runs project code: tests run typed commands
    /// through it as the program joins the classes, and read what it printed.
    /// </summary>
    public class HostFixture : IDisposable
    {
        readonly string localDb = Path.Combine(Path.GetTempPath(), "wms-tests-" + Guid.NewGuid().ToString("N") + ".db");

        public HostFixture()
        {
            Environment.SetEnvironmentVariable("WMS_LOCAL_DB", localDb);
            Host.Program.Boot();
            Host.Program.Connect();
        }

        public void Dispose()
        {
            File.Delete(localDb);
        }

        public static string[] Run(string script)
        {
            return Capture(() => Host.Shell.Run(new StringReader(script.Replace("\r", ""))));
        }

        /// <summary>
        /// Runs a script written one command a line, with ` for the JSON quotes.
        /// </summary>
        public static string[] Lines(params string[] lines)
        {
            return Run(string.Join("\n", lines).Replace('`', '"'));
        }

        /// <summary>
        /// Runs lines as Lines does, with no reply left waiting from one test for the next.
        /// </summary>
        public static string[] Fresh(params string[] lines)
        {
            Host.Server.Forget();
            var output = Lines(lines);
            Host.Server.Forget();
            return output;
        }

        /// <summary>
        /// Opens a window from C# with arguments JSON cannot give, then runs lines as Lines writes them.
        /// </summary>
        public static string[] RunWith(string className, object args, params string[] lines)
        {
            return Capture(() =>
            {
                Host.Shell.Open(className, args);
                Host.Shell.Run(new StringReader(string.Join("\n", lines).Replace('`', '"')));
            });
        }

        /// <summary>
        /// RunWith after the replies that the window's opening needs (its OnLoad reads them).
        /// </summary>
        public static string[] RunWith(string replies, string className, object args, params string[] lines)
        {
            return Capture(() =>
            {
                Host.Shell.Run(new StringReader(replies.Replace('`', '"')));
                Host.Shell.Open(className, args);
                Host.Shell.Run(new StringReader(string.Join("\n", lines).Replace('`', '"')));
            });
        }

        /// <summary>
        /// Asserts that no line of a run starts with EXCEPTION or NOT FOUND, or with any of more (e.g. "NO VIEW").
        /// </summary>
        public static void Clean(string[] output, params string[] more)
        {
            var bad = output.FirstOrDefault(l => l.StartsWith("EXCEPTION") || l.StartsWith("NOT FOUND") || more.Any(m => l.StartsWith(m)));
            Assert.True(bad == null, bad);
        }

        /// <summary>
        /// The alerts that a run printed, whole lines.
        /// </summary>
        public static string[] Alerts(string[] output)
        {
            return output.Where(l => l.StartsWith("ALERT")).ToArray();
        }

        /// <summary>
        /// What the alerts of a run said, without the title before ": ".
        /// </summary>
        public static string[] AlertMessages(string[] output)
        {
            return output.Where(l => l.StartsWith("ALERT")).Select(l => l.Substring(l.IndexOf(": ") + 2)).ToArray();
        }

        /// <summary>
        /// The calls to the server that a run printed.
        /// </summary>
        public static string[] Server(string[] output)
        {
            return output.Where(l => l.StartsWith("SERVER ")).ToArray();
        }

        /// <summary>
        /// The one line of a run that starts so (a screen that `show` printed).
        /// </summary>
        public static string Screen(string[] output, string start)
        {
            return output.Single(l => l.StartsWith(start));
        }

        public static string[] Capture(Action action)
        {
            var output = new StringWriter();
            Host.Shell.Out = output;
            action();
            return output.ToString().Split('\n').Select(l => l.TrimEnd()).Where(l => l.Length > 0).ToArray();
        }
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }
}
