/*
 * Immutable records for a versioned pack of per-field reply templates, each with four text
 * variants, plus a commitment issue that may be blocking.
 */
using System.Text.Json;

namespace TradeAssistant.Core;
public sealed record ReplyTemplate(string Field, string ZhShort, string EnShort, string ZhFormal, string EnFormal);
public sealed record ReplyPack(string Version, ReplyTemplate[] Templates);
public sealed record CommitmentIssue(string Key, string Message, bool Blocking, string Need);
