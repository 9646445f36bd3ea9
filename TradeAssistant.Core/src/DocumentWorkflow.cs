/*
 * Positional records describe a generated document, whose record holds identity, state, revision
 * and a snapshot of field values, line rows and source references, alongside issues and output
 * bytes.
 */
namespace TradeAssistant.Core;
/// <summary>
/// Each line row is its own string-keyed dictionary.
/// </summary>
public sealed record DocumentSnapshot(Dictionary<string,string> Fields,Dictionary<string,string>[] Lines,byte[]? Logo,string QuoteId,int QuoteVersion,string? BankId,int? BankRevision,string SourceFingerprint);
public sealed record DocumentRecord(string Id,string OrderId,string? QuoteId,DocumentType Type,string Number,int Version,DocumentState State,int Revision,DocumentTemplate Template,DocumentOptions Options,DocumentSnapshot Snapshot,string CreatedBy,string CreatedUtc,string? PreviewToken=null,string? PreviousId=null,string? PreviewEngineVersion=null);
/// <summary>
/// Warning defaults to false unless set explicitly.
/// </summary>
public sealed record DocumentIssue(string Field,string Message,string? Target,bool Warning=false);
public sealed record DocumentOutput(string Extension,byte[] Bytes);
