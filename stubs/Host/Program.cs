// Part of the stand-in host: the start. It binds the externs of src/ first, then opens what the
// native program opened at login (the main frame with MainWindowHook, then WelcomeWindow or the
// window named on the command line), and reads the typed commands of the README.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Host
{
    public static class Program
    {
        static bool booted;

        public static int Main(string[] args)
        {
            Boot();
            Start(args);
            // Ends at once, with no runtime shutdown: that would call back into the stand-in's
            // delegates while the runtime is being torn down.
            Console.Out.Flush();
            _exit(0);
            return 0;
        }

        [DllImport("libc")]
        static extern void _exit(int status);

        /// <summary>
        /// Binds every extern before any project method that calls one is compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Boot()
        {
            if (booted)
                return;
            booted = true;
            Dom.Register();
            Dom.RegisterElementCalls();
            Printing.Register();
            Devices.Register();
            BarTenderHost.Register();
            Pda.Register();
            Services.Register();
        }

        /// <summary>
        /// The folder that holds views/ and db/: the working folder or one above the program.
        /// </summary>
        public static string Root()
        {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                if (Directory.Exists(Path.Combine(dir.FullName, "views")) && Directory.Exists(Path.Combine(dir.FullName, "db")))
                    return dir.FullName;
            return Directory.GetCurrentDirectory();
        }

        /// <summary>
        /// Connects DB to the server stand-in and LDB to the local database file.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Connect()
        {
            var root = Root();
            Shell.ViewsDir = Path.Combine(root, "views");
            RaldeRix.Model.DB.SetConnection((IntPtr)Server.Remote);
            RaldeRix.Model.LDB.SetConnection((IntPtr)Server.Local);
            RaldeRix.Control.HikvisionVideo.Log = Shell.Print;
            Server.OpenLocal(Environment.GetEnvironmentVariable("WMS_LOCAL_DB") ?? Path.Combine(root, "local.db"), Path.Combine(root, "db", "local.sql"), Path.Combine(root, "db", "area.sql"));
        }

        /// <summary>
        /// The main frame, then WelcomeWindow or the window named with its argument.
        /// </summary>
        public static void Open(string[] args)
        {
            Shell.Open("MainWindowHook", null);
            if (args.Length == 0)
                Shell.Open("WelcomeWindow", null);
            else
                Shell.Open(args[0], args.Length > 1 ? Shell.Args(args[0], args[1]) : null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Start(string[] args)
        {
            Connect();
            Open(args);
            Services.RunPending();
            Shell.Run(Console.In);
        }
    }
}
