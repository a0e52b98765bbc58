/*
 * Handles the download-extract-run sequence for a package. DownloadAsync saves a URL into a folder
 * and returns the file path. Extract unpacks a zip there. RunAsync starts a program and waits on a
 * pool thread for its exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading.Tasks;
using Serilog;

namespace WebInstaller.Services
{
    /// <summary>
    /// Downloads, extracts and runs the packages of components and utilities.
    /// </summary>
    public class PackageService : IPackageService
    {
        public async Task<string> DownloadAsync(string url, string folder, Action<float> progress)
        {
            Directory.CreateDirectory(folder);
            // The file is named after the last segment of the URL path, and the query is dropped.
            // For example, a path "/pkg/tool.zip?v=2" saves as "tool.zip". Two URLs ending in the
            // same name write to the same file.
            var file = Path.Combine(folder, Path.GetFileName(new Uri(url).LocalPath));
            Log.Information("Downloading {Url} to {File}", url, file);
            using (var client = new WebClient())
            {
                // WebClient reports whole-number percentages, and each report is passed straight
                // to the caller.
                client.DownloadProgressChanged += (sender, e) => progress(e.ProgressPercentage);
                await client.DownloadFileTaskAsync(new Uri(url), file);
            }
            // Reported after a successful download, so callers see 100 even if no event reached
            // it.
            progress(100);
            return file;
        }

        public void Extract(string file, string folder)
        {
            Log.Information("Extracting {File} to {Folder}", file, folder);
            using (var archive = ZipFile.OpenRead(file))
            {
                foreach (var entry in archive.Entries)
                {
                    // The entry's folder is created even for directory entries, so empty folders
                    // in the archive are kept.
                    var target = Path.GetFullPath(Path.Combine(folder, entry.FullName));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // An entry with an empty Name is a directory, which needs only its folder.
                    if (entry.Name.Length > 0)
                    {
                        // The true argument replaces any file already there.
                        entry.ExtractToFile(target, true);
                    }
                }
            }
        }

        public Task<int> RunAsync(string path)
        {
            Log.Information("Running {Path}", path);
            // The program runs from its own folder, so relative paths it uses resolve beside it.
            var start = new ProcessStartInfo(path) { WorkingDirectory = Path.GetDirectoryName(path) };
            return Task.Run(() =>
            {
                using (var process = Process.Start(start))
                {
                    // Blocks the pool thread until the process ends.
                    process.WaitForExit();
                    Log.Information("{Path} exited with {ExitCode}", path, process.ExitCode);
                    return process.ExitCode;
                }
            });
        }
    }
}
