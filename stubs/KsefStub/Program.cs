// Stand-in for the Polish national e-invoicing service (KSeF) API 2.0, for running and testing the
// program where the service can't be reached. It is not the service: it keeps its state in memory,
// follows ../shared/ksef-api.md and does the work for real: it verifies XAdES signatures, issues
// tokens, unwraps session keys with its own RSA key, decrypts and unzips invoices, numbers them,
// finds duplicates, issues UPOs and builds encrypted export packages. It does not check a context's
// permission to send for another seller.
// Start: dotnet run --project stubs/KsefStub -- --urls http://127.0.0.1:5080
// Options: --access-token-seconds N (900), --attachment-permission allowed|denied|forbidden (allowed)
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using KsefStub;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var state = new StubState(
    TimeSpan.FromSeconds(app.Configuration.GetValue("access-token-seconds", 900)),
    app.Configuration.GetValue("attachment-permission", "allowed")!);

const int ExportPartSize = 50 * 1024 * 1024;

string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";

string? Bearer(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : null;
}

IResult Error(int statusCode, string description) =>
    Results.Json(new { code = statusCode, description }, statusCode: statusCode);

IResult Unauthorized() => Error(401, "Brak lub nieważny token dostępowy");

// Every call of the context needs a live access token.
IResult WithAccess(HttpRequest request, Func<string, IResult> handler)
{
    lock (state)
    {
        var token = state.Live(Bearer(request), "access");
        return token is null ? Unauthorized() : handler(token.Nip);
    }
}

object TokenJson(IssuedToken token) => new { token = token.Token, validUntil = token.ValidUntil };

var v2 = app.MapGroup("/v2");

// --- Authentication ---
v2.MapPost("/auth/challenge", (HttpContext context) =>
{
    lock (state)
    {
        var now = DateTimeOffset.UtcNow;
        var challenge = StubState.NewReference("CR");
        state.Challenges[challenge] = now;
        return Results.Ok(new
        {
            challenge,
            timestamp = now,
            timestampMs = now.ToUnixTimeMilliseconds(),
            clientIp = context.Connection.RemoteIpAddress?.ToString()
        });
    }
});

v2.MapPost("/auth/xades-signature", async (HttpRequest request) =>
{
    var document = new XmlDocument { PreserveWhitespace = true };
    try
    {
        document.LoadXml(await new StreamReader(request.Body).ReadToEndAsync());
    }
    catch (XmlException ex)
    {
        return Error(400, "Nieprawidłowy dokument XML: " + ex.Message);
    }

    lock (state)
    {
        var (code, description, nip) = SignatureRules.Verify(state, document);
        var authenticationToken = state.Issue("authentication", nip ?? string.Empty, TimeSpan.FromMinutes(15));
        var operation = new AuthOperation
        {
            ReferenceNumber = StubState.NewReference("AU"),
            AuthenticationToken = authenticationToken.Token,
            StartDate = DateTimeOffset.UtcNow,
            Code = code,
            Description = description,
            Nip = nip
        };
        state.AuthOperations[operation.ReferenceNumber] = operation;
        return Results.Json(
            new { referenceNumber = operation.ReferenceNumber, authenticationToken = TokenJson(authenticationToken) },
            statusCode: 202);
    }
});

v2.MapGet("/auth/{referenceNumber}", (string referenceNumber, HttpRequest request) =>
{
    lock (state)
    {
        if (!state.AuthOperations.TryGetValue(referenceNumber, out var operation)
            || state.Live(Bearer(request), "authentication")?.Token != operation.AuthenticationToken)
            return Unauthorized();

        // authenticationMethod is always QualifiedSeal here, whatever kind of certificate signed
        // the request, while the service reports the method actually used.
        return Results.Ok(new
        {
            startDate = operation.StartDate,
            authenticationMethod = "QualifiedSeal",
            status = new { code = operation.Code, description = operation.Description, details = Array.Empty<string>() }
        });
    }
});

v2.MapPost("/auth/token/redeem", (HttpRequest request) =>
{
    lock (state)
    {
        var token = state.Live(Bearer(request), "authentication");
        var operation = state.AuthOperations.Values.FirstOrDefault(o => o.AuthenticationToken == token?.Token);
        if (operation is null)
            return Unauthorized();
        if (operation.Code != 200 || operation.Redeemed)
            return Error(400, "Uwierzytelnianie nie zakończyło się sukcesem lub token został już wykorzystany");

        operation.Redeemed = true;
        return Results.Ok(new
        {
            accessToken = TokenJson(state.Issue("access", operation.Nip!, state.AccessTokenLifetime)),
            refreshToken = TokenJson(state.Issue("refresh", operation.Nip!, TimeSpan.FromDays(7)))
        });
    }
});

