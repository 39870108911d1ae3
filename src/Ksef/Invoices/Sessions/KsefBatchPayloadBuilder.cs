/*
 * Turns one or more invoice XML documents into a batch upload package. The documents are zipped in
 * memory, and the zip is hashed and encrypted with the session's AES key and IV. The ciphertext is
 * then cut into numbered parts, each with its own size and SHA-256. The file-path entry point only
 * reads bytes and hands them to BuildFromXmlBytes, which does the work through BuildZip and
 * SplitBytes. The result holds both the byte arrays to upload and the OpenBatchSessionRequest that
 * describes them, so the parts sent must match those listed in the request.
 */
using System.IO.Compression;
using KsefAPI.Security.Sessions;

namespace KsefAPI.Ksef.Invoices.Sessions
{
    public static class KsefBatchPayloadBuilder
    {
        /// <summary>
        /// Default part size of 104,857,600 bytes (100 MiB); a 250 MiB encrypted zip with this
        /// limit splits into parts of 100, 100 and 50 MiB.
        /// </summary>
        public const int DefaultMaxPartSizeBytes = 100 * 1024 * 1024;

        public static async Task<PreparedBatchPackage> BuildFromXmlFilesAsync(
            IReadOnlyList<string> xmlFilePaths,
            KsefSessionEncryptionData encryptionData,
            FormCode formCode,
            bool offlineMode = false,
            int maxPartSizeBytes = DefaultMaxPartSizeBytes)
        {
            ArgumentNullException.ThrowIfNull(xmlFilePaths);
            ArgumentNullException.ThrowIfNull(encryptionData);
            ArgumentNullException.ThrowIfNull(formCode);

            if (xmlFilePaths.Count == 0)
                throw new ArgumentException("Lista plików XML jest pusta.", nameof(xmlFilePaths));

            // All files are read fully into memory before zipping, and a blank or missing path
            // fails the whole call before any package is built.
            var files = new List<(string FileName, byte[] Content)>();

            foreach (var path in xmlFilePaths)
            {
                if (string.IsNullOrWhiteSpace(path))
                    throw new ArgumentException("Ścieżka pliku XML nie może być pusta.", nameof(xmlFilePaths));

                if (!File.Exists(path))
                    throw new FileNotFoundException("Nie znaleziono pliku XML: " + path);

                // Only the file name becomes the entry name, so folders are dropped and two paths
                // ending in the same name give two entries with that name.
                files.Add((
                    FileName: Path.GetFileName(path),
                    Content: await File.ReadAllBytesAsync(path)));
            }

            return BuildFromXmlBytes(
                xmlFiles: files,
                encryptionData: encryptionData,
                formCode: formCode,
                offlineMode: offlineMode,
                maxPartSizeBytes: maxPartSizeBytes);
        }

