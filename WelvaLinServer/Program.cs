/*
 * Resolves the port (default 8080) and full paths of the project file and plug-in folder,
 * defaulting to Project.db and plugins beside the executable, then initializes and starts a
 * CServer, returning 1 if either fails. The main thread then waits on one event before shutting
 * the server down and returning 0.
 */
using System;
using System.IO;
using System.Threading;
using WelvaLin.TMPEngine;

namespace WelvaLinServer
{
    /// <summary>
    /// Starts the tile-map server with the plug-ins of a folder and runs until Ctrl+C or the end
    /// of input. Arguments: [port] [project file] [plug-in folder].
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            string baseDir = AppContext.BaseDirectory;
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            string projectFile = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(baseDir, "Project.db"));
            string pluginFolder = Path.GetFullPath(args.Length > 2 ? args[2] : Path.Combine(baseDir, "plugins"));

            CServer server = new CServer();
            // The || short-circuits, so Start runs only after Init succeeds.
            if (!server.Init(port, projectFile, pluginFolder) || !server.Start())
            {
                Console.Error.WriteLine("The server did not start: " + server.GetLastError());
                return 1;
            }
            Console.WriteLine("Listening on http://127.0.0.1:" + server.Port + "/");
            Console.WriteLine("Commands: " + string.Join(", ", server.GetSupportCmds()));

            ManualResetEvent stop = new ManualResetEvent(false);
            // Cancelling the default termination lets the shutdown steps below run.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            // Marked as background so a thread still blocked in ReadLine cannot keep the process
            // alive after Main returns.
            new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
            stop.WaitOne();

            server.Stop();
            server.DeInit();
            CServer.Cleanup();
            return 0;
        }
    }
}