v2.MapPost("/auth/token/refresh", (HttpRequest request) =>
{
    lock (state)
    {
        var refresh = state.Live(Bearer(request), "refresh");
        return refresh is null
            ? Unauthorized()
            : Results.Ok(new { accessToken = TokenJson(state.Issue("access", refresh.Nip, state.AccessTokenLifetime)) });
    }
});

// --- Keys and permissions ---
v2.MapGet("/security/public-key-certificates", () => Results.Ok(new[]
{
    new
    {
        certificate = Convert.ToBase64String(state.Certificate.RawData),
        certificateId = state.Certificate.Thumbprint,
        publicKeyId = state.Certificate.GetCertHashString(HashAlgorithmName.SHA256),
        validFrom = new DateTimeOffset(state.Certificate.NotBefore.ToUniversalTime()),
        validTo = new DateTimeOffset(state.Certificate.NotAfter.ToUniversalTime()),
        usage = new[] { "KsefTokenEncryption", "SymmetricKeyEncryption" }
    }
}));

v2.MapGet("/permissions/attachments/status", (HttpRequest request) => WithAccess(request, _ =>
    state.AttachmentPermission == "forbidden"
        ? Error(403, "Brak uprawnień do sprawdzenia zgody na załączniki")
        : Results.Ok(new { isAttachmentAllowed = state.AttachmentPermission == "allowed", revokedDate = (DateTimeOffset?)null })));

// --- Sessions ---
IResult OpenSession(HttpRequest request, OpenSessionBody body, bool online) => WithAccess(request, nip =>
{
    if (!online && (body.BatchFile is null || body.BatchFile.FileParts.Count == 0))
        return Error(400, "Brak opisu pliku wsadowego");

    var session = new Session
    {
        ReferenceNumber = StubState.NewReference(online ? "SO" : "SB"),
        Nip = nip,
        Online = online,
        FormCode = body.FormCode,
        Encryption = state.UnwrapKey(body.Encryption),
        BatchFile = body.BatchFile
    };

    if (session.Encryption is null)
        session.SetStatus(415, "Błąd odszyfrowania dostarczonego klucza");
    else
        session.SetStatus(100, online ? "Sesja interaktywna otwarta" : "Sesja wsadowa otwarta");

    state.Sessions[session.ReferenceNumber] = session;

    if (online)
        return Results.Json(new { referenceNumber = session.ReferenceNumber, validUntil = DateTimeOffset.UtcNow.AddHours(12) }, statusCode: 201);

    var uploadRequests = body.BatchFile!.FileParts.Select(part => new
    {
        ordinalNumber = part.OrdinalNumber,
        method = "PUT",
        url = $"{BaseUrl(request)}/upload/{session.ReferenceNumber}/{part.OrdinalNumber}",
        headers = new Dictionary<string, string>()
    });
    return Results.Json(new { referenceNumber = session.ReferenceNumber, partUploadRequests = uploadRequests }, statusCode: 201);
});

v2.MapPost("/sessions/online", (HttpRequest request, OpenSessionBody body) => OpenSession(request, body, online: true));
v2.MapPost("/sessions/batch", (HttpRequest request, OpenSessionBody body) => OpenSession(request, body, online: false));

Session? OwnSession(string referenceNumber, string nip) =>
    state.Sessions.TryGetValue(referenceNumber, out var session) && session.Nip == nip ? session : null;

v2.MapPost("/sessions/online/{referenceNumber}/invoices", (string referenceNumber, HttpRequest request, SendInvoiceBody body) =>
    WithAccess(request, nip =>
    {
        var session = OwnSession(referenceNumber, nip);
        if (session is null || !session.Online)
            return Error(404, "Nie znaleziono sesji interaktywnej");
        if (session.Code is not (100 or 415))
            return Error(400, "Sesja nie jest otwarta");

        byte[] encrypted;
        try
        {
            encrypted = Convert.FromBase64String(body.EncryptedInvoiceContent);
        }
        catch (FormatException)
        {
            return Error(400, "Zawartość faktury nie jest w Base64");
        }

        SessionInvoice invoice;
        if (encrypted.Length != body.EncryptedInvoiceSize || InvoiceRules.Sha256Base64(encrypted) != body.EncryptedInvoiceHash)
        {
            invoice = InvoiceRules.Fail(InvoiceRules.NewSessionInvoice(session, body.InvoiceHash, null), 430, "Błąd weryfikacji pliku faktury");
        }
        else if (Decrypt(session, encrypted) is not { } xml)
        {
            invoice = InvoiceRules.Fail(InvoiceRules.NewSessionInvoice(session, body.InvoiceHash, null), 435, "Błąd odszyfrowania pliku");
        }
        else if (xml.Length != body.InvoiceSize || InvoiceRules.Sha256Base64(xml) != body.InvoiceHash)
        {
            invoice = InvoiceRules.Fail(InvoiceRules.NewSessionInvoice(session, body.InvoiceHash, null), 430, "Błąd weryfikacji pliku faktury");
        }
        else
        {
            // The invoice is checked and stored before the 202 response, so its status is already
            // final at the first query, whereas the service processes sent invoices in the
            // background.
            invoice = InvoiceRules.Accept(state, session, xml, null, body.OfflineMode == true);
        }

        return Results.Json(new { referenceNumber = invoice.ReferenceNumber }, statusCode: 202);
    }));

