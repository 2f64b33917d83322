/*
 * Checks that the program starts from its executable alone and that the WebView2 assembly and the
 * native loader come out of its embedded resources. It also checks that the window's bounds carry
 * over between runs through window.txt in Program.DataDir. The resolver and bounds facts touch the
 * real DataDir, write window.txt and delete it at the end, so they share files with any other run
 * of the program.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace CalleRia.Tests {
    public class StartTests {
        static readonly Assembly Exe = typeof(Program).Assembly;

        [Fact]
        public void StartsFromTheExeAlone() {
            // A fresh folder named by a GUID in "N" form (32 hex digits, no hyphens) holds nothing
            // but the copied exe.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.Copy(Exe.Location, Path.Combine(folder, "CalleRia.exe"));
            var start = new ProcessStartInfo("mono", "CalleRia.exe") { WorkingDirectory = folder, UseShellExecute = false };
            start.EnvironmentVariables["XDG_DATA_HOME"] = folder;     // its DataDir
            using (Process app = Process.Start(start)) {
                try {
                    // The profile folder is made once the embedded WebView2 assembly has been loaded
                    // and has found the staged loader.
                    string data = Path.Combine(folder, "CalleRia");
                    // Polls up to 200 times at 100 ms, about 20 seconds in all, for the profile
                    // folder to appear.
                    for (int i = 0; i < 200 && !Directory.Exists(Path.Combine(data, "WebView2")); i++) Thread.Sleep(100);
                    Assert.True(Directory.Exists(Path.Combine(data, "WebView2")));
                    // A process still running at this point shows that startup went on past
                    // creating the folder.
                    Assert.False(app.HasExited);
                } finally {
                    app.Kill();
                }
            }
        }

        [Fact]
        public void ResolverAndLoaderUseTheEmbeddedResources() {
            string core = typeof(CoreWebView2).Assembly.FullName;
            // A known full name gets back the embedded assembly with that exact name. An unknown
            // one gets null, so the runtime goes on with its own search.
            Assert.Equal(core, Embedded.ResolveAssembly(null, new ResolveEventArgs(core)).FullName);
            Assert.Null(Embedded.ResolveAssembly(null, new ResolveEventArgs("Nothing.Here, Version=1.0.0.0, Culture=neutral")));

            // Any architecture other than X86 or Arm64, such as 32-bit Arm, falls through to x64.
            string arch = RuntimeInformation.ProcessArchitecture == Architecture.X86 ? "x86"
                        : RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
            string staged = Path.Combine(Program.DataDir, "runtime", Exe.GetName().Version.ToString(), arch, "WebView2Loader.dll");
            // Deleting the staged copy first means the bytes compared below were written by this
            // call to PrepareLoader.
            File.Delete(staged);
            Embedded.PrepareLoader();
            var expected = new MemoryStream();
            Exe.GetManifestResourceStream("native." + arch + ".WebView2Loader.dll").CopyTo(expected);
            Assert.Equal(expected.ToArray(), File.ReadAllBytes(staged));
            // All three architectures must be embedded, not only the one this test runs on.
            foreach (string other in new[] { "x86", "x64", "arm64" })
                Assert.NotNull(Exe.GetManifestResourceInfo("native." + other + ".WebView2Loader.dll"));
        }

        static readonly string Saved = Path.Combine(Program.DataDir, "window.txt");

        [Fact]
        public void WindowBoundsCarryBetweenRuns() {
            using (var first = new StudioForm()) {
                first.Bounds = new Rectangle(100, 80, 1000, 700);
                WindowBounds.Save(first);
            }
            using (var second = new StudioForm()) Assert.Equal(new Rectangle(100, 80, 1000, 700), second.Bounds);
            // Saved as x,y,width,height,state. A fifth field of "max" makes the next form open
            // maximized.
            File.WriteAllText(Saved, "100,80,1000,700,max");
            using (var third = new StudioForm()) Assert.Equal(FormWindowState.Maximized, third.WindowState);
        }

        [Fact]
        public void BadOrOffscreenBoundsLeaveTheDefaults() {
            // One entry has a non-numeric third field and too few fields; the other places the
            // window far off every screen. Both must leave the centred 1280 by 820 default.
            foreach (string saved in new[] { "100,80,wide", "-9000,-9000,1000,700,normal" }) {
                File.WriteAllText(Saved, saved);
                using (var form = new StudioForm()) {
                    Assert.Equal(FormStartPosition.CenterScreen, form.StartPosition);
                    Assert.Equal(new Size(1280, 820), form.Size);
                }
            }
            // Removed so that later runs start from the defaults.
            File.Delete(Saved);
        }
    }
}
