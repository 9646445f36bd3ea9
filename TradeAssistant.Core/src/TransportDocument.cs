using System.Collections.Generic;

namespace TradeAssistant.Core;

/// <summary>Транспортний / товаросупровідний документ.</summary>
public sealed record TransportDocument(
    string Id,
    string Kind,
    string Number,
    string Status,
    string[] Attachments,
    Dictionary<string, string>? DraftFields = null,
    ConsistencyCheck[]? Checks = null);
