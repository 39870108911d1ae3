using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace KsefStub;

/// <summary>
/// Everything the stand-in knows, in memory. Handlers lock the whole state while they work.
/// </summary>
public sealed class StubState
{
    public StubState(TimeSpan accessTokenLifetime, string attachmentPermission)
    {
        AccessTokenLifetime = accessTokenLifetime;
        AttachmentPermission = attachmentPermission;

        // The service's own key: published as a certificate, used to unwrap each session's AES key.
        Key = RSA.Create(2048);
        var request = new CertificateRequest("CN=KSeF stand-in", Key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        Certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }

    public TimeSpan AccessTokenLifetime { get; }
    public string AttachmentPermission { get; }
    public RSA Key { get; }
    public X509Certificate2 Certificate { get; }

    public Dictionary<string, DateTimeOffset> Challenges { get; } = new();
    public Dictionary<string, AuthOperation> AuthOperations { get; } = new();
    public Dictionary<string, IssuedToken> Tokens { get; } = new();
    public Dictionary<string, Session> Sessions { get; } = new();
    public Dictionary<string, SessionInvoice> UpoLinks { get; } = new();
    public List<StoredInvoice> Invoices { get; } = new();
    public Dictionary<string, InvoiceExport> Exports { get; } = new();

    public static string NewReference(string kind) =>
        $"{DateTime.UtcNow:yyyyMMdd}-{kind}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(5))}";

    public static string NewToken() => Base64UrlEncode(RandomNumberGenerator.GetBytes(32));

    public static string Base64UrlEncode(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public IssuedToken Issue(string kind, string nip, TimeSpan lifetime)
    {
        var token = new IssuedToken(NewToken(), kind, nip, DateTimeOffset.UtcNow.Add(lifetime));
        Tokens[token.Token] = token;
        return token;
    }

    /// <summary>
    /// The token of the given kind, if it was issued and has not expired.
    /// </summary>
    public IssuedToken? Live(string? token, string kind) =>
        token is not null && Tokens.TryGetValue(token, out var issued) && issued.Kind == kind && issued.ValidUntil > DateTimeOffset.UtcNow
            ? issued
            : null;

    /// <summary>
    /// Unwraps a Base64 AES-256 key and IV sent with a session or export; null when they can't be read.
    /// </summary>
    public (byte[] Key, byte[] Iv)? UnwrapKey(EncryptionBody? encryption)
    {
        if (encryption is null)
            return null;

        try
        {
            var key = Key.Decrypt(Convert.FromBase64String(encryption.EncryptedSymmetricKey), RSAEncryptionPadding.OaepSHA256);
            var iv = Convert.FromBase64String(encryption.InitializationVector);
            return key.Length == 32 && iv.Length == 16 ? (key, iv) : null;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }
    }
}

public sealed record IssuedToken(string Token, string Kind, string Nip, DateTimeOffset ValidUntil);

public sealed class AuthOperation
{
    public required string ReferenceNumber { get; init; }
    public required string AuthenticationToken { get; init; }
    public required DateTimeOffset StartDate { get; init; }
    public required int Code { get; init; }
    public required string Description { get; init; }
    public string? Nip { get; init; }
    public bool Redeemed { get; set; }
}

public sealed class Session
{
    public required string ReferenceNumber { get; init; }
    public required string Nip { get; init; }
    public required bool Online { get; init; }
    public required FormCodeBody FormCode { get; init; }
    public (byte[] Key, byte[] Iv)? Encryption { get; init; }
    public BatchFileBody? BatchFile { get; init; }
    public Dictionary<int, byte[]> UploadedParts { get; } = new();
    public List<SessionInvoice> Invoices { get; } = new();
    public DateTimeOffset DateCreated { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset DateUpdated { get; set; } = DateTimeOffset.UtcNow;
    public int Code { get; set; }
    public string Description { get; set; } = string.Empty;

    public void SetStatus(int code, string description)
    {
        Code = code;
        Description = description;
        DateUpdated = DateTimeOffset.UtcNow;
    }
}

public sealed class SessionInvoice
{
    public required int OrdinalNumber { get; init; }
    public required string ReferenceNumber { get; init; }
    public required string SessionReferenceNumber { get; init; }
    public required string InvoiceHash { get; init; }
    public string? InvoiceFileName { get; init; }
    public DateTimeOffset InvoicingDate { get; } = DateTimeOffset.UtcNow;
    public int Code { get; set; }
    public string Description { get; set; } = string.Empty;
    public Dictionary<string, string>? Extensions { get; set; }
    public StoredInvoice? Stored { get; set; }
    public string? UpoToken { get; set; }
    public DateTimeOffset? UpoExpirationDate { get; set; }
}

/// <summary>
/// An accepted invoice with the FA(3) fields the stand-in reads.
/// </summary>
public sealed class StoredInvoice
{
    public required string KsefNumber { get; init; }
    public required byte[] Xml { get; init; }
    public required FaInvoice Fa { get; init; }
    public required string InvoiceHash { get; init; }
    public required string SessionReferenceNumber { get; init; }
    public required bool OfflineMode { get; init; }
    public required FormCodeBody FormCode { get; init; }
    public required DateTimeOffset AcceptedDate { get; init; }
}

public sealed record FaInvoice(
    string SellerNip,
    string SellerName,
    string BuyerNip,
    string BuyerName,
    string Currency,
    DateOnly IssueDate,
    string InvoiceNumber,
    decimal NetAmount,
    decimal VatAmount,
    decimal GrossAmount);

public sealed class InvoiceExport
{
    public required string ReferenceNumber { get; init; }
    public required int Code { get; init; }
    public required string Description { get; init; }
    public DateTimeOffset? CompletedDate { get; init; }
    public object? Package { get; init; }
    public Dictionary<int, byte[]> Parts { get; init; } = new();
}

public sealed record EncryptionBody(string EncryptedSymmetricKey, string InitializationVector);

public sealed record FormCodeBody(string SystemCode, string SchemaVersion, string Value);

public sealed record BatchFilePartBody(int OrdinalNumber, long FileSize, string FileHash);

public sealed record BatchFileBody(long FileSize, string FileHash, List<BatchFilePartBody> FileParts);

public sealed record OpenSessionBody(FormCodeBody FormCode, EncryptionBody Encryption, BatchFileBody? BatchFile, bool? OfflineMode);

public sealed record SendInvoiceBody(
    string InvoiceHash,
    long InvoiceSize,
    string EncryptedInvoiceHash,
    long EncryptedInvoiceSize,
    string EncryptedInvoiceContent,
    bool? OfflineMode);

public sealed record DateRangeBody(string DateType, DateTimeOffset From, DateTimeOffset? To);

public sealed record FiltersBody(string SubjectType, DateRangeBody DateRange);

public sealed record ExportBody(FiltersBody Filters, EncryptionBody Encryption);
