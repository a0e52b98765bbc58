using System;
using System.Threading.Tasks;

namespace WebInstaller.Services
{
    public interface IPackageService
    {
        /// <summary>
        /// Downloads url into folder, reporting the percentage done, and gives the file's path.
        /// </summary>
        Task<string> DownloadAsync(string url, string folder, Action<float> progress);

        /// <summary>
        /// Extracts a zip file into folder, replacing files that are there.
        /// </summary>
        void Extract(string file, string folder);

        /// <summary>
        /// Runs the program at path and gives its exit code.
        /// </summary>
        Task<int> RunAsync(string path);
    }
}