        public static PreparedBatchPackage BuildFromXmlBytes(
            IReadOnlyList<(string FileName, byte[] Content)> xmlFiles,
            KsefSessionEncryptionData encryptionData,
            FormCode formCode,
            bool offlineMode = false,
            int maxPartSizeBytes = DefaultMaxPartSizeBytes)
        {
            ArgumentNullException.ThrowIfNull(xmlFiles);
            ArgumentNullException.ThrowIfNull(encryptionData);
            ArgumentNullException.ThrowIfNull(formCode);

            if (xmlFiles.Count == 0)
                throw new ArgumentException("Lista plików XML jest pusta.", nameof(xmlFiles));

            var zipBytes = BuildZip(xmlFiles);

            // The hash is taken before encryption because the request's FileHash describes
            // the plain zip.
            var unencryptedZipSha256Base64 = KsefCryptographyService.ComputeSha256Base64(zipBytes);

            // The whole zip is encrypted with one key and IV; the request below carries
            // EncryptedSymmetricKey and InitializationVector from the same object, not CipherKey
            // itself.
            var encryptedZipBytes = KsefCryptographyService.EncryptBytesWithAes256(
                content: zipBytes,
                key: encryptionData.CipherKey,
                iv: encryptionData.CipherIv);

            // This hash of the whole ciphertext is returned in the package but is not put into the
            // request, which lists only per-part hashes.
            var encryptedZipSha256Base64 = KsefCryptographyService.ComputeSha256Base64(encryptedZipBytes);

            // Parts are numbered from 1 in order, and each part's size and hash cover only its own
            // slice, so joining parts 1 to n in order gives back encryptedZipBytes.
            var encryptedParts = SplitBytes(
                encryptedZipBytes,
                maxPartSizeBytes)
                .Select((content, index) => new BatchPackagePart(
                    OrdinalNumber: index + 1,
                    Content: content,
                    Size: content.Length,
                    Sha256Base64: KsefCryptographyService.ComputeSha256Base64(content)))
                .ToList();

            // With the default part size, 50 parts allow up to 5,000 MiB of ciphertext; a smaller
            // limit reaches the cap sooner, e.g. 1 MiB parts cap the package near 50 MiB.
            if (encryptedParts.Count > 50)
            {
                throw new InvalidOperationException(
                    "Paczka batch po podziale przekracza 50 części.");
            }

            // FileSize and FileHash describe the unencrypted zip, while each FilePart's size and
            // hash describe the encrypted slice with the same ordinal.
            var openBatchSessionRequest = new OpenBatchSessionRequest(
                FormCode: formCode,
                BatchFile: new BatchFile(
                    FileSize: zipBytes.Length,
                    FileHash: unencryptedZipSha256Base64,
                    FileParts: encryptedParts.Select(p => new BatchFilePart(
                        OrdinalNumber: p.OrdinalNumber,
                        FileSize: p.Size,
                        FileHash: p.Sha256Base64)).ToList()),
                Encryption: new Encryption(
                    EncryptedSymmetricKey: encryptionData.EncryptedSymmetricKey,
                    InitializationVector: encryptionData.InitializationVector),
                OfflineMode: offlineMode);

            return new PreparedBatchPackage(
                UnencryptedZipBytes: zipBytes,
                EncryptedZipBytes: encryptedZipBytes,
                EncryptedZipSha256Base64: encryptedZipSha256Base64,
                EncryptedParts: encryptedParts,
                OpenBatchSessionRequest: openBatchSessionRequest);
        }

        /// <summary>
        /// Writes each name and content pair as its own entry, using optimal compression, into an
        /// in-memory zip and returns the bytes; a blank name aborts with InvalidOperationException.
        /// </summary>
        private static byte[] BuildZip(
            IReadOnlyList<(string FileName, byte[] Content)> files)
        {
            using var memoryStream = new MemoryStream();

            // leaveOpen keeps memoryStream usable after the archive is disposed. The archive must
            // be disposed before ToArray, because the zip's central directory is written on
            // disposal and reading earlier would give an incomplete archive.
            using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var file in files)
                {
                    if (string.IsNullOrWhiteSpace(file.FileName))
                        throw new InvalidOperationException("Nazwa pliku w paczce ZIP nie może być pusta.");

                    var entry = archive.CreateEntry(file.FileName, CompressionLevel.Optimal);

                    // The entry stream is disposed at the end of each iteration, before the next
                    // entry is created, because a Create-mode archive lets only one entry be
                    // written at a time.
                    using var entryStream = entry.Open();
                    entryStream.Write(file.Content, 0, file.Content.Length);
                }
            }

            return memoryStream.ToArray();
        }

        /// <summary>
        /// Cuts content into consecutive slices of maxPartSizeBytes, with the last slice holding
        /// the remainder; e.g. 250 bytes with a limit of 100 gives 100, 100 and 50. Empty content
        /// gives an empty list, and a limit of zero or less throws.
        /// </summary>
        private static IReadOnlyList<byte[]> SplitBytes(
            byte[] content,
            int maxPartSizeBytes)
        {
            ArgumentNullException.ThrowIfNull(content);

            if (maxPartSizeBytes <= 0)
                throw new ArgumentOutOfRangeException(nameof(maxPartSizeBytes));

            var parts = new List<byte[]>();

            for (var offset = 0; offset < content.Length; offset += maxPartSizeBytes)
            {
                var length = Math.Min(maxPartSizeBytes, content.Length - offset);
                var part = new byte[length];
                Buffer.BlockCopy(content, offset, part, 0, length);
                parts.Add(part);
            }

            return parts;
        }
    }
}
