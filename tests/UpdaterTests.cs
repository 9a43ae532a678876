/*
 * End-to-end tests of the updater under Mono, each against a local HTTP server that serves an
 * update list and files, with a gateway set by configed.exe. They check which files are fetched or
 * replaced, which programs are started with which arguments, and what the log records. They also
 * cover an installer run, an unreachable gateway and missing or incomplete configuration.
 */
using System;
using System.IO;
using System.Diagnostics;
using Xunit;

namespace JobsTests
{
    public class UpdaterTests
    {
        /// <summary>
        /// The same moment as ListTime, in the "name;yyyy/MM/dd HH:mm" form that list entries use
        /// for comparison with a file's last-write time.
        /// </summary>
        const string Time = "2024/05/01 10:20";
        static readonly DateTime ListTime = new DateTime(2024, 5, 1, 10, 20, 0);

        /// <summary>
        /// Builds a folder that serves the list, sets the gateway to it and replaces both
        /// launchable programs with argument-recording scripts.
        /// </summary>
        static TestFolder Folder(string list, out int port)
        {
            var folder = new TestFolder();
            port = folder.Serve(list);
            Assert.Equal(0, folder.Run("configed.exe", "gateway", "set", "127.0.0.1", port.ToString()).Code);
            folder.StandIn("aiodv-viewer.exe");
            folder.StandIn("cmdsvr.exe");
            return folder;
        }

        [Fact]
        public void UpToDateListStartsTheProgramOrCmdSvr()
        {
            using (var folder = Folder("<count>1</count><file1>present.txt;" + Time + "</file1>", out _))
            {
                string present = Path.Combine(folder.Bin, "present.txt");
                File.WriteAllText(present, "old");
                // Matching the list's time makes present.txt count as up to date, so only the list
                // is fetched and the content stays "old".
                File.SetLastWriteTime(present, ListTime);

                folder.RunUpdater();
                Assert.Equal("/updatefile_37/aiodvfilelist.xml\n", folder.Requests);
                Assert.True(folder.Started("aiodv-viewer.exe"));
                // Without -cmdsvr only the viewer starts; the second run with -cmdsvr starts only
                // cmdsvr.exe.
                Assert.False(folder.Started("cmdsvr.exe"));

                File.Delete(Path.Combine(folder.Bin, "aiodv-viewer.exe.args"));
                folder.RunUpdater("-cmdsvr");
                Assert.True(folder.Started("cmdsvr.exe"));
                Assert.False(File.Exists(Path.Combine(folder.Bin, "aiodv-viewer.exe.args")));
                Assert.Equal("old", File.ReadAllText(present));
            }
        }

