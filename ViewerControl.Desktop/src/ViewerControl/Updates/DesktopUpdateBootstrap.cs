/*
 * Static checks that compare installed or staged files with a signed release manifest, using the
 * same embedded RSA public key in each method. VerifyStartup establishes trust for the install
 * root and returns the handle that the startup window keeps as its lease. The connector methods
 * read a DLL into memory only after its path, size and SHA-256 match the manifest, so the bytes
 * loaded are the bytes hashed. VerifyApplyHelper checks a staged updater before it is started, and
 * RecoverPending resumes an interrupted install by restoring a missing release envelope,
 * validating, and launching the updater with --recover.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ViewerControl.Updates
{
    public static class DesktopUpdateBootstrap
    {
        public static IDisposable VerifyStartup(string root, string version)
        {
            const string publicKey = "<RSAKeyValue><Modulus>tDplcusady6X1JpzhCTx6CipJX9gxDz2FeDvnR31Wx8sbe7tSR7uIN3SXQBKrRLTFrE1HqVlarXVcvt9cnRWkb5ifpl20M6vpGFPpemikOokM+XvEEOJdIcykOHaciPfutVKzRLMk5in82lKLqPci/nHxFjSTjbOkF4tURGbC2zBv671Zdmf7knPbgWgfv28RZF70HDSKL+MdW9ZiAuUv2Pn+8Ukl7tJ3wSEga0KamrTpA29r1g9EBgx4dA6Fjbs02VOq9ZipyIOL/rrSqreUqFaNsxRpH5pq4Uk0kDMgsLwRJ9JQauE5b2aMAcHY/5xAHJ41rgGRuByqY818sw4/KM76sp6Jh4XZr0Nh3t9JkxuMUN8x19xR7KY4IM0DUNCrYF1aPbTNX54QrNJF4YwoPJBUGKnSHy0odatCV/0o/3JOAdVmdbP9T+8/YAjuFmvVeKhw0bk4P/prstQicACCWMcBG1VzE1KXJLrscA++SuyBve2Jba7dtoT079i8DHl</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
            // Fetches go through DownloadTrusted with the running version and no progress or
            // cancellation arguments; the approved release then decides which executable files are
            // held.
            DesktopRelease approved = InstalledReleaseTrust.Bootstrap(root, version, publicKey, (url, maximum) => DesktopUpdateClient.DownloadTrusted(url, maximum, version, null, null));
            return InstalledReleaseTrust.HoldExecutableFiles(root, approved);
        }

        public static void VerifyConnector(string root, string file)
        {
            VerifiedConnectorBytes(root, file);
        }

        public static System.Reflection.Assembly LoadConnector(string root, string file)
        {
            // Loads from the verified byte array rather than from the path, so the file cannot
            // change between hashing and loading.
            return System.Reflection.Assembly.Load(VerifiedConnectorBytes(root, file));
        }

        private static byte[] VerifiedConnectorBytes(string root, string file)
        {
            const string publicKey = "<RSAKeyValue><Modulus>tDplcusady6X1JpzhCTx6CipJX9gxDz2FeDvnR31Wx8sbe7tSR7uIN3SXQBKrRLTFrE1HqVlarXVcvt9cnRWkb5ifpl20M6vpGFPpemikOokM+XvEEOJdIcykOHaciPfutVKzRLMk5in82lKLqPci/nHxFjSTjbOkF4tURGbC2zBv671Zdmf7knPbgWgfv28RZF70HDSKL+MdW9ZiAuUv2Pn+8Ukl7tJ3wSEga0KamrTpA29r1g9EBgx4dA6Fjbs02VOq9ZipyIOL/rrSqreUqFaNsxRpH5pq4Uk0kDMgsLwRJ9JQauE5b2aMAcHY/5xAHJ41rgGRuByqY818sw4/KM76sp6Jh4XZr0Nh3t9JkxuMUN8x19xR7KY4IM0DUNCrYF1aPbTNX54QrNJF4YwoPJBUGKnSHy0odatCV/0o/3JOAdVmdbP9T+8/YAjuFmvVeKhw0bk4P/prstQicACCWMcBG1VzE1KXJLrscA++SuyBve2Jba7dtoT079i8DHl</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
            DesktopRelease approved = InstalledReleaseTrust.Read(root, publicKey);
            // Keeps only the file name, so the manifest lookup is always under connectors/.
            string relative = "connectors/" + Path.GetFileName(file);
            // The caller's full path must resolve to exactly the expected connector path. For
            // example, "C:\other\x.dll" maps to "connectors/x.dll" under the root, does not match,
            // and throws.
            if (!string.Equals(Path.GetFullPath(file), UpdateProtocol.SafePath(root, relative), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Invalid connector path.");
            // SingleOrDefault throws if two manifest entries match case-insensitively, so
            // duplicates never reach the hash check.
            ReleaseFile entry = System.Linq.Enumerable.SingleOrDefault(approved.Files, item => string.Equals(item.Path, relative, StringComparison.OrdinalIgnoreCase));
            if (entry == null || !relative.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("This connector is not in the signed release.");
            byte[] data;
            using (FileStream stream = new FileStream(UpdateProtocol.SafePath(root, entry.Path), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The size must equal the manifest size and fall between 1 byte and 268435456
                // bytes (256 MiB); the upper bound also keeps the int cast below in range.
                if (stream.Length != entry.Size || stream.Length < 1 || stream.Length > 268435456L)
                    throw new InvalidDataException("Installed connector verification failed.");
                data = new byte[(int)stream.Length];
                int offset = 0;
                int read;
                while (offset < data.Length && (read = stream.Read(data, offset, data.Length - offset)) > 0) offset += read;
                // A short read, which leaves offset below the length, fails the same way as a hash
                // mismatch.
                if (offset != data.Length || UpdateProtocol.Sha256(data) != entry.Sha256)
                    throw new InvalidDataException("Installed connector verification failed.");
            }
            return data;
        }

        public static void VerifyApplyHelper(string work)
        {
            // The envelope saved in the work directory is verified against the embedded key at the
            // current UTC time before the helper is compared with it.
            DesktopRelease approved = UpdateProtocol.Verify(InstalledReleaseTrust.ReadEnvelope(UpdateProtocol.SafePath(work, "previous-release.json")), "<RSAKeyValue><Modulus>tDplcusady6X1JpzhCTx6CipJX9gxDz2FeDvnR31Wx8sbe7tSR7uIN3SXQBKrRLTFrE1HqVlarXVcvt9cnRWkb5ifpl20M6vpGFPpemikOokM+XvEEOJdIcykOHaciPfutVKzRLMk5in82lKLqPci/nHxFjSTjbOkF4tURGbC2zBv671Zdmf7knPbgWgfv28RZF70HDSKL+MdW9ZiAuUv2Pn+8Ukl7tJ3wSEga0KamrTpA29r1g9EBgx4dA6Fjbs02VOq9ZipyIOL/rrSqreUqFaNsxRpH5pq4Uk0kDMgsLwRJ9JQauE5b2aMAcHY/5xAHJ41rgGRuByqY818sw4/KM76sp6Jh4XZr0Nh3t9JkxuMUN8x19xR7KY4IM0DUNCrYF1aPbTNX54QrNJF4YwoPJBUGKnSHy0odatCV/0o/3JOAdVmdbP9T+8/YAjuFmvVeKhw0bk4P/prstQicACCWMcBG1VzE1KXJLrscA++SuyBve2Jba7dtoT079i8DHl</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>", DateTime.UtcNow);
            InstalledReleaseTrust.VerifyPreparedHelper(work, approved);
        }

        /// <summary>
        /// Returns false only when there is no pending marker; otherwise it returns true, whether
        /// the updater was started or the error message was shown.
        /// </summary>
        public static bool RecoverPending(string root)
        {
            const string publicKey = "<RSAKeyValue><Modulus>tDplcusady6X1JpzhCTx6CipJX9gxDz2FeDvnR31Wx8sbe7tSR7uIN3SXQBKrRLTFrE1HqVlarXVcvt9cnRWkb5ifpl20M6vpGFPpemikOokM+XvEEOJdIcykOHaciPfutVKzRLMk5in82lKLqPci/nHxFjSTjbOkF4tURGbC2zBv671Zdmf7knPbgWgfv28RZF70HDSKL+MdW9ZiAuUv2Pn+8Ukl7tJ3wSEga0KamrTpA29r1g9EBgx4dA6Fjbs02VOq9ZipyIOL/rrSqreUqFaNsxRpH5pq4Uk0kDMgsLwRJ9JQauE5b2aMAcHY/5xAHJ41rgGRuByqY818sw4/KM76sp6Jh4XZr0Nh3t9JkxuMUN8x19xR7KY4IM0DUNCrYF1aPbTNX54QrNJF4YwoPJBUGKnSHy0odatCV/0o/3JOAdVmdbP9T+8/YAjuFmvVeKhw0bk4P/prstQicACCWMcBG1VzE1KXJLrscA++SuyBve2Jba7dtoT079i8DHl</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
            string pending = UpdateProtocol.SafePath(root, "updates/pending-install.json");
            if (!File.Exists(pending)) return false;
            try
            {
                var state = UpdateProtocol.Json().Deserialize<System.Collections.Generic.Dictionary<string, object>>(File.ReadAllText(pending));
                string work = Convert.ToString(state["work"]);
                // The work name must be "apply-" followed by 32 lowercase hex characters, which
                // keeps it to a single folder name under updates.
                if (!Regex.IsMatch(work, "^apply-[a-f0-9]{32}$")) throw new InvalidDataException();
                string directory = UpdateProtocol.SafePath(root, "updates/" + work);
                string approvedFile = UpdateProtocol.SafePath(directory, "previous-release.json");
                if (!File.Exists(approvedFile))
                {
                    string backupExecutable = UpdateProtocol.SafePath(directory, "backup/ViewerControl.exe");
                    string fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(backupExecutable).FileVersion;
                    Version parsed;
                    if (!Version.TryParse(fileVersion, out parsed) || parsed.Revision != 0)
                        throw new InvalidDataException("Cannot verify the interrupted release.");
                    string version = parsed.ToString(3);
                    DesktopRelease approved = InstalledReleaseTrust.DownloadVersion(version, publicKey, (url, maximum) => DesktopUpdateClient.DownloadTrusted(url, maximum, version, null, null));
                    // The backup executable must match the downloaded release before its envelope
                    // is written, so a later VerifyApplyHelper checks against a release that fits
                    // the backup.
                    InstalledReleaseTrust.VerifyFile(UpdateProtocol.SafePath(directory, "backup"), approved, "ViewerControl.exe");
                    File.WriteAllBytes(approvedFile, approved.SignedEnvelope);
                }
                UpdateInstaller.ValidateRecovery(root, directory, publicKey);
                VerifyApplyHelper(directory);
                string helper = UpdateProtocol.SafePath(directory, "ViewerLink.Updater.exe");
                // The working directory is the work directory itself, as in the normal apply
                // launch.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(helper, "--recover") { WorkingDirectory = Path.GetDirectoryName(helper), UseShellExecute = false, CreateNoWindow = true });
            }
            catch
            {
                // Any failure, including a missing "work" key or bad JSON, ends here, and no
                // exception leaves the method.
                MessageBox.Show("Viewer Link needs to restore an interrupted update before opening. Keep the updates folder and contact support.", "Viewer Link update recovery", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return true;
        }
    }
}
