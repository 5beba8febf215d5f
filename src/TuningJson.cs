using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace LabScavs
{
    /// <summary>
    /// Reads the tuning files kept beside the game's data. A missing or unreadable file throws,
    /// so no caller ever parses null.
    /// </summary>
    public static class TuningJson
    {
        public static string Read(string file)
        {
            return File.ReadAllText(Path.Combine(Application.streamingAssetsPath, file));
        }

        /// <summary>
        /// Overwrites the asset's fields with those present in the file; absent fields keep their
        /// current values. The caller checks the result.
        /// </summary>
        public static void Apply(ScriptableObject target, string file)
        {
            JsonUtility.FromJsonOverwrite(Read(file), target);
        }

        /// <summary>
        /// SHA-256 of the raw text, with the companion text after a newline when one is given, as
        /// 64 uppercase hex characters. Reformatting a file changes its fingerprint.
        /// </summary>
        public static string Fingerprint(string text, string companion)
        {
            string hashed = companion == null ? text : text + "\n" + companion;
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(hashed))).Replace("-", "");
        }
    }
}
