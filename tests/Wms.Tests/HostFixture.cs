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
