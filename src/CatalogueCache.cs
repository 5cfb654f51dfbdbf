using System;
using System.IO;
using Google.Protobuf;
using Priviria.V1;
using UnityEngine;

namespace Selbevan.Client
{
    /// <summary>
    /// The last catalogue the server sent, kept as its protobuf bytes (version included) in a
    /// file, so the next connection can offer its version instead of downloading it again.
    /// </summary>
    public static class CatalogueCache
    {
        private static string FilePath => Path.Combine(Application.persistentDataPath, "catalogue.bin");

        /// <summary>The cached catalogue, or null when there is none or it cannot be read.</summary>
        public static Catalogue Read()
        {
            try
            {
                if (!File.Exists(FilePath)) return null;
                var catalogue = Catalogue.Parser.ParseFrom(File.ReadAllBytes(FilePath));
                return string.IsNullOrEmpty(catalogue.Version) ? null : catalogue;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[catalogue] cache unreadable: " + e.Message);
                return null;
            }
        }

        public static void Write(Catalogue catalogue)
        {
            if (catalogue == null || string.IsNullOrEmpty(catalogue.Version)) return;
            try
            {
                // Written aside and moved in, so an interrupted write never leaves half a catalogue.
                var temp = FilePath + ".tmp";
                File.WriteAllBytes(temp, catalogue.ToByteArray());
                if (File.Exists(FilePath)) File.Delete(FilePath);
                File.Move(temp, FilePath);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[catalogue] cache not written: " + e.Message);
            }
        }

        public static void Clear()
        {
            try { File.Delete(FilePath); }
            catch (Exception) { }
        }
    }
}
