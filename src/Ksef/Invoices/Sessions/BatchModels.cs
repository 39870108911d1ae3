using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace KsefAPI.Ksef.Invoices.Sessions;

/// <summary>
/// Żądanie otwarcia wsadowej sesji (batch). Kluczowy element: metadane wsadu (<c>BatchFile</c>) – na ich podstawie KSeF
/// zwraca gotowe żądania wysyłki kolejnych części.
/// </summary>
public sealed record OpenBatchSessionRequest(
    [property: JsonPropertyName("formCode")]
    FormCode FormCode,
    [property: JsonPropertyName("batchFile")]
    BatchFile BatchFile,
    [property: JsonPropertyName("encryption")]
    Encryption Encryption,
    [property: JsonPropertyName("offlineMode")]
    bool? OfflineMode = null);

/// <summary>
/// Metadane pojedynczego pliku wsadowego.
/// </summary>
public sealed record BatchFile(
    [property: JsonPropertyName("fileSize")]
    long FileSize,
    [property: JsonPropertyName("fileHash")]
    string FileHash,
    [property: JsonPropertyName("fileParts")]
    IReadOnlyList<BatchFilePart> FileParts);

/// <summary>
/// Metadane pojedynczej części wsadu.
/// </summary>
public sealed record BatchFilePart(
    [property: JsonPropertyName("ordinalNumber")]
    int OrdinalNumber,
    [property: JsonPropertyName("fileSize")]
    long FileSize,
    [property: JsonPropertyName("fileHash")]
    string FileHash);

/// <summary>
/// Odpowiedź po otwarciu wsadowej sesji. Najważniejsze pole: <c>PartUploadRequests</c> – lista żądań do wysyłania części.
/// </summary>
public sealed record OpenBatchSessionResponse(
    [property: JsonPropertyName("referenceNumber")]
    string ReferenceNumber,
    [property: JsonPropertyName("partUploadRequests")]
    IReadOnlyList<PartUploadRequest> PartUploadRequests);

/// <summary>
/// Żądanie wysyłki pojedynczej części wsadu.
/// </summary>
public sealed record PartUploadRequest(
    [property: JsonPropertyName("ordinalNumber")]
    int OrdinalNumber,
    [property: JsonPropertyName("method")]
    string Method,
    [property: JsonPropertyName("url")]
    string Url,
    [property: JsonPropertyName("headers")]
    IReadOnlyDictionary<string, string>? Headers);
