using System;
using System.IO;
using System.Text;

namespace LabScavs
{
    /// <summary>
    /// The local copy of an account's sync file, as the account service issued it. The game never
    /// reads inside it: it is sent back to /api/account/sync at the next sign-in, and the service
    /// says whether it was altered. A file the service reported as tampered is kept beside the new
    /// one rather than overwritten.
    /// </summary>
    public static class AccountSyncFile
    {
        /// <summary>
        /// One file per account in the Online folder beside the profile.
        /// </summary>
        public static string PathFor(string profilePath, string accountId)
        {
            return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(profilePath)), "Online",
                "account-" + accountId + ".sync");
        }

        /// <summary>
        /// Gives "" when no file exists, so the caller skips verification.
        /// </summary>
        public static string Read(string path)
        {
            return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : "";
        }

        /// <summary>
        /// With tampered set, the file on disk is the altered one: it is moved to a dated
        /// ".tampered" name before the service's copy replaces it. The new text goes through a temp
        /// file, so the old one stays whole if the write fails.
        /// </summary>
        public static void Write(string path, string contents, bool tampered)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (tampered && File.Exists(path))
                File.Move(path, path + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".tampered", true);
            string temp = path + ".tmp";
            File.WriteAllText(temp, contents ?? "", new UTF8Encoding(false));
            File.Move(temp, path, true);
        }
    }
}
