/*
 * Immutable settings: file paths, service URL, certificate credentials, and flags for invoice
 * download and PDF generation.
 */
namespace KsefAPI.Configuration;

public sealed record AppConfiguration(string BaseDirPath, string BaseUrl, string Nip,
string CertificatePath, string PrivateKeyPath, string CertificatePassword,
string ApiConnectorPath, bool DownloadInvoices, bool AutoGeneratePdf);
