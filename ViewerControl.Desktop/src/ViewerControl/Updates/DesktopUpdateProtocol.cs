/*
 * Plain data shapes for a signed release: each file's path, size and SHA-256, the package fields,
 * and the internal envelope bytes and key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace ViewerControl.Updates
{
    public sealed class ReleaseFile { public string Path; public long Size; public string Sha256; }
    public sealed class DesktopRelease
    {
        public string Version; public readonly List<ReleaseFile> Files = new List<ReleaseFile>(); public string PackagePath; public string PackageSha256; public long PackageSize;
        internal byte[] SignedEnvelope; internal string VerificationKey;
    }
}
