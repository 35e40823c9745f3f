/*
 * End-to-end tests that run the built UniDownloads program as a separate dotnet process against a
 * local pyftpdlib FTP server, then check the files it leaves behind. Each test builds a Site,
 * which lays out a throwaway folder tree, copies in the program and reserves a port. Archives are
 * created before StartServer, and RunProgram waits for the program and requires exit code 0.
 * Results are read from the app folder (downloaded zip, lastSynk.ini, log.txt) and from the
 * destination under the working folder. Dispose stops the server and deletes the whole tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace UniDownloads.Tests
{
    public class ProgramTests
    {
        // On Linux the program's destination "C:\ConTeTs\rigacmd\" is one folder of that very
        // name inside the working directory.
        const string Destination = "C:\\ConTeTs\\rigacmd\\";

        /// <summary>
        /// One temporary site: an FTP root with an UNIEMENS/ folder, a fresh copy of the built
        /// program and a working folder, with a pyftpdlib server on a free 127.0.0.1 port.
        /// </summary>
        class Site : IDisposable
        {
            public string Root, Uniemens, App, Work, Dest;
            public int Port;
            /// <summary>
            /// Stays null until StartServer runs, so Dispose only kills a server that was started.
            /// </summary>
            Process server;

            public Site()
            {
                // The GUID in "N" format gives each Site its own root, so tests never share files.
                Root = Path.Combine(Path.GetTempPath(), "unidownloads-" + Guid.NewGuid().ToString("N"));
                Uniemens = Path.Combine(Root, "ftp", "UNIEMENS");
                App = Path.Combine(Root, "app");
                Work = Path.Combine(Root, "work");
                Dest = Path.Combine(Work, Destination);
                Directory.CreateDirectory(Uniemens);
                Directory.CreateDirectory(App);
                Directory.CreateDirectory(Work);
                // These three files are what dotnet needs to run the dll from App, which keeps the
                // files the tests look for in App separate for each site.
                foreach (string name in new[] { "UniDownloads.dll", "UniDownloads.runtimeconfig.json", "UniDownloads.deps.json" })
                {
                    File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(App, name));
                }

                // Binding to port 0 lets the OS choose a free port. The listener is stopped at
                // once so pyftpdlib can bind that port later.
                TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
            }

            /// <summary>
            /// Each entry's text is its own name, so a test can check an extracted file by
            /// comparing its content with its path, e.g. "sub/inner.txt".
            /// </summary>
            public void MakeZip(string name, params string[] entries)
            {
                string zipPath = Path.Combine(Uniemens, name);
                using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                {
                    foreach (string entry in entries)
                    {
                        using (StreamWriter sw = new StreamWriter(zip.CreateEntry(entry).Open()))
                        {
                            sw.Write(entry);
                        }
                    }
                }
                // A fixed past time keeps the comparison with lastSynk.ini free of clock and
                // time zone gaps.
                File.SetLastWriteTimeUtc(zipPath, new DateTime(2020, 6, 1, 12, 0, 0, DateTimeKind.Utc));
            }

            public void StartServer()
            {
                ProcessStartInfo psi = new ProcessStartInfo("/usr/bin/python3");
                // The served root is the ftp folder, so the UNIEMENS folder appears as /UNIEMENS/
                // on the server.
                foreach (string arg in new[] { "-m", "pyftpdlib", "-i", "127.0.0.1", "-p", Port.ToString(), "-d", Path.Combine(Root, "ftp"), "-u", "<FTP_USERNAME>", "-P", "<FTP_PASSWORD>" })
                {
                    psi.ArgumentList.Add(arg);
                }
                psi.RedirectStandardError = true;
                server = Process.Start(psi);
                // Reading stderr asynchronously drains the server's log output, so a full pipe
                // cannot block the server.
                server.BeginErrorReadLine();

                // Polls the port every 100 ms. Once i reaches 100 the filter is false and the
                // SocketException escapes, failing the test after about ten seconds.
                for (int i = 0; ; i++)
                {
                    try
                    {
                        // A successful connect shows the server is listening. The client is only
                        // opened and disposed.
                        using (TcpClient client = new TcpClient("127.0.0.1", Port))
                        {
                            return;
                        }
                    }
                    catch (SocketException) when (i < 100)
                    {
                        Thread.Sleep(100);
                    }
                }
            }

            public void RunProgram()
            {
                ProcessStartInfo psi = new ProcessStartInfo("dotnet");
                psi.ArgumentList.Add(Path.Combine(App, "UniDownloads.dll"));
                psi.WorkingDirectory = Work;
                // Points the program at the local server's UNIEMENS folder on the reserved port.
                psi.Environment["UNIDOWNLOADS_FTP"] = "ftp://127.0.0.1:" + Port + "/UNIEMENS/";
                psi.RedirectStandardOutput = true;
                using (Process p = Process.Start(psi))
                {
                    // Draining stdout before waiting avoids a deadlock if the program fills the
                    // pipe.
                    p.StandardOutput.ReadToEnd();
                    Assert.True(p.WaitForExit(60000));
                    Assert.Equal(0, p.ExitCode);
                }
            }

            public DateTime LastSynk()
            {
                // After a failed or empty run, the tests expect this value to stay at 1980-01-01.
                return DateTime.Parse(File.ReadAllText(Path.Combine(App, "lastSynk.ini")));
            }

            public void Dispose()
            {
                if (server != null)
                {
                    server.Kill();
                    server.WaitForExit();
                }
                // Recursive delete removes the FTP tree, app copy and working folder together.
                Directory.Delete(Root, true);
            }
        }

        /// <summary>
        /// Seeds a stale file and folder in the destination before the run, so callers can check
        /// that the destination is emptied before extraction.
        /// </summary>
        static void FetchTwoArchives(Site site)
        {
            site.MakeZip("a_old.zip", "old.txt");
            site.MakeZip("b_new.zip", "new.txt", "sub/inner.txt");
            Directory.CreateDirectory(Path.Combine(site.Dest, "stale"));
            File.WriteAllText(Path.Combine(site.Dest, "stale.txt"), "stale");
            site.StartServer();
            site.RunProgram();
        }

        [Fact]
        public void FetchesTheLastListedArchiveIntoAnEmptiedDestination()
        {
            using (Site site = new Site())
            {
                FetchTwoArchives(site);

                Assert.True(File.Exists(Path.Combine(site.App, "b_new.zip")));
                // Only the archive listed last, b_new.zip, is downloaded.
                Assert.False(File.Exists(Path.Combine(site.App, "a_old.zip")));
                Assert.False(File.Exists(Path.Combine(site.Dest, "stale.txt")));
                Assert.False(Directory.Exists(Path.Combine(site.Dest, "stale")));
                Assert.Equal("new.txt", File.ReadAllText(Path.Combine(site.Dest, "new.txt")));
                Assert.Equal("sub/inner.txt", File.ReadAllText(Path.Combine(site.Dest, "sub", "inner.txt")));
                // A successful fetch moves the stored time past the 1980-01-01 baseline.
                Assert.True(site.LastSynk() > new DateTime(1980, 1, 1));
                // A clean run writes no log file.
                Assert.False(File.Exists(Path.Combine(site.App, "log.txt")));
            }
        }

        [Fact]
        public void LeavesTheDestinationAloneWhenUpToDate()
        {
            using (Site site = new Site())
            {
                // The second run sees the same unchanged archive. The survival of kept.txt shows
                // that the destination was not cleared again.
                FetchTwoArchives(site);
                File.WriteAllText(Path.Combine(site.Dest, "kept.txt"), "kept");

                site.RunProgram();

                Assert.True(File.Exists(Path.Combine(site.Dest, "kept.txt")));
                Assert.False(File.Exists(Path.Combine(site.App, "log.txt")));
            }
        }

        [Fact]
        public void LogsFailuresAndKeepsTheBaselineWhenNothingIsFetched()
        {
            using (Site site = new Site())
            {
                // Nothing listens on the port yet.
                site.RunProgram();

                // Saved so that a later comparison can show the second run appended nothing.
                string log = File.ReadAllText(Path.Combine(site.App, "log.txt"));
                Assert.Contains("System.Net.WebException", log);
                Assert.Equal(new DateTime(1980, 1, 1), site.LastSynk());

                // An empty UNIEMENS/ folder ends the run with no error and no rewrite.
                site.StartServer();
                site.RunProgram();

                Assert.Equal(log, File.ReadAllText(Path.Combine(site.App, "log.txt")));
                Assert.Equal(new DateTime(1980, 1, 1), site.LastSynk());
                // With nothing fetched, the destination folder is never created.
                Assert.False(Directory.Exists(site.Dest));
            }
        }
    }
}
