namespace KsefAPI.Ksef.Invoices.QueryMetadata
{
    /// <summary>
    /// Subject1: the context is the seller; Subject2: the buyer; Subject3: a third subject;
    /// SubjectAuthorized: an authorized subject.
    /// </summary>
    public enum InvoiceSubjectType
    {
        Subject1,
        Subject2,
        Subject3,
        SubjectAuthorized
    }

    public enum DateType
    {
        Issue,
        Invoicing,
        PermanentStorage
    }

    public enum SortOrder
    {
        Asc,
        Desc
    }

    public enum AmountType
    {
        Brutto,
        Netto,
        Vat
    }

    public enum BuyerIdentifierType
    {
        None,
        Nip,
        VatUe,
        Other
    }

    public enum ThirdSubjectIdentifierType
    {
        None,
        Nip,
        InternalId,
        VatUe,
        Other
    }
}
