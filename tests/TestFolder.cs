/*
 * Gives each test a private temporary copy of the repository's bin folder and runs its programs
 * there under Mono, with XDG_DATA_HOME and PATH pointed into the folder and the repository's
 * stubs. Run captures exit code and trimmed output; RunUpdater drives the GUI updater by pressing
 * Return until its processes end. StandIn and Started replace a launched program with a script and
 * detect that it ran. Serve hosts an update list over HTTP and logs each request path. Dispose
 * kills every process tied to the folder, then deletes it, so tests run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]

namespace JobsTests
{
    /// <summary>A copy of bin/ in a folder of its own, where the programs run under Mono as a user runs them.</summary>
    public sealed class TestFolder : IDisposable
    {
        /// <summary>
        /// Found once by walking up from the test binaries to the folder holding AIODVFileList.sln.
        /// </summary>
        static readonly string Root = FindRoot();

        /// <summary>
        /// A fresh GUID-named folder in the temp directory, so concurrent or leftover copies never
        /// collide.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "jobs-" + Guid.NewGuid().ToString("N"));
        public string Bin => Path.Combine(Dir, "bin");
        /// <summary>
        /// The updater's log sits in the same VirtualStore mirror of Bin that the config tests use.
        /// </summary>
        public string Log => Path.Combine(Dir, "xdg", "VirtualStore", Bin.Substring(3), "logs", "AIODownload.log");
        HttpListener server;

        public TestFolder()
        {
            Directory.CreateDirectory(Bin);
            foreach (string file in Directory.GetFiles(Path.Combine(Root, "bin")))
                File.Copy(file, Path.Combine(Bin, Path.GetFileName(file)));
        }

        static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            // TrimEnd drops a trailing slash so that GetDirectoryName moves to the parent rather
            // than stripping only the slash.
            while (!File.Exists(Path.Combine(dir, "AIODVFileList.sln")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        public (int Code, string Out) Run(string exe, params string[] args)
        {
            using (Process p = Start(exe, args))
            {
                // Output is read to the end before waiting, so a full pipe cannot stall the child
                // while the test waits for it.
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(30000), exe + " did not end");
                // Trim turns an output of a bare newline into "".
                return (p.ExitCode, output.Trim());
            }
        }

        Process Start(string exe, string[] args)
        {
            var info = new ProcessStartInfo("mono") { WorkingDirectory = Bin, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(Bin, exe));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            // Asks Mono to map Windows-style paths and letter case onto the Linux file system.
            info.Environment["MONO_IOMAP"] = "all";
            // Redirects the data folder, where the VirtualStore copies and logs land, into this
            // test folder.
            info.Environment["XDG_DATA_HOME"] = Path.Combine(Dir, "xdg");
            // The stubs folder comes first on PATH, so its commands take the place of any
            // installed ones of the same name.
            info.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            return Process.Start(info);
        }

        /// <summary>Runs the updater, answering each dialog with Return, until it and its restarts have ended.</summary>
        public void RunUpdater(params string[] args)
        {
            using (Process p = Start("AIODVFileList.exe", args))
            {
                // Polls for at most 60 seconds, ending early once no process naming this folder
                // and the updater remains, which includes restarts started with -runas.
                for (int second = 0; second < 60 && Processes("AIODVFileList.exe").Any(); second++)
                {
                    Thread.Sleep(1000);
                    // Sends Return to the focused window, which closes any message box the updater
                    // is showing.
                    Process.Start("xdotool", "key Return").WaitForExit();
                }
            }
        }

        /// <summary>A program that the updater starts: a script that notes its arguments in name.args.</summary>
        public void StandIn(string name)
        {
            string path = Path.Combine(Bin, name);
            // The script writes its arguments, joined by spaces with a trailing newline, to
            // name.args; the path is single-quoted for the shell.
            File.WriteAllText(path, "#!/bin/sh\necho \"$@\" > '" + path + ".args'\n");
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        public bool Started(string name)
        {
            // Waits up to 50 × 200 ms = 10 s for the marker file before answering.
            for (int i = 0; i < 50 && !File.Exists(Path.Combine(Bin, name + ".args")); i++)
                Thread.Sleep(200);
            return File.Exists(Path.Combine(Bin, name + ".args"));
        }

        /// <summary>Serves Dir/srv (which holds updatefile_37/) on 127.0.0.1 and returns the port.</summary>
        public int Serve(string list)
        {
            string folder = Path.Combine(Dir, "srv", "updatefile_37");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "aiodvfilelist.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<file>" + list + "</file>");
            // Binding port 0 makes the system pick an unused port, which is then released and
            // reused for the HTTP listener.
            int port = FreePort();
            server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            // A background thread, so it never keeps the test process alive; the catch also
            // absorbs the error GetContext raises when Dispose closes the listener, after which
            // IsListening is false and the loop ends.
            new Thread(() =>
            {
                while (server.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = server.GetContext();
                        // Every request path is appended, one per line, which Requests returns.
                        File.AppendAllText(Path.Combine(Dir, "requests"), context.Request.Url.AbsolutePath + "\n");
                        // The URL path is appended to Dir/srv, so /updatefile_37/x maps to the
                        // file written by Served.
                        string file = Path.Combine(Dir, "srv") + context.Request.Url.AbsolutePath;
                        byte[] data = File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
                        // A missing file answers 404 with an empty body.
                        context.Response.StatusCode = File.Exists(file) ? 200 : 404;
                        context.Response.ContentLength64 = data.Length;
                        context.Response.OutputStream.Write(data);
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
            return port;
        }

        public void Served(string name, byte[] data) => File.WriteAllBytes(Path.Combine(Dir, "srv", "updatefile_37", name), data);

        public string Requests => File.Exists(Path.Combine(Dir, "requests")) ? File.ReadAllText(Path.Combine(Dir, "requests")) : "";

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>The processes whose command line names this folder's copy of exe.</summary>
        System.Collections.Generic.IEnumerable<int> Processes(string exe)
        {
            foreach (string proc in Directory.GetDirectories("/proc"))
            {
                string cmdline;
                try { cmdline = File.ReadAllText(Path.Combine(proc, "cmdline")); } catch (Exception) { continue; }
                // /proc/<pid>/cmdline holds the arguments separated by NUL characters; Contains
                // still finds both substrings, and entries that vanish or cannot be read are
                // skipped.
                if (cmdline.Contains(Dir) && cmdline.Contains(exe) && int.TryParse(Path.GetFileName(proc), out int pid))
                    yield return pid;
            }
        }

        public void Dispose()
        {
            foreach (int pid in Processes(""))
                try { Process.GetProcessById(pid).Kill(); } catch (Exception) { }
            if (server != null)
                server.Close();
            // Recursive delete removes bin, srv, xdg and the request log together.
            Directory.Delete(Dir, true);
        }
    }
}
