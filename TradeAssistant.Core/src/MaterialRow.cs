namespace TradeAssistant.Core;

/// <summary>资料单一行 — 中英文各一、单位、取值状态、来源、项目绑定与附件 ID。</summary>
public sealed record MaterialRow(string Key, string Field, string Chinese,
    string English, string Value, MaterialConfidence Confidence, string Source,
    string Unit = "", string? ItemId = null, string? AskField = null,
    string? AttachmentId = null);
