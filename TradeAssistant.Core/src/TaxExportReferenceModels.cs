namespace TradeAssistant.Core;

/// <summary>
/// Immutable version reference for a business source.
/// No attached PDF representation, artifact or manifest identity is represented here.
/// </summary>
public sealed record BusinessSourceVersion
{
    /// <summary>
    /// No argument is checked here. Empty ids, a negative Version, or nulls passed despite the
    /// annotations are all stored as given.
    /// </summary>
    public BusinessSourceVersion(
        string Kind,
        string Id,
        int Version,
        string OrderId,
        string? BaselineId = null)
    {
        this.Kind = Kind;
        this.Id = Id;
        this.Version = Version;
        this.OrderId = OrderId;
        this.BaselineId = BaselineId;
    }

    /// <summary>
    /// The init setters let a `with` expression change any property. It produces a new reference
    /// and leaves this one untouched.
    /// </summary>
    public string Kind { get; init; }

    public string Id { get; init; }

    public int Version { get; init; }

    public string OrderId { get; init; }

    public string? BaselineId { get; init; }

    /// <summary>
    /// The out parameters follow the constructor's order, so positional deconstruction mirrors
    /// construction.
    /// </summary>
    public void Deconstruct(
        out string Kind,
        out string Id,
        out int Version,
        out string OrderId,
        out string? BaselineId)
    {
        Kind = this.Kind;
        Id = this.Id;
        Version = this.Version;
        OrderId = this.OrderId;
        BaselineId = this.BaselineId;
    }
}

/// <summary>
/// Immutable tax amount reference.
/// No ESR source kind, OCR evidence, joint evidence, bank paper number,
/// rendered PDF identity, artifact or manifest state is represented here.
/// </summary>
public sealed record ExportTaxAmountReference
{
    /// <summary>
    /// Record equality compares Source by value too. Two amounts with equal fields and equal source
    /// versions are therefore equal.
    /// </summary>
    public ExportTaxAmountReference(
        ExportTaxAmountKind Kind,
        decimal Amount,
        string? Currency,
        DateOnly? Date,
        BusinessSourceVersion Source)
    {
        this.Kind = Kind;
        this.Amount = Amount;
        this.Currency = Currency;
        this.Date = Date;
        this.Source = Source;
    }

    public ExportTaxAmountKind Kind { get; init; }

    public decimal Amount { get; init; }

    /// <summary>
    /// Currency and Date may stay null. Nothing here supplies a default.
    /// </summary>
    public string? Currency { get; init; }

    public DateOnly? Date { get; init; }

    public BusinessSourceVersion Source { get; init; }

    public void Deconstruct(
        out ExportTaxAmountKind Kind,
        out decimal Amount,
        out string? Currency,
        out DateOnly? Date,
        out BusinessSourceVersion Source)
    {
        Kind = this.Kind;
        Amount = this.Amount;
        Currency = this.Currency;
        Date = this.Date;
        Source = this.Source;
    }
}