v2.MapPost("/sessions/online/{referenceNumber}/close", (string referenceNumber, HttpRequest request) => WithAccess(request, nip =>
{
    var session = OwnSession(referenceNumber, nip);
    if (session is null || !session.Online)
        return Error(404, "Nie znaleziono sesji interaktywnej");

    if (session.Code == 100)
        session.SetStatus(170, "Sesja interaktywna zamknięta");
    return Results.NoContent();
}));

app.MapPut("/upload/{referenceNumber}/{ordinalNumber:int}", async (string referenceNumber, int ordinalNumber, HttpRequest request) =>
{
    using var buffer = new MemoryStream();
    await request.Body.CopyToAsync(buffer);

    lock (state)
    {
        if (!state.Sessions.TryGetValue(referenceNumber, out var session) || session.Online || session.Code != 100
            || session.BatchFile!.FileParts.All(p => p.OrdinalNumber != ordinalNumber))
            return Error(404, "Nie znaleziono części sesji wsadowej");

        session.UploadedParts[ordinalNumber] = buffer.ToArray();
        return Results.StatusCode(201);
    }
});

v2.MapPost("/sessions/batch/{referenceNumber}/close", (string referenceNumber, HttpRequest request) => WithAccess(request, nip =>
{
    var session = OwnSession(referenceNumber, nip);
    if (session is null || session.Online)
        return Error(404, "Nie znaleziono sesji wsadowej");
    if (session.Code != 100)
        return session.Code == 415 ? Results.NoContent() : Error(400, "Sesja nie jest otwarta");

    // The batch is processed before the close call returns, so the first status query already
    // shows the final code, whereas the service processes batches in the background and reports
    // 150 meanwhile.
    ProcessBatch(session);
    return Results.NoContent();
}));

// Checks each part as declared, joins and decrypts them, checks the zip and adds its invoices in
// archive order.
void ProcessBatch(Session session)
{
    session.SetStatus(150, "Przetwarzanie");
    var batchFile = session.BatchFile!;
    var encrypted = new MemoryStream();

    foreach (var part in batchFile.FileParts.OrderBy(p => p.OrdinalNumber))
    {
        if (!session.UploadedParts.TryGetValue(part.OrdinalNumber, out var bytes)
            || bytes.Length != part.FileSize || InvoiceRules.Sha256Base64(bytes) != part.FileHash)
        {
            session.SetStatus(405, $"Błąd weryfikacji części {part.OrdinalNumber} paczki");
            return;
        }
        encrypted.Write(bytes);
    }

    var zipBytes = Decrypt(session, encrypted.ToArray());
    if (zipBytes is null || zipBytes.Length != batchFile.FileSize || InvoiceRules.Sha256Base64(zipBytes) != batchFile.FileHash)
    {
        session.SetStatus(430, "Błąd odszyfrowania lub weryfikacji paczki");
        return;
    }

    try
    {
        using var archive = new ZipArchive(new MemoryStream(zipBytes), ZipArchiveMode.Read);
        foreach (var entry in archive.Entries.Where(e => e.Name.Length > 0))
        {
            using var content = new MemoryStream();
            entry.Open().CopyTo(content);
            InvoiceRules.Accept(state, session, content.ToArray(), entry.FullName, offlineMode: false);
        }
    }
    catch (InvalidDataException)
    {
        session.SetStatus(430, "Błąd dekompresji paczki");
        return;
    }

    session.SetStatus(200, "Sesja przetworzona");
}

