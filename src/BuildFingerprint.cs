/*
 * Captures once per process a set of strings that identify the running game build and mod loader,
 * and formats them for the log. Capture fills a BuildIdentity from four sources: the Unity
 * application version, a short tag from the module version id of the assembly holding MapBaker, a
 * stamp of the game's data file, and the BepInEx assembly version. The Lazy field caches that
 * result and Current hands it out. BuildId joins only the first three, so a change of BepInEx
 * version alone leaves BuildId the same.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace PeakRecord
{
    /// <summary>
    /// Plain holder whose fields all start as "", so a fresh or fallback instance never exposes
    /// null.
    /// </summary>
    internal sealed class BuildIdentity
    {
        internal string BuildId = "";
        internal string GameVersion = "";
        internal string AssemblyMvid = "";
        internal string UnityDataStamp = "";
        internal string BepInExVersion = "";
    }

    internal static class BuildFingerprint
    {
        /// <summary>
        /// ExecutionAndPublication runs Capture at most once even when several threads read Current
        /// together, and all of them share the one instance it returns.
        /// </summary>
        private static readonly Lazy<BuildIdentity> Cached =
            new Lazy<BuildIdentity>(Capture, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        private const int HashSampleBytes = 64 * 1024;

        internal static BuildIdentity Current
        {
            get
            {
                // In this mode Lazy caches an exception thrown by Capture and rethrows it on every
                // read, so this fallback would then be returned on each later call too.
                try
                {
                    return Cached.Value;
                }
                catch
                {
                    return new BuildIdentity();
                }
            }
        }

        internal static string Describe()
        {
            var id = Current;
            // Any empty field prints as "-" so the five key=value pairs stay aligned and readable
            // in the log.
            return "build=" + Show(id.BuildId)
                + " game=" + Show(id.GameVersion)
                + " mvid=" + Show(id.AssemblyMvid)
                + " data=" + Show(id.UnityDataStamp)
                + " bepinex=" + Show(id.BepInExVersion);
        }

        private static BuildIdentity Capture()
        {
            var id = new BuildIdentity();
            try
            {
                id.GameVersion = UnityEngine.Application.version ?? "";
            }
            catch
            {
                id.GameVersion = "";
            }

            try
            {
                // Format "N" gives 32 hex digits with no hyphens; only the first eight are kept as
                // a short tag.
                var mvid = typeof(MapBaker).Assembly.ManifestModule.ModuleVersionId.ToString("N");
                id.AssemblyMvid = (mvid.Length > 8 ? mvid.Substring(0, 8) : mvid).ToLowerInvariant();
            }
            catch
            {
                id.AssemblyMvid = "";
            }

            id.UnityDataStamp = ReadUnityDataStamp();

            try
            {
                var version = typeof(BepInEx.Bootstrap.Chainloader).Assembly.GetName().Version;
                id.BepInExVersion = version == null ? "" : version.ToString();
            }
            catch
            {
                id.BepInExVersion = "";
            }

            // Example: version "1.2", mvid "a1b2c3d4" and stamp "maps-4000-0f1e2d3c" give
            // "1.2+a1b2c3d4+maps-4000-0f1e2d3c". Append skips an empty part, so a missing one
            // never leaves "++" or a leading "+".
            id.BuildId = Append(
                Append(Append("", id.GameVersion), id.AssemblyMvid),
                id.UnityDataStamp);
            return id;
        }

        private static string Append(string current, string part)
        {
            if (string.IsNullOrEmpty(part))
                return current;
            return current.Length == 0 ? part : current + "+" + part;
        }

        /// <summary>
        /// Tries data.unity3d in the data folder first. If that fails it tries maps/maps.manifest
        /// under streaming assets with a "maps-" prefix, so stamps from the two sources can be told
        /// apart. Returns "unreadable" when the data path itself throws, and "missing" when neither
        /// file could be hashed.
        /// </summary>
        private static string ReadUnityDataStamp()
        {
            string dataPath;
            try
            {
                dataPath = Path.Combine(UnityEngine.Application.dataPath, "data.unity3d");
            }
            catch
            {
                return "unreadable";
            }

            var hashed = TryHashFile(dataPath, null);
            if (!string.IsNullOrEmpty(hashed))
                return hashed;

            try
            {
                hashed = TryHashFile(Path.Combine(UnityEngine.Application.streamingAssetsPath,
                    "maps", "maps.manifest"), "maps-");
                if (!string.IsNullOrEmpty(hashed))
                    return hashed;
            }
            catch
            {
            }

            return "missing";
        }

        /// <summary>
        /// Hashes only the first 64 KiB and appends the full length, so large files are stamped
        /// cheaply. The result is prefix, then the file length in lowercase hex, then "-", then the
        /// first eight hex digits of the SHA-1. A null prefix concatenates as nothing. Example: a
        /// 1,048,576-byte file gives "100000-" plus eight digits. Returns null for a missing file
        /// or any I/O error.
        /// </summary>
        private static string TryHashFile(string path, string prefix)
        {
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists)
                    return null;
                var length = info.Length;
                var buffer = new byte[HashSampleBytes];
                var read = 0;
                // FileShare.ReadWrite lets the read succeed while another handle has the file open
                // for writing.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Read may return fewer bytes than asked, so this loops until the buffer is
                    // full or the stream ends. Afterwards read holds the count actually hashed,
                    // which is less than 64 KiB for short files.
                    while (read < buffer.Length)
                    {
                        var got = stream.Read(buffer, read, buffer.Length - read);
                        if (got <= 0)
                            break;
                        read += got;
                    }
                }

                using (var sha1 = SHA1.Create())
                {
                    var digest = ToHex(sha1.ComputeHash(buffer, 0, read));
                    var shortDigest = digest.Length > 8 ? digest.Substring(0, 8) : digest;
                    return prefix + length.ToString("x", CultureInfo.InvariantCulture) + "-" + shortDigest;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Each byte becomes two lowercase digits, high nibble first: 0xA7 gives 'a' then '7'.
        /// </summary>
        private static string ToHex(byte[] bytes)
        {
            const string alphabet = "0123456789abcdef";
            var chars = new char[bytes.Length * 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                chars[i * 2] = alphabet[bytes[i] >> 4];
                chars[i * 2 + 1] = alphabet[bytes[i] & 0x0f];
            }

            return new string(chars);
        }

        private static string Show(string value)
        {
            return string.IsNullOrEmpty(value) ? "-" : value;
        }
    }
}
