/*
 * Stand-in for Silverlight's IsolatedStorageSettings.ApplicationSettings: a dictionary kept in a
 * file of the application's isolated store (.NET's own), written on each change, so that values
 * survive a restart.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings
    {
        private const string FileName = "ApplicationSettings";

        private static IsolatedStorageSettings applicationSettings;

        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                if (applicationSettings == null)
                {
                    applicationSettings = new IsolatedStorageSettings();
                    applicationSettings.Load();
                }
                return applicationSettings;
            }
        }

        public object this[string key]
        {
            get { return values[key]; }
            set
            {
                // Each set rewrites the whole file at once, whereas on the phone the values are
                // written when Save is called or when the application closes.
                values[key] = value;
                Save();
            }
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            object stored;
            if (values.TryGetValue(key, out stored))
            {
                value = (T)stored;
                return true;
            }
            value = default(T);
            return false;
        }

        /// <summary>
        /// Forgets the loaded values, so that the next use reads the store again.
        /// </summary>
        internal static void Reset()
        {
            applicationSettings = null;
        }

        /// <summary>
        /// One line a value: key, type and value, separated by tabs.
        /// </summary>
        private void Load()
        {
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            if (!store.FileExists(FileName))
            {
                return;
            }
            using (StreamReader reader = new StreamReader(store.OpenFile(FileName, FileMode.Open)))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] fields = line.Split('\t');
                    // Only types that Convert.ChangeType can rebuild from their text survive a
                    // reload here, while the phone serializes any data-contract type.
                    values[fields[0]] = Convert.ChangeType(fields[2], Type.GetType(fields[1]), CultureInfo.InvariantCulture);
                }
            }
        }

        private void Save()
        {
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            using (StreamWriter writer = new StreamWriter(store.OpenFile(FileName, FileMode.Create)))
            {
                foreach (KeyValuePair<string, object> pair in values)
                {
                    writer.WriteLine(pair.Key + "\t" + pair.Value.GetType().FullName + "\t" + Convert.ToString(pair.Value, CultureInfo.InvariantCulture));
                }
            }
        }
    }
}
