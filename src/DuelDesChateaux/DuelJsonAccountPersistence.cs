/*
 * Stores the account database as one indented JSON file in a given directory, creating the
 * directory if needed. Load returns an empty database when the file is missing. Save writes a
 * temporary file and then swaps it in, keeping the previous file as a backup. Dispose does
 * nothing.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace DuelDesChateaux
{
    public sealed class DuelJsonAccountPersistence : IDuelAccountPersistence, IDisposable
    {
        private readonly string path;
        public DuelJsonAccountPersistence(string directory)
        {
            Directory.CreateDirectory(directory);
            path = Path.Combine(directory, "comptes-invites.json");
        }
        public DuelServerDatabase Load()
        {
            return File.Exists(path) ? JsonUtility.FromJson<DuelServerDatabase>(File.ReadAllText(path)) : new DuelServerDatabase();
        }
        public void Save(DuelServerDatabase database)
        {
            string tmp = path + ".tmp";
            using (FileStream stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(JsonUtility.ToJson(database, true));
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes to disk before the file is swapped in.
                stream.Flush(true);
            }
            if (File.Exists(path))
            {
                // Replace installs the new file and keeps the previous one as ".bak"; Move is used
                // the first time, when no file exists yet.
                File.Replace(tmp, path, path + ".bak");
            }
            else
            {
                File.Move(tmp, path);
            }
        }
        public void Dispose()
        {
        }
    }
}
