/*
 * Prepares a single invoice for an online session. The XML comes from a file, a string or raw
 * bytes and is encrypted with the session's AES key and IV. It is then described by a request
 * holding the hash and size of both the plain and encrypted bytes, plus the ciphertext as Base64.
 * The file and string entry points only produce bytes for BuildFromXmlBytes, so all three give the
 * same result for the same bytes.
 */
using KsefAPI.Security.Sessions;
using System.Text;

namespace KsefAPI.Ksef.Invoices.Sessions
{
    public static class KsefInvoicePayloadBuilder
    {
        public static async Task<PreparedInvoiceForSession> BuildFromXmlFileAsync(
            string xmlFilePath,
            KsefSessionEncryptionData encryptionData,
            bool offlineMode = false)
        {
            ArgumentNullException.ThrowIfNull(xmlFilePath);
            ArgumentNullException.ThrowIfNull(encryptionData);

            if (!File.Exists(xmlFilePath))
                throw new FileNotFoundException("Nie znaleziono pliku faktury XML: " + xmlFilePath);

            // The bytes are sent as stored, with no check on content, so an empty file still
            // yields a request.
            var invoiceBytes = await File.ReadAllBytesAsync(xmlFilePath);

            return BuildFromXmlBytes(
                invoiceBytes: invoiceBytes,
                encryptionData: encryptionData,
                offlineMode: offlineMode);
        }

        public static PreparedInvoiceForSession BuildFromXmlString(
            string xmlContent,
            KsefSessionEncryptionData encryptionData,
            bool offlineMode = false)
        {
            ArgumentNullException.ThrowIfNull(xmlContent);
            ArgumentNullException.ThrowIfNull(encryptionData);

            // UTF-8 without a byte order mark; the hash and size describe exactly these bytes, so
            // the same XML saved with a BOM or another encoding would hash differently.
            var invoiceBytes = Encoding.UTF8.GetBytes(xmlContent);

            return BuildFromXmlBytes(
                invoiceBytes: invoiceBytes,
                encryptionData: encryptionData,
                offlineMode: offlineMode);
        }

        public static PreparedInvoiceForSession BuildFromXmlBytes(
            byte[] invoiceBytes,
            KsefSessionEncryptionData encryptionData,
            bool offlineMode = false)
        {
            ArgumentNullException.ThrowIfNull(invoiceBytes);
            ArgumentNullException.ThrowIfNull(encryptionData);

            var encryptedInvoiceBytes = KsefCryptographyService.EncryptBytesWithAes256(
                content: invoiceBytes,
                key: encryptionData.CipherKey,
                iv: encryptionData.CipherIv);

            // The plain hash is taken from the input bytes rather than the ciphertext, and both
            // sizes use LongLength, so they go into the request as 64-bit values.
            var invoiceSha256Base64 = KsefCryptographyService.ComputeSha256Base64(invoiceBytes);
            var encryptedInvoiceSha256Base64 = KsefCryptographyService.ComputeSha256Base64(encryptedInvoiceBytes);

            var request = new SendOnlineSessionInvoiceRequest(
                InvoiceHash: invoiceSha256Base64,
                InvoiceSize: invoiceBytes.LongLength,
                EncryptedInvoiceHash: encryptedInvoiceSha256Base64,
                EncryptedInvoiceSize: encryptedInvoiceBytes.LongLength,
                EncryptedInvoiceContent: Convert.ToBase64String(encryptedInvoiceBytes),
                OfflineMode: offlineMode);

            // Both the original and encrypted arrays are returned with the request, which already
            // holds the ciphertext as Base64, so callers can keep either form.
            return new PreparedInvoiceForSession(
                OriginalInvoiceBytes: invoiceBytes,
                EncryptedInvoiceBytes: encryptedInvoiceBytes,
                Request: request);
        }
    }
}