byte[]? Decrypt(Session session, byte[] encrypted)
{
    try
    {
        using var aes = Aes.Create();
        aes.Key = session.Encryption!.Value.Key;
        return aes.DecryptCbc(encrypted, session.Encryption.Value.Iv, PaddingMode.PKCS7);
    }
    catch (Exception ex) when (ex is CryptographicException or InvalidOperationException)
    {
        return null;
    }
}

v2.MapGet("/sessions/{referenceNumber}", (string referenceNumber, HttpRequest request) => WithAccess(request, nip =>
{
    var session = OwnSession(referenceNumber, nip);
    if (session is null)
        return Error(404, "Nie znaleziono sesji");

    // upo is always null here, while the service lists the session's UPO once the session has been
    // processed.
    return Results.Ok(new
    {
        status = new { code = session.Code, description = session.Description, details = (string[]?)null },
        dateCreated = session.DateCreated,
        dateUpdated = session.DateUpdated,
        validUntil = session.DateCreated.AddHours(12),
        invoiceCount = session.Invoices.Count,
        successfulInvoiceCount = session.Invoices.Count(i => i.Code == 200),
        failedInvoiceCount = session.Invoices.Count(i => i.Code >= 400),
        upo = (object?)null
    });
}));

v2.MapGet("/sessions/{referenceNumber}/invoices", (string referenceNumber, int? pageSize, HttpRequest request) =>
    WithAccess(request, nip =>
    {
        var session = OwnSession(referenceNumber, nip);
        if (session is null)
            return Error(404, "Nie znaleziono sesji");

        var size = Math.Clamp(pageSize ?? 10, 10, 1000);
        var start = int.TryParse(request.Headers["x-continuation-token"], out var token) ? token : 0;
        var page = session.Invoices.Skip(start).Take(size).Select(i => InvoiceRules.Status(i, BaseUrl(request))).ToList();
        var next = start + size < session.Invoices.Count ? (start + size).ToString() : null;
        return Results.Ok(new { continuationToken = next, invoices = page });
    }));

SessionInvoice? OwnInvoice(string referenceNumber, string invoiceReferenceNumber, string nip) =>
    OwnSession(referenceNumber, nip)?.Invoices.FirstOrDefault(i => i.ReferenceNumber == invoiceReferenceNumber);

v2.MapGet("/sessions/{referenceNumber}/invoices/{invoiceReferenceNumber}", (string referenceNumber, string invoiceReferenceNumber, HttpRequest request) =>
    WithAccess(request, nip => OwnInvoice(referenceNumber, invoiceReferenceNumber, nip) is { } invoice
        ? Results.Ok(InvoiceRules.Status(invoice, BaseUrl(request)))
        : Error(404, "Nie znaleziono faktury w sesji")));

v2.MapGet("/sessions/{referenceNumber}/invoices/{invoiceReferenceNumber}/upo", (string referenceNumber, string invoiceReferenceNumber, HttpRequest request) =>
    WithAccess(request, nip => OwnInvoice(referenceNumber, invoiceReferenceNumber, nip) is { Code: 200 } invoice
        ? Results.Content(InvoiceRules.Upo(invoice), "application/xml", Encoding.UTF8)
        : Error(404, "Brak UPO dla faktury")));

app.MapGet("/upo/{token}", (string token) =>
{
    lock (state)
    {
        return state.UpoLinks.TryGetValue(token, out var invoice) && invoice.UpoExpirationDate > DateTimeOffset.UtcNow
            ? Results.Content(InvoiceRules.Upo(invoice), "application/xml", Encoding.UTF8)
            : Error(404, "Link do UPO jest nieważny");
    }
});

// --- Receiving ---
v2.MapPost("/invoices/query/metadata", (int? pageOffset, int? pageSize, string? sortOrder, HttpRequest request, FiltersBody filters) =>
    WithAccess(request, nip =>
    {
        var size = Math.Clamp(pageSize ?? 10, 10, 250);
        var offset = Math.Max(pageOffset ?? 0, 0);
        var all = InvoiceRules.Filter(state, nip, filters);
        if (sortOrder == "Desc")
            all.Reverse();

        return Results.Ok(new
        {
            hasMore = (offset + 1) * size < all.Count,
            isTruncated = false,
            permanentStorageHwmDate = DateTimeOffset.UtcNow,
            invoices = all.Skip(offset * size).Take(size).Select(InvoiceRules.Metadata)
        });
    }));

v2.MapGet("/invoices/ksef/{ksefNumber}", (string ksefNumber, HttpRequest request) => WithAccess(request, nip =>
    state.Invoices.FirstOrDefault(i => i.KsefNumber == ksefNumber && (i.Fa.SellerNip == nip || i.Fa.BuyerNip == nip)) is { } invoice
        ? Results.Bytes(invoice.Xml, "application/xml")
        : Error(404, "Nie znaleziono faktury")));

