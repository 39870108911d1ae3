/*
 * Reads the fields of a submitted FA(3) invoice, stores it under a new KSeF number unless the
 * seller already sent that invoice number, and builds the status, metadata and UPO views that the
 * endpoints return.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace KsefStub;

/// <summary>
/// What the stand-in does with an invoice: reads its FA(3) fields, numbers it, finds duplicates,
/// describes it as metadata and issues its UPO.
/// </summary>
public static class InvoiceRules
{
    private static readonly XNamespace Fa = "http://crd.gov.pl/wzor/2025/06/25/13775/";

    public static string Sha256Base64(byte[] bytes) => Convert.ToBase64String(SHA256.HashData(bytes));

    /// <summary>
    /// Seller NIP, acceptance date, 12 random upper-case hex characters and the CRC-8
    /// (polynomial 0x07, initial 0x00) of those first 32 characters.
    /// </summary>
    public static string NewKsefNumber(string sellerNip, DateTimeOffset acceptedDate)
    {
        var body = $"{sellerNip}-{acceptedDate:yyyyMMdd}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(6))}";
        return $"{body}-{Crc8(Encoding.ASCII.GetBytes(body)):X2}";
    }

    public static byte Crc8(byte[] data)
    {
        byte crc = 0;
        foreach (var b in data)
        {
            crc ^= b;
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 0x80) != 0 ? (byte)((crc << 1) ^ 0x07) : (byte)(crc << 1);
        }
        return crc;
    }

    /// <summary>
    /// Reads the fields of an FA(3) invoice; null when the content is not one.
    /// </summary>
    public static FaInvoice? Read(byte[] xml)
    {
        try
        {
            // Only the root name and the fields read below are checked here, whereas the service
            // validates the whole document against the FA(3) schema.
            var root = XDocument.Load(new MemoryStream(xml)).Root;
            if (root?.Name != Fa + "Faktura")
                return null;

            string Value(params string[] path) =>
                path.Aggregate((XElement?)root, (element, name) => element?.Element(Fa + name))?.Value.Trim()
                ?? throw new FormatException("Brak elementu " + string.Join('/', path));

            decimal Amount(string name) => decimal.Parse(Value("Fa", name), NumberStyles.Number, CultureInfo.InvariantCulture);

            return new FaInvoice(
                SellerNip: Value("Podmiot1", "DaneIdentyfikacyjne", "NIP"),
                SellerName: Value("Podmiot1", "DaneIdentyfikacyjne", "Nazwa"),
                BuyerNip: Value("Podmiot2", "DaneIdentyfikacyjne", "NIP"),
                BuyerName: Value("Podmiot2", "DaneIdentyfikacyjne", "Nazwa"),
                Currency: Value("Fa", "KodWaluty"),
                IssueDate: DateOnly.ParseExact(Value("Fa", "P_1"), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                InvoiceNumber: Value("Fa", "P_2"),
                NetAmount: Amount("P_13_1"),
                VatAmount: Amount("P_14_1"),
                GrossAmount: Amount("P_15"));
        }
        catch (Exception ex) when (ex is XmlException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Adds a decrypted invoice to the session: 450 when it can't be read, 440 when the seller
    /// already sent an invoice with its number, else it is stored with a new KSeF number.
    /// </summary>
    public static SessionInvoice Accept(StubState state, Session session, byte[] xml, string? fileName, bool offlineMode)
    {
        var invoice = NewSessionInvoice(session, Sha256Base64(xml), fileName);
        var fa = Read(xml);

        if (fa is null)
            return Fail(invoice, 450, "Błąd weryfikacji semantyki dokumentu faktury");

        var original = state.Invoices.FirstOrDefault(i => i.Fa.SellerNip == fa.SellerNip && i.Fa.InvoiceNumber == fa.InvoiceNumber);
        if (original is not null)
        {
            Fail(invoice, 440, "Duplikat faktury");
            invoice.Extensions = new()
            {
                ["originalKsefNumber"] = original.KsefNumber,
                ["originalSessionReferenceNumber"] = original.SessionReferenceNumber
            };
            return invoice;
        }

        var now = DateTimeOffset.UtcNow;
        invoice.Stored = new StoredInvoice
        {
            KsefNumber = NewKsefNumber(fa.SellerNip, now),
            Xml = xml,
            Fa = fa,
            InvoiceHash = invoice.InvoiceHash,
            SessionReferenceNumber = session.ReferenceNumber,
            OfflineMode = offlineMode,
            FormCode = session.FormCode,
            AcceptedDate = now
        };
        state.Invoices.Add(invoice.Stored);

        invoice.Code = 200;
        invoice.Description = "Sukces";
        invoice.UpoToken = StubState.NewToken();
        invoice.UpoExpirationDate = now.AddHours(1);
        state.UpoLinks[invoice.UpoToken] = invoice;
        return invoice;
    }

    public static SessionInvoice NewSessionInvoice(Session session, string invoiceHash, string? fileName)
    {
        var invoice = new SessionInvoice
        {
            OrdinalNumber = session.Invoices.Count + 1,
            ReferenceNumber = StubState.NewReference("EE"),
            SessionReferenceNumber = session.ReferenceNumber,
            InvoiceHash = invoiceHash,
            InvoiceFileName = fileName
        };
        session.Invoices.Add(invoice);
        session.DateUpdated = DateTimeOffset.UtcNow;
        return invoice;
    }

    public static SessionInvoice Fail(SessionInvoice invoice, int code, string description)
    {
        invoice.Code = code;
        invoice.Description = description;
        return invoice;
    }

    public static object Status(SessionInvoice invoice, string baseUrl) => new
    {
        ordinalNumber = invoice.OrdinalNumber,
        invoiceNumber = invoice.Stored?.Fa.InvoiceNumber,
        ksefNumber = invoice.Stored?.KsefNumber,
        referenceNumber = invoice.ReferenceNumber,
        invoiceHash = invoice.InvoiceHash,
        invoiceFileName = invoice.InvoiceFileName,
        acquisitionDate = invoice.Stored?.AcceptedDate,
        invoicingDate = invoice.InvoicingDate,
        permanentStorageDate = invoice.Stored?.AcceptedDate,
        upoDownloadUrl = invoice.UpoToken is null ? null : $"{baseUrl}/upo/{invoice.UpoToken}",
        upoDownloadUrlExpirationDate = invoice.UpoExpirationDate,
        status = new { code = invoice.Code, description = invoice.Description, details = (string[]?)null, extensions = invoice.Extensions }
    };

    /// <summary>
    /// invoiceType, isSelfInvoicing and hasAttachment are fixed values here, while the service
    /// takes them from the invoice itself.
    /// </summary>
    public static object Metadata(StoredInvoice invoice) => new
    {
        ksefNumber = invoice.KsefNumber,
        invoiceNumber = invoice.Fa.InvoiceNumber,
        issueDate = invoice.Fa.IssueDate,
        invoicingDate = invoice.AcceptedDate,
        acquisitionDate = invoice.AcceptedDate,
        permanentStorageDate = invoice.AcceptedDate,
        seller = new { nip = invoice.Fa.SellerNip, name = invoice.Fa.SellerName },
        buyer = new { identifier = new { type = "Nip", value = invoice.Fa.BuyerNip }, name = invoice.Fa.BuyerName },
        netAmount = invoice.Fa.NetAmount,
        grossAmount = invoice.Fa.GrossAmount,
        vatAmount = invoice.Fa.VatAmount,
        currency = invoice.Fa.Currency,
        invoicingMode = invoice.OfflineMode ? "Offline" : "Online",
        invoiceType = "Vat",
        formCode = invoice.FormCode,
        isSelfInvoicing = false,
        hasAttachment = false,
        invoiceHash = invoice.InvoiceHash,
        thirdSubjects = Array.Empty<object>(),
        authorizedSubject = (object?)null
    };

    /// <summary>
    /// The receipt for one accepted invoice.
    /// </summary>
    public static string Upo(SessionInvoice invoice)
    {
        // This receipt has no namespace and carries no signature, unlike the service's UPO, which
        // bears the service's electronic seal.
        var stored = invoice.Stored!;
        var upo = new XElement("Potwierdzenie",
            new XElement("NazwaPodmiotuPrzyjmujacego", "KSeF stand-in"),
            new XElement("NumerReferencyjnySesji", invoice.SessionReferenceNumber),
            new XElement("Dokument",
                new XElement("NipSprzedawcy", stored.Fa.SellerNip),
                new XElement("NumerKSeFDokumentu", stored.KsefNumber),
                new XElement("NumerFaktury", stored.Fa.InvoiceNumber),
                new XElement("DataWystawieniaFaktury", stored.Fa.IssueDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                new XElement("DataNadaniaNumeruKSeF", stored.AcceptedDate.ToString("O", CultureInfo.InvariantCulture)),
                new XElement("SkrotDokumentu", stored.InvoiceHash)));
        return $"{new XDeclaration("1.0", "utf-8", null)}{Environment.NewLine}{upo}";
    }

    /// <summary>
    /// The invoices the context sees as seller (Subject1) or buyer (Subject2) whose chosen date lies
    /// in the range, oldest first.
    /// </summary>
    public static List<StoredInvoice> Filter(StubState state, string nip, FiltersBody filters)
    {
        DateTimeOffset DateOf(StoredInvoice invoice) => filters.DateRange.DateType switch
        {
            "Issue" => new DateTimeOffset(invoice.Fa.IssueDate.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero),
            _ => invoice.AcceptedDate
        };

        return state.Invoices
            .Where(i => filters.SubjectType switch
            {
                "Subject1" => i.Fa.SellerNip == nip,
                "Subject2" => i.Fa.BuyerNip == nip,
                _ => false
            })
            .Where(i => DateOf(i) >= filters.DateRange.From && (filters.DateRange.To is null || DateOf(i) <= filters.DateRange.To))
            .OrderBy(DateOf)
            .ToList();
    }
}
