// Stand-in for Windows.Storage.ApplicationData: local settings kept in a file under LocalApplicationData.
using System.Collections.Generic;

namespace Windows.Storage
{
    public sealed class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        public ApplicationDataContainer LocalSettings { get; } = new ApplicationDataContainer();
    }

    public sealed class ApplicationDataContainer
    {
        public ApplicationDataContainerSettings Values { get; } = new ApplicationDataContainerSettings();
    }

    public sealed class ApplicationDataContainerSettings
    {
        internal const string FileName = "LocalSettings.json";

        /// <summary>
        /// A key never written reads as null.
        /// </summary>
        public object this[string key]
        {
            get { return LocalFiles.Load<Dictionary<string, string>>(FileName).GetValueOrDefault(key); }
            set
            {
                var values = LocalFiles.Load<Dictionary<string, string>>(FileName);
                // Non-string values are stored as null; Windows also keeps numbers, booleans and
                // other basic types.
                values[key] = value as string;
                LocalFiles.Save(FileName, values);
            }
        }
    }
}
