/*
 * Command-line entry point: "download" mirrors the site to disk and "generate" builds tables from
 * that mirror, so download must run first. Any other command prints usage.
 */
using System;

namespace Zalbevan
{
    internal class Program
    {
        private static void Help()
        {
            Console.WriteLine("Usage:");
            Console.WriteLine("    download");
            Console.WriteLine("    generate");

            Environment.Exit(1);
        }

        private static void Main(String[] args)
        {
            // Help exits with code 1, so args[0] is never read when no arguments are given.
            if (args.Length == 0)
            {
                Help();
            }

            // Lowercasing makes the command name case-insensitive.
            switch (args[0].ToLower())
            {
                case "download":
                    var downloader = new Downloader();
                    downloader.DownloadAll();
                    break;

                case "generate":
                    var generator = new Generator();
                    generator.GenerateAll();
                    break;

                default:
                    Help();
                    break;
            }
        }
    }
}
