/*
 * Mirrors kbdlayout.info into the output folder and zips the result. DownloadAll wipes the output
 * folder, saves the main page and parses it for layout IDs. For each layout it saves the layout
 * page and six export files in a folder named by the ID, and then it zips the root folder. Every
 * request goes through DownloadString, which pauses briefly and then blocks until the body
 * arrives.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace Zalbevan
{
    internal class Downloader
    {
        private readonly Random _random = new Random();
        private readonly HttpClient _httpClient = new HttpClient();

        // The site's address: the environment variable ZALBEVAN_KBDLAYOUT_URL, else the real site.
        private readonly String _baseAddress = Environment.GetEnvironmentVariable("ZALBEVAN_KBDLAYOUT_URL") ?? "http://kbdlayout.info/";

        public void DownloadAll()
        {
            var outputDirectoryPath = Common.OutputDirectoryPath;

            IoHelpers.EnsureDirectoryExists(outputDirectoryPath);
            // Clearing first removes files and any zip left by an earlier run, so the mirror holds
            // only what this run fetches.
            IoHelpers.ClearDirectory(outputDirectoryPath);

            var rootDirectoryPath = Common.RootDirectoryPath;

            IoHelpers.EnsureDirectoryExists(rootDirectoryPath);

            //
            // Download main page
            //

            var html = DownloadString(this._baseAddress);
            // The main page is saved before parsing, so it stays on disk even when parsing fails
            // and the method returns.
            File.WriteAllText(Common.DefaultFilePath, html);

            if (!Common.TryParseMainPage(html, out var matches))
            {
                return;
            }

            Console.WriteLine($"{matches.Count} layouts found");

            //
            // Download Keymap Layout List
            //

            for (var i = 0; i < matches.Count; i++)
            {
                var match = matches[i];
                var keyboardLayoutId = match.Groups[1].Value;
                var keyboardLayoutDisplayName = match.Groups[2].Value;
                // URLs are built by plain concatenation, so the base address must end with a
                // slash.
                var url = this._baseAddress + keyboardLayoutId + "/";

                html = this.DownloadString(url);

                var filePath = Common.GetDefaultFilePath(keyboardLayoutId);

                // The local function reassigns the captured url, html and filePath. Because each
                // call overwrites html, the layout page must be written and its version read
                // before the first call.
                void DownloadFile(String downloadName, String fileName)
                {
                    url = this._baseAddress + keyboardLayoutId + "/download/" + downloadName;

                    html = this.DownloadString(url);

                    filePath = Common.GetFilePath(keyboardLayoutId, fileName);
                    IoHelpers.WriteTextFile(filePath, html);
                }

                IoHelpers.WriteTextFile(filePath, html);

                var keyboardLayoutVersion = Common.GetKeyboardLayoutVersion(html);

                Console.WriteLine($"    {i:D3} 0x{keyboardLayoutId} - '{keyboardLayoutDisplayName}' - '{keyboardLayoutVersion}'");

                DownloadFile("kbdtables", "kbdtables.xml");
                DownloadFile("xml", "processing.xml");
                DownloadFile("cldr", "cldr_ldml.xml");
                DownloadFile("html", "layout.html");
                DownloadFile("json", "kle.json");
                DownloadFile("klc", "klc.txt");
            }

            //
            // Zip
            //

            var zipFilePath = Path.Combine(outputDirectoryPath, "kbdlayout.info.zip");

            IoHelpers.DeleteFile(zipFilePath);
            // The zip sits in the output folder, outside the root folder being zipped, and any old
            // copy is deleted first.
            ZipHelpers.ZipDirectory(zipFilePath, rootDirectoryPath, true);
        }

        private String DownloadString(String url)
        {
            // Each request first waits 50 to 99 milliseconds. .Result blocks, and a failed request
            // surfaces as an AggregateException that ends the run.
            Thread.Sleep(_random.Next(50, 100));
            return _httpClient.GetStringAsync(url).Result;
        }
    }
}
