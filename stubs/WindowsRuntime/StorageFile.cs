// Stand-in for Windows.Storage.StorageFile and FileIO: a file of the local file system.
using System.IO;
using System.Threading.Tasks;

namespace Windows.Storage
{
    public sealed class StorageFile
    {
        public string Path { get; private set; }

        public static Task<StorageFile> GetFileFromPathAsync(string path)
        {
            if (!File.Exists(path))
            {
                // Throws at the call; in Windows the failure shows when awaited.
                throw new FileNotFoundException("File not found", path);
            }
            return Task.FromResult(new StorageFile { Path = path });
        }
    }

    public static class FileIO
    {
        public static Task<string> ReadTextAsync(StorageFile file)
        {
            return File.ReadAllTextAsync(file.Path);
        }
    }
}
