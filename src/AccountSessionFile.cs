using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace LabScavs
{
    /// <summary>
    /// The saved login token beside the profile (Online/session.bin). On macOS the token lives in
    /// the Keychain instead, under an item named after the same path. Load gives "" when nothing
    /// is stored; a stored token that cannot be read throws IOException, which AccountClient
    /// turns into a notice asking for a new login.
    /// </summary>
    public static class AccountSessionFile
    {
        /// <summary>
        /// Same bound as the Keychain store: 1 to 16384 UTF-8 bytes.
        /// </summary>
        private const int MaximumBytes = 16384;

        private static bool Keychain => Application.platform == RuntimePlatform.OSXPlayer;

        public static string Load(string path)
        {
            if (Keychain) return MacAccountSessionKeychain.Load(path);
            if (!File.Exists(path)) return "";
            byte[] bytes = File.ReadAllBytes(path);
            try
            {
                if (bytes.Length == 0 || bytes.Length > MaximumBytes) throw new IOException("登录凭据无效。");
                return new UTF8Encoding(false, true).GetString(bytes);
            }
            catch (DecoderFallbackException) { throw new IOException("登录凭据编码无效，请重新登录。"); }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }

        /// <summary>
        /// Written to a temp file first and moved into place, so a crash never leaves half a token.
        /// </summary>
        public static void Save(string path, string token)
        {
            if (Keychain) { MacAccountSessionKeychain.Save(path, token); return; }
            byte[] bytes = Encoding.UTF8.GetBytes(token ?? "");
            try
            {
                if (bytes.Length == 0 || bytes.Length > MaximumBytes) throw new IOException("登录凭据无效。");
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                string temp = path + ".tmp";
                File.WriteAllBytes(temp, bytes);
                File.Move(temp, path, true);
            }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }

        /// <summary>
        /// Clearing a session that was never saved is not an error.
        /// </summary>
        public static void Clear(string path)
        {
            if (Keychain) { MacAccountSessionKeychain.Clear(path); return; }
            if (File.Exists(path)) File.Delete(path);
        }
    }
}
