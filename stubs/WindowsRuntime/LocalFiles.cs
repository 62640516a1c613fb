// Stand-in helper: where the Windows API stand-ins keep their files (LocalApplicationData).
using System;
using System.IO;
using System.Text.Json;

namespace Windows
{
    static class LocalFiles
    {
        static string PathOf(string name) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), name);

        public static T Load<T>(string name) where T : new()
        {
            string path = PathOf(name);
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : new T();
        }

        public static void Save<T>(string name, T value)
        {
            File.WriteAllText(PathOf(name), JsonSerializer.Serialize(value));
        }
    }
}
