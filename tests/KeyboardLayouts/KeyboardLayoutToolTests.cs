/*
 * Runs the built layout tool under mono in a private copy of its exe, against a local HTTP server
 * that serves the checked-in layout site. Each test builds its own directory, server and registry,
 * so the tests share no state. The constructor starts the server and waits until it answers.
 * RunTool and AddInstalledLayouts point the tool and the registry script at the same registry
 * folder, so layouts added by the script are the ones `generate` sees. A test runs `download`
 * before `generate`, because generate reads what download saved.
 */
namespace Zalbevan.Tests.KeyboardLayouts
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net.Http;
    using System.Runtime.CompilerServices;
    using System.Threading;

    using Xunit;

    /// <summary>
    /// Runs the keyboard-layout tool as its users do: mono on the built exe, `download` from the local
    /// layout site (stubs/LayoutSite), `generate` with a Mono registry that lists the installed layouts.
    /// </summary>
    public sealed class KeyboardLayoutToolTests : IDisposable
    {
        private const String ExeFileName = "Zalbevan.KeyboardLayouts.exe";

        /// <summary>
        /// A fresh GUID-named directory per instance, so parallel or repeated runs never share
        /// output. Dispose deletes it.
        /// </summary>
        private readonly String _directoryPath = Path.Combine(Path.GetTempPath(), "tool002-" + Guid.NewGuid().ToString("N"));

        private readonly Process _site;

        private readonly String _siteAddress;

        public KeyboardLayoutToolTests()
        {
            // The tool writes beside its exe, so each test runs its own copy.
            Directory.CreateDirectory(this._directoryPath);
            // The tool writes its output under its working directory, and RunTool sets that to
            // this directory.
            File.Copy(Path.Combine(AppContext.BaseDirectory, ExeFileName), Path.Combine(this._directoryPath, ExeFileName));

            // A free port lets several test instances each run their own server.
            var port = ConfigApi.ConfigApiService.FreePort();

            this._siteAddress = $"http://127.0.0.1:{port}/";
            this._site = Process.Start(new ProcessStartInfo("python3", $"-m http.server {port} --bind 127.0.0.1 --directory \"{Path.Combine(RootDirectoryPath(), "stubs", "LayoutSite", "site")}\"")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });

            // Polls the server until a GET of its root succeeds. The filter lets the first 100
            // failures retry after 100 ms each, about 10 s in all. The 101st failure (i == 100)
            // escapes and fails construction.
            using (var client = new HttpClient())
            {
                for (var i = 0; ; i++)
                {
                    try
                    {
                        client.GetStringAsync(this._siteAddress).Wait();
                        break;
                    }
                    catch (Exception) when (i < 100)
                    {
                        Thread.Sleep(100);
                    }
                }
            }
        }

        public void Dispose()
        {
            // The server is stopped and waited for before the directory is removed.
            this._site.Kill();
            this._site.WaitForExit();
            this._site.Dispose();
            Directory.Delete(this._directoryPath, true);
        }

        /// <summary>
        /// Joins names under the tool's output folder. For example, ("kbdlayout.info", "00000409",
        /// "processing.xml") gives
        /// &lt;dir&gt;/ScanCodesAndVirtualKeyCodes/kbdlayout.info/00000409/processing.xml.
        /// </summary>
        private String OutputPath(params String[] names) => Path.Combine(new[] { this._directoryPath, "ScanCodesAndVirtualKeyCodes" }.Concat(names).ToArray());

        [Fact]
        public void DownloadSavesEveryLayoutAndZipsThem()
        {
            var output = this.RunTool("download", out var exitCode);

            Assert.Equal(0, exitCode);
            Assert.Contains("3 layouts found", output);
            Assert.Contains("0x00000409 - 'US' - '10.0.19041.1'", output);

            // The site serves three layouts, and each must leave all seven of its files.
            foreach (var keyboardLayoutId in new[] { "00000409", "00000407", "0000040C" })
            {
                foreach (var fileName in new[] { "default.html", "kbdtables.xml", "processing.xml", "cldr_ldml.xml", "layout.html", "kle.json", "klc.txt" })
                {
                    Assert.True(File.Exists(this.OutputPath("kbdlayout.info", keyboardLayoutId, fileName)), keyboardLayoutId + "/" + fileName);
                }
            }

            Assert.Contains("<PK VK=\"VK_A\" SC=\"1e\"", File.ReadAllText(this.OutputPath("kbdlayout.info", "00000409", "processing.xml")));

            using (var archive = ZipFile.OpenRead(this.OutputPath("kbdlayout.info.zip")))
            {
                Assert.Contains(archive.Entries, e => e.FullName == "kbdlayout.info/0000040C/processing.xml");
                // 22 entries: the 21 layout files (3 layouts × 7 files) plus one more.
                Assert.Equal(1 + 3 * 7, archive.Entries.Count);
            }
        }

        [Fact]
        public void GenerateWritesTablesOfInstalledLayoutsFirst()
        {
            this.RunTool("download", out _);
            // Marks German as installed, so it should be written ahead of the site's order.
            this.AddInstalledLayouts("00000407");

            var output = this.RunTool("generate", out var exitCode);

            Assert.Equal(0, exitCode);
            Assert.Contains("3 total keyboard layouts written", output);

            var tables = File.ReadAllText(this.OutputPath("VirtualKeyCodesConverter.Tables.cs"));
            var german = tables.IndexOf("// 0x00000407 - 'German' - '10.0.19041.1'", StringComparison.Ordinal);
            var us = tables.IndexOf("// 0x00000409 - 'US' - '10.0.19041.1'", StringComparison.Ordinal);
            // German must be found (index ≥ 0) and must come no later than US.
            Assert.InRange(german, 0, us);
            Assert.True(tables.IndexOf("// 0x0000040C - 'French'", StringComparison.Ordinal) > us);
            // The closing footer proves the tool finished the file. Line endings are normalised so
            // the check passes on either newline style.
            Assert.EndsWith("        };\n    }\n}\n", tables.Replace("\r\n", "\n"));

            // US row 0x50: VK_P, VK_Q ... VK_Z, then the extended VK_LWIN (E0 5B)
            Assert.Contains("/* 0x50 */ 0x0019, 0x0010, 0x0013, 0x001F, 0x0014, 0x0016, 0x002F, 0x0011, 0x002D, 0x0015, 0x002C, 0xE05B,", tables.Substring(us));
            // German: Y and Z swap places
            Assert.Contains("0x0011, 0x002D, 0x002C, 0x0015, 0xE05B,", tables.Substring(german, us - german));
        }

        [Fact]
        public void GenerateStopsAtAnInstalledLayoutTheSiteLacks()
        {
            this.RunTool("download", out _);
            // 00000411 is installed but absent from the site, so generation stops at it.
            this.AddInstalledLayouts("00000409", "00000411");

            var output = this.RunTool("generate", out var exitCode);

            Assert.Contains("Keyboard layout not found: 0x00000411", output);
            Assert.DoesNotContain("total keyboard layouts written", output);
            // The tool reports the missing layout in its output, yet still exits with 0.
            Assert.Equal(0, exitCode);

            // The tables written so far stay, without the footer.
            var tables = File.ReadAllText(this.OutputPath("VirtualKeyCodesConverter.Tables.cs"));
            Assert.Contains("// 0x00000409 - 'US'", tables);
            // Installed layouts come first, so only US (before 0411) is written. German is never
            // reached.
            Assert.DoesNotContain("German", tables);
            Assert.DoesNotContain("        };", tables);
        }

        private void AddInstalledLayouts(params String[] keyboardLayoutIds)
        {
            // MONO_REGISTRY_PATH below must match RunTool's, or the tool would not see the added
            // layouts.
            var startInfo = new ProcessStartInfo("sh", $"\"{Path.Combine(RootDirectoryPath(), "stubs", "MonoRegistry", "add-keyboard-layouts.sh")}\" {String.Join(" ", keyboardLayoutIds)}");
            startInfo.Environment["MONO_REGISTRY_PATH"] = Path.Combine(this._directoryPath, "registry");

            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
                // A failed script would otherwise leave the registry silently unchanged.
                Assert.Equal(0, process.ExitCode);
            }
        }

        private String RunTool(String command, out Int32 exitCode)
        {
            var startInfo = new ProcessStartInfo("mono", $"{ExeFileName} {command}")
            {
                WorkingDirectory = this._directoryPath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            startInfo.Environment["ZALBEVAN_KBDLAYOUT_URL"] = this._siteAddress;
            startInfo.Environment["MONO_REGISTRY_PATH"] = Path.Combine(this._directoryPath, "registry");
            startInfo.Environment[Tracer.DataDirectoryVariable] = Path.Combine(this._directoryPath, "data");

            using (var process = Process.Start(startInfo))
            {
                // Stderr is drained asynchronously while stdout is read, so a full pipe cannot
                // block the tool.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                // Waits up to 120 s for the tool to exit.
                Assert.True(process.WaitForExit(120000), "tool timed out");
                exitCode = process.ExitCode;
                // The output is stdout followed by stderr, so assertions can match messages from
                // either stream.
                return output + error.Result;
            }
        }

        /// <summary>
        /// CallerFilePath gives this source file's path when it is compiled. Two levels up from
        /// tests/KeyboardLayouts is the folder holding the stubs.
        /// </summary>
        private static String RootDirectoryPath([CallerFilePath] String sourceFilePath = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(sourceFilePath), "..", ".."));
    }
}