        [Fact]
        public void MissingFileAsksRestartsWithRunasAndDownloadsTheList()
        {
            // One directory, one file, a self entry and one certificate, each with the list time.
            string list = "<directorycount>1</directorycount><directory1>newdir</directory1>"
                + "<count>1</count><file1>new.txt;" + Time + "</file1><self>tool.dll;" + Time + "</self>"
                + "<certcount>1</certcount><cert1>ca.crt;" + Time + "</cert1>";
            using (var folder = Folder(list, out _))
            {
                folder.Served("new.txt", new byte[] { 1, 2, 3 });
                folder.Served("tool.dll", new byte[] { 4 });
                folder.Served("ca.crt", new byte[] { 5 });
                // An existing tool.dll with other bytes is expected to be kept as tool.dllold when
                // the self entry replaces it.
                File.WriteAllBytes(Path.Combine(folder.Bin, "tool.dll"), new byte[] { 9 });
                folder.StandIn("AddCertification.exe");

                folder.RunUpdater();

                Assert.True(Directory.Exists(Path.Combine(folder.Bin, "newdir")));
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(folder.Bin, "new.txt")));
                // The downloaded file takes the list's time as its last-write time, so the next
                // run sees it as current.
                Assert.Equal(ListTime, File.GetLastWriteTime(Path.Combine(folder.Bin, "new.txt")));
                Assert.Equal(new byte[] { 4 }, File.ReadAllBytes(Path.Combine(folder.Bin, "tool.dll")));
                Assert.Equal(new byte[] { 9 }, File.ReadAllBytes(Path.Combine(folder.Bin, "tool.dllold")));
                Assert.Equal(new byte[] { 5 }, File.ReadAllBytes(Path.Combine(folder.Bin, "ca.crt")));
                Assert.True(folder.Started("AddCertification.exe"));
                // AddCertification.exe receives the certificate's file name as its single
                // argument.
                Assert.Equal("ca.crt\n", File.ReadAllText(Path.Combine(folder.Bin, "AddCertification.exe.args")));
                // Shows that the run went through the elevated restart path before downloading.
                Assert.Contains("Download Request (Administrator Privileges)", File.ReadAllText(folder.Log));
                Assert.True(folder.Started("aiodv-viewer.exe"));
            }
        }

        [Fact]
        public void NewerInstallVersionDownloadsAndRunsTheInstaller()
        {
            using (var folder = Folder("<installversion>1.0.0.2</installversion><install>setup.exe;" + Time + "</install>", out _))
            {
                string marker = Path.Combine(folder.Bin, "setup.exe.args");
                string source = Path.Combine(folder.Dir, "setup.cs");
                File.WriteAllText(source, "class Setup { static void Main() { System.IO.File.WriteAllText(@\"" + marker + "\", \"ran\"); } }");
                // Compiles a small program into the served folder with mcs, so the downloaded
                // installer can really run and write its marker.
                Process.Start("mcs", "-out:" + Path.Combine(folder.Dir, "srv", "updatefile_37", "setup.exe") + " " + source).WaitForExit();
                File.WriteAllText(Path.Combine(folder.Bin, "AIOVER.ini"), "[INSTALL]\r\nVERSION=1.0.0.1\r\n");

                folder.RunUpdater();

                Assert.True(folder.Started("setup.exe"));
                Assert.Contains("/updatefile_37/setup.exe", folder.Requests);
                Assert.DoesNotContain("[Install] Installation failed", File.ReadAllText(folder.Log));
                // When the installer runs, the viewer is not started.
                Assert.False(folder.Started("aiodv-viewer.exe"));
            }
        }

        [Fact]
        public void UnreachableGatewayStillStartsTheProgram()
        {
            using (var folder = new TestFolder())
            {
                // A port with no listener, so the connection fails.
                folder.Run("configed.exe", "gateway", "set", "127.0.0.1", TestFolder.FreePort().ToString());
                folder.StandIn("aiodv-viewer.exe");

                folder.RunUpdater();

                Assert.Contains("Connection failed", File.ReadAllText(folder.Log));
                Assert.True(folder.Started("aiodv-viewer.exe"));
            }
        }

        [Fact]
        public void NoConfigNoGatewayAndRunCurrentPathStopBeforeTheUpdate()
        {
            using (var folder = Folder("<count>0</count>", out int port))
            {
                // With the VirtualStore copy gone, the Config.ini beside the program is read, and
                // its empty IP ends the run with "Connection failed(config)".
                File.Delete(Path.Combine(folder.Dir, "xdg", "VirtualStore", folder.Bin.Substring(3), "Config.ini"));
                File.WriteAllText(Path.Combine(folder.Bin, "Config.ini"), "[GATEWAY]\r\nIP=\r\n");
                folder.RunUpdater();
                Assert.Contains("Connection failed(config)", File.ReadAllText(folder.Log));

                File.Delete(Path.Combine(folder.Bin, "Config.ini"));
                folder.RunUpdater();
                // With no Config.ini at all, the run stops before any request, and the empty
                // request log confirms both runs so far never contacted the server.
                Assert.Contains("Fail : not exist configfile", File.ReadAllText(folder.Log));
                Assert.Equal("", folder.Requests);

                File.Delete(Path.Combine(folder.Bin, "aiodv-viewer.exe.args"));
                // RUNCURRENTPATH=true with a list naming no files ends in a redistribution-package
                // failure, and the viewer is not started.
                File.WriteAllText(Path.Combine(folder.Bin, "Config.ini"), "[OPTION]\r\nRUNCURRENTPATH=true\r\n");
                folder.Run("configed.exe", "gateway", "set", "127.0.0.1", port.ToString());
                folder.RunUpdater();
                Assert.Contains("Redistribution package failed: no installation file found", File.ReadAllText(folder.Log));
                Assert.False(folder.Started("aiodv-viewer.exe"));
            }
        }
    }
}
