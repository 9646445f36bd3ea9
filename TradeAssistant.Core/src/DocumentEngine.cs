/*
 * Immutable records hold the inputs for building documents: a pack of field definitions and
 * templates, per-document options, a payment-instruction check, and English item lines with a
 * review flag. Most DocumentOptions string terms default to empty, so they are never null unless
 * set so.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TradeAssistant.Core;

public sealed record DocumentPack(
    DocumentField[] Fields,
    DocumentTemplate[] Templates);

public sealed record DocumentOptions
{
    public string? BaselineId { get; init; }
    public DateOnly? Date { get; init; }
    public string Packing { get; init; } = "";
    public string Delivery { get; init; } = "";
    public string Payment { get; init; } = "";
    public string Notes { get; init; } = "";
    /// <summary>
    /// Unlike the other terms, Transport defaults to a non-empty placeholder, and whether it is
    /// confirmed is stored on its own in TransportConfirmed.
    /// </summary>
    public string Transport { get; init; } = "未确定";
    public bool TransportConfirmed { get; init; }
    public bool EnglishConfirmed { get; init; }
    public string? BankId { get; init; }
    public ContractDetails? Contract { get; init; }
    public string? ShipmentId { get; init; }
    public string? InspectionId { get; init; }
    public InternalDocumentDetails? Internal { get; init; }
    /// <summary>
    /// When null, this is left out of serialized JSON, so options without English lines carry no
    /// such key.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DocumentEnglishLine[]? EnglishLines { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PaymentInstructionCheck? PaymentInstructions { get; init; }
}

public sealed record PaymentInstructionCheck(
    string BankId,
    int BankRevision,
    bool SwiftRequired,
    bool AddressRequired,
    string Reference,
    bool Confirmed);

public sealed record DocumentEnglishLine(
    int Line,
    string SourceHash,
    string Name,
    string Specification,
    string Model,
    string Material,
    string Dimensions,
    bool Reviewed);
