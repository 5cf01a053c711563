/*
 * Tests FormUpdate's start-up, download, unzip and copy steps, using throwaway folders and a local
 * HTTP server. The start-up test runs the built ElectronUpdate.exe under mono in a child process,
 * pointing HOME at a temp folder, and then checks the desktop shortcut, the printed output and the
 * error log. The other tests call downloadFile, Decompress and CopyToFiles on one FormUpdate
 * directly, and check both a success case and a failure case for each.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace ElectronUpdate.Tests
{
    public class FormUpdateTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own GUID-named folder
        /// and its own form, and Dispose removes both afterwards.
        /// </summary>
        readonly string temp = Path.Combine(Path.GetTempPath(), "ElectronUpdate.Tests", Guid.NewGuid().ToString("N"));
        readonly FormUpdate form = new FormUpdate();

        public FormUpdateTests()
        {
            Directory.CreateDirectory(temp);
        }

        public void Dispose()
        {
            form.Dispose();
            Directory.Delete(temp, true);
        }

        [Fact]
        public void StartCreatesShortcutOpensPageAndExitsWithZero()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ElectronUpdate.exe");
            string exeDir = Path.GetDirectoryName(exe);
            string shortcut = Path.Combine(temp, "Desktop", "学习平台.lnk");
            string errorLog = Path.Combine(exeDir, "log", "error.log");
            Version os = Environment.OSVersion.Version;
            // The page-opening line is only expected on an OS version of 6.2 or later; for example
            // 6.1 gives false and 10.0 gives true.
            bool pageExpected = os.Major > 6 || (os.Major == 6 && os.Minor >= 2);
            Directory.CreateDirectory(Path.Combine(temp, "Desktop"));

            string output = RunStart(exe, temp);
            Assert.Equal(pageExpected, output.Contains("start https://download-portal.example/static/Download/BBT/pages/index.html"));
            string[] lines = File.ReadAllLines(shortcut);
            // The target is three directories above the exe's folder; with the exe in /r/a/b/c,
            // the target is /r/daldavik.exe.
            Assert.Contains("TargetPath=" + Path.Combine(new DirectoryInfo(exeDir).Parent.Parent.Parent.FullName, "daldavik.exe"), lines);
            Assert.Contains("IconLocation=" + Path.Combine(exeDir, "images", "favicon.ico"), lines);

            // An existing shortcut is left as it is.
            File.WriteAllText(shortcut, "kept");
            RunStart(exe, temp);
            Assert.Equal("kept", File.ReadAllText(shortcut));

            // Without a desktop folder the shortcut error is logged and the exit is still 0.
            string noDesktop = Path.Combine(temp, "nodesktop");
            Directory.CreateDirectory(noDesktop);
            // HOME points at a folder with no Desktop subfolder, so saving the shortcut fails. The
            // run must still exit with 0, which RunStart asserts.
            RunStart(exe, noDesktop);
            string errors = File.ReadAllText(errorLog);
            Assert.Contains("生成桌面快捷方式出错", errors);
            Assert.Contains(Path.Combine(noDesktop, "Desktop", "学习平台.lnk"), errors);
        }

        static string RunStart(string exe, string home)
        {
            // This resolves to a stubs folder five levels above the test output directory. It goes
            // first on PATH, so executables there are found before the system's.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs"));
            var info = new ProcessStartInfo("mono", "\"" + exe + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // The child builds its desktop path from HOME, which is why the test expects the
            // shortcut under home/Desktop.
            info.EnvironmentVariables["HOME"] = home;
            info.EnvironmentVariables["PATH"] = stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            // MONO_IOMAP=all makes mono match paths without regard to case and accept backslashes,
            // which Windows-style paths in the program need.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(info))
            {
                // Standard output is read to the end before WaitForExit, because a full pipe
                // buffer would otherwise block the child and hang the test.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        [Fact]
        public void DownloadFileSavesTheBodyAndFailsOnNotFound()
        {
            // Each byte is (i*7) mod 256, which gives 5000 varied bytes, so a truncated or
            // reordered download fails the comparison.
            byte[] body = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
            // Binding to port 0 lets the OS pick a free port. The port is read and then released,
            // so that HttpListener can claim it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using (var http = new HttpListener())
            {
                http.Prefixes.Add("http://127.0.0.1:" + port + "/");
                http.Start();
                Task.Run(() =>
                {
                    // The server answers exactly two requests, one for each downloadFile call
                    // below. Any path other than /app.zip gets a 404 with no body.
                    for (int i = 0; i < 2; i++)
                    {
                        HttpListenerContext context = http.GetContext();
                        if (context.Request.Url.AbsolutePath == "/app.zip")
                        {
                            context.Response.ContentLength64 = body.Length;
                            context.Response.OutputStream.Write(body, 0, body.Length);
                        }
                        else
                        {
                            context.Response.StatusCode = 404;
                        }
                        context.Response.Close();
                    }
                });

                string saved = Path.Combine(temp, "app.zip");
                Assert.True(form.downloadFile("http://127.0.0.1:" + port + "/app.zip", saved));
                Assert.Equal(body, File.ReadAllBytes(saved));
                Assert.False(form.downloadFile("http://127.0.0.1:" + port + "/missing.zip", Path.Combine(temp, "missing.zip")));
            }
        }

        [Fact]
        public void DecompressUnpacksEveryFileAndFailsOnNonZip()
        {
            string zip = Path.Combine(temp, "app.zip");
            using (var output = new ZipOutputStream(File.Create(zip)))
            {
                output.PutNextEntry(new ZipEntry("app/"));
                foreach (string name in new[] { "app/a.txt", "app/sub/b.txt" })
                {
                    output.PutNextEntry(new ZipEntry(name));
                    byte[] data = Encoding.UTF8.GetBytes("content of " + name);
                    output.Write(data, 0, data.Length);
                }
            }
            string target = Path.Combine(temp, "out");

            Assert.True(form.Decompress(zip, target));
            Assert.Equal("content of app/a.txt", File.ReadAllText(Path.Combine(target, "app", "a.txt")));
            Assert.Equal("content of app/sub/b.txt", File.ReadAllText(Path.Combine(target, "app", "sub", "b.txt")));

            string notZip = Path.Combine(temp, "not.zip");
            File.WriteAllText(notZip, "this file is plain text, not a zip archive");
            Assert.False(form.Decompress(notZip, target));
        }

        [Fact]
        public void CopyToFilesCopiesTheTreeButTheUpdaterAndFailsOnMissingSource()
        {
            string src = Path.Combine(temp, "src");
            string dest = Path.Combine(temp, "dest");
            Directory.CreateDirectory(Path.Combine(src, "sub"));
            Directory.CreateDirectory(dest);
            File.WriteAllText(Path.Combine(src, "a.dll"), "new a");
            File.WriteAllText(Path.Combine(src, "ElectronUpdate.exe"), "updater");
            File.WriteAllText(Path.Combine(src, "sub", "b.txt"), "new b");
            File.WriteAllText(Path.Combine(dest, "a.dll"), "old a");

            // The destination is passed with a trailing separator. The test expects a.dll to be
            // overwritten, sub/b.txt to be created, and ElectronUpdate.exe to be skipped.
            Assert.True(form.CopyToFiles(src, dest + Path.DirectorySeparatorChar));
            Assert.Equal("new a", File.ReadAllText(Path.Combine(dest, "a.dll")));
            Assert.Equal("new b", File.ReadAllText(Path.Combine(dest, "sub", "b.txt")));
            Assert.False(File.Exists(Path.Combine(dest, "ElectronUpdate.exe")));

            Assert.False(form.CopyToFiles(Path.Combine(temp, "none"), dest + Path.DirectorySeparatorChar));
        }
    }
}