v2.MapPost("/invoices/exports", (HttpRequest request, ExportBody body) => WithAccess(request, nip =>
{
    var referenceNumber = StubState.NewReference("EX");
    var encryption = state.UnwrapKey(body.Encryption);
    if (encryption is null)
    {
        state.Exports[referenceNumber] = new InvoiceExport { ReferenceNumber = referenceNumber, Code = 415, Description = "Błąd odszyfrowania dostarczonego klucza" };
        return Results.Json(new { referenceNumber }, statusCode: 201);
    }

    // The package is built before the 201 response, so the export's status is already 200 at the
    // first query, unlike the service, which prepares exports in the background.
    var invoices = InvoiceRules.Filter(state, nip, body.Filters);
    var zip = new MemoryStream();
    using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
    {
        foreach (var invoice in invoices)
        {
            using var entry = archive.CreateEntry(invoice.KsefNumber + ".xml").Open();
            entry.Write(invoice.Xml);
        }

        using var metadata = archive.CreateEntry("_metadata.json").Open();
        System.Text.Json.JsonSerializer.Serialize(metadata, new { invoices = invoices.Select(InvoiceRules.Metadata) }, JsonOptions.Web);
    }

    var zipBytes = zip.ToArray();
    var expiration = DateTimeOffset.UtcNow.AddDays(7);
    var encryptedParts = new Dictionary<int, byte[]>();

    // The zip is cut into parts and each part is encrypted on its own with the request's key and IV.
    var parts = zipBytes.Chunk(ExportPartSize).Select((plain, index) =>
    {
        using var aes = Aes.Create();
        aes.Key = encryption.Value.Key;
        var encrypted = aes.EncryptCbc(plain, encryption.Value.Iv, PaddingMode.PKCS7);
        encryptedParts[index + 1] = encrypted;
        return new
        {
            ordinalNumber = index + 1,
            partName = $"{referenceNumber}-{index + 1:000}.zip.aes",
            method = "GET",
            url = $"{BaseUrl(request)}/exports/{referenceNumber}/{index + 1}",
            partSize = plain.LongLength,
            partHash = InvoiceRules.Sha256Base64(plain),
            encryptedPartSize = encrypted.LongLength,
            encryptedPartHash = InvoiceRules.Sha256Base64(encrypted),
            expirationDate = expiration
        };
    }).ToList();

    state.Exports[referenceNumber] = new InvoiceExport
    {
        ReferenceNumber = referenceNumber,
        Code = 200,
        Description = "Eksport zakończony",
        CompletedDate = DateTimeOffset.UtcNow,
        Parts = encryptedParts,
        Package = new
        {
            invoiceCount = invoices.Count,
            size = zipBytes.LongLength,
            parts,
            isTruncated = false,
            lastIssueDate = invoices.Count == 0 ? (DateOnly?)null : invoices.Max(i => i.Fa.IssueDate),
            lastInvoicingDate = invoices.Count == 0 ? (DateTimeOffset?)null : invoices.Max(i => i.AcceptedDate),
            lastPermanentStorageDate = invoices.Count == 0 ? (DateTimeOffset?)null : invoices.Max(i => i.AcceptedDate),
            permanentStorageHwmDate = DateTimeOffset.UtcNow
        }
    };

    return Results.Json(new { referenceNumber }, statusCode: 201);
}));

v2.MapGet("/invoices/exports/{referenceNumber}", (string referenceNumber, HttpRequest request) => WithAccess(request, _ =>
    state.Exports.TryGetValue(referenceNumber, out var export)
        ? Results.Ok(new
        {
            status = new { code = export.Code, description = export.Description, details = (string[]?)null },
            completedDate = export.CompletedDate,
            packageExpirationDate = export.CompletedDate?.AddDays(7),
            package = export.Package
        })
        : Error(404, "Nie znaleziono eksportu")));

app.MapGet("/exports/{referenceNumber}/{ordinalNumber:int}", (string referenceNumber, int ordinalNumber) =>
{
    lock (state)
    {
        return state.Exports.TryGetValue(referenceNumber, out var export) && export.Parts.TryGetValue(ordinalNumber, out var bytes)
            ? Results.Bytes(bytes, "application/octet-stream")
            : Error(404, "Nie znaleziono części paczki");
    }
});

app.Run();

static class JsonOptions
{
    public static readonly System.Text.Json.JsonSerializerOptions Web = new(System.Text.Json.JsonSerializerDefaults.Web);
}
