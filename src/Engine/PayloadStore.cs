/*
 * Reads what the build embedded as manifest resources: the installer as payload.exe, its record as
 * payload.json, and the font licence text as OFL.txt. Extractor.Run streams payload.exe into a new
 * file while hashing it, then compares the byte count and SHA-256 with the record, returning flags
 * that InstallEngine acts on. Without the record, Info returns a placeholder, and IsPlaceholder is
 * true when either resource is absent.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Syrero.Setup.Logic;

namespace Syrero.Setup.Engine
{
    /// <summary>The installer and its record, embedded at build time.</summary>
    public static class PayloadStore
    {
        private static readonly Assembly Me = typeof(PayloadStore).Assembly;

        public static bool HasInstaller
        {
            // Only the resource info is checked, without opening a stream; null means the resource
            // was not embedded.
            get { return Me.GetManifestResourceInfo("payload.exe") != null; }
        }

        public static bool HasRecord
        {
            get { return Me.GetManifestResourceInfo("payload.json") != null; }
        }

        public static PayloadInfo Info()
        {
            if (!HasRecord)
            {
                return PayloadInfo.Placeholder();
            }
            using (Stream s = Me.GetManifestResourceStream("payload.json"))
            using (var r = new StreamReader(s, Encoding.UTF8))
            {
                // Parse receives the whole record as UTF-8 text.
                return PayloadInfo.Parse(r.ReadToEnd());
            }
        }

        public static bool IsPlaceholder
        {
            get { return !HasRecord || !HasInstaller; }
        }

        public static Stream Open()
        {
            // Null when payload.exe is not embedded.
            return Me.GetManifestResourceStream("payload.exe");
        }

        public static string SetupVersion()
        {
            try
            {
                // The first three parts of the assembly version, e.g. 1.4.2 from 1.4.2.0.
                return Me.GetName().Version.ToString(3);
            }
            catch (Exception)
            {
                return "?";
            }
        }

        public static string FontLicences()
        {
            using (Stream s = Me.GetManifestResourceStream("OFL.txt"))
            {
                if (s == null)
                {
                    // Without the licence resource, callers get an empty string.
                    return "";
                }
                using (var r = new StreamReader(s, Encoding.UTF8))
                {
                    return r.ReadToEnd();
                }
            }
        }
    }

    public sealed class ExtractResult
    {
        public bool Ok;
        public bool Mismatch;
        public bool DiskFull;
        public string Error;
        public string Sha256;
        public long Bytes;
    }

    /// <summary>
    /// Copies the embedded installer to a file of its own and checks its
    /// length and SHA-256 against the record built alongside it. A file
    /// that does not match is not run.
    /// </summary>
    public static class Extractor
    {
        // ERROR_DISK_FULL 112, ERROR_HANDLE_DISK_FULL 39
        private const int ErrorDiskFull = 112;
        private const int ErrorHandleDiskFull = 39;

        /// <summary>
        /// Each chunk is hashed and written as it is read, so the check needs no second pass over
        /// the file. CreateNew refuses an existing file, so dest must be new. The source stream is
        /// disposed here. After an IOException or an access denial, Ok stays false with Error set,
        /// and Mismatch stays false because no comparison was made.
        /// </summary>
        public static ExtractResult Run(Stream source, string dest, PayloadInfo expected, Action<long> onBytes)
        {
            var result = new ExtractResult();
            try
            {
                using (var sha = System.Security.Cryptography.SHA256.Create())
                using (source)
                using (var fsOut = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan))
                {
                    var buf = new byte[1024 * 1024];
                    long total = 0;
                    int n;
                    while ((n = source.Read(buf, 0, buf.Length)) > 0)
                    {
                        sha.TransformBlock(buf, 0, n, null, 0);
                        fsOut.Write(buf, 0, n);
                        total += n;
                        if (onBytes != null)
                        {
                            onBytes(total);
                        }
                    }
                    // An empty final block closes the hash so Hash can be read.
                    sha.TransformFinalBlock(buf, 0, 0);
                    result.Bytes = total;
                    result.Sha256 = Hex(sha.Hash);
                }
                // A length difference alone marks a mismatch. The hex comparison ignores case, so
                // an upper-case hash in the record still matches.
                result.Mismatch = result.Bytes != expected.Bytes
                    || !string.Equals(result.Sha256, expected.Sha256, StringComparison.OrdinalIgnoreCase);
                result.Ok = !result.Mismatch;
            }
            catch (IOException ex)
            {
                // ERROR_HANDLE_DISK_FULL 39, ERROR_DISK_FULL 112; 0xFFFF masks off the facility
                int code = ex.HResult & 0xFFFF;
                // Worked case: an HResult of 0x80070070 masks to 0x70, which is 112, so it counts
                // as disk full.
                if (code == ErrorDiskFull || code == ErrorHandleDiskFull)
                {
                    result.DiskFull = true;
                }
                result.Error = ex.GetType().Name + ": " + ex.Message;
            }
            catch (UnauthorizedAccessException ex)
            {
                result.Error = ex.GetType().Name + ": " + ex.Message;
            }
            return result;
        }

        public static string Hex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                // Two lower-case hex digits per byte, so a 32-byte SHA-256 gives 64 characters.
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }
}
