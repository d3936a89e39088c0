/*
 * Serializes a formset into the year's export archive. Metadata is prepared and written to a
 * buffer, and the formset data is written to a memory stream. Both are encrypted with the host's
 * key provider and stored as two zip entries.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace AtxBridge
{
    public static class ExportPackage
    {
        // A two-entry archive: the encrypted metadata and the encrypted FormsetData.
        public static string Write(AtxHost host, Sfs.Runtime.Structure.Forms.IFormset formset, string outFile)
        {
            // The extension names the year, stamped from AtxYear: 2022 says .atx22Export.
            if (string.IsNullOrWhiteSpace(outFile)) throw new ArgumentException("outFile is required");
            var ext = host.Year.ExportExtension;
            // The check ignores case, so 'out.ATX22EXPORT' is kept while 'out.zip' becomes
            // 'out.zip.atx22Export' for 2022.
            if (!outFile.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) outFile += ext;

            var metadata = formset.Data;
            Sfs.Core.Storage.MetadataSynchronizer.PrepareForSave(metadata);
            Sfs.Runtime.Structure.Forms.Client.FormsetMetadata.UpdateFormVersionsInUse(metadata);
            var metaBytes = Sfs.Core.Metadata.MetadataFileSupport.WriteMetadataToBuffer(((Sfs.Core.Metadata.IMetadataItemProvider)metadata).MetadataValues);
            byte[] formsetBytes;
            using (var ms = new MemoryStream())
            {
                Sfs.Runtime.Structure.Forms.Data.FormsetDataExtensions.WriteToStream(metadata, ms, false);
                formsetBytes = ms.ToArray();
            }
            // Encrypt both entries with the host's key.
            var cipher = new Sfs.Core.Storage.CipherOperation(host.KeyProvider, true);
            metaBytes = cipher.Execute(metaBytes);
            formsetBytes = cipher.Execute(formsetBytes);
            // ZipArchiveMode.Create opens the file as new and fails if it exists, so any previous
            // export at that path is removed first.
            if (System.IO.File.Exists(outFile)) System.IO.File.Delete(outFile);
            using (var zip = ZipFile.Open(outFile, ZipArchiveMode.Create))
            {
                using (Stream s = zip.CreateEntry("container.meta").Open()) s.Write(metaBytes, 0, metaBytes.Length);
                using (Stream s = zip.CreateEntry("Default.FormsetData").Open()) s.Write(formsetBytes, 0, formsetBytes.Length);
            }
            // Returns the absolute path, including any appended extension.
            return System.IO.Path.GetFullPath(outFile);
        }
    }
}
