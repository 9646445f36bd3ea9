namespace TradeAssistant.Core;

/// <summary>口径字段：字段 ID、中英文名、允许的采集口径，以及是否仅内部使用。</summary>
public sealed record AudienceField(string Id, string Chinese, string English,
    MaterialAudience[] Allowed, bool InternalOnly = false);

/// <summary>采集单策略：口径字段表 + 模板版本号。</summary>
public sealed record AudiencePolicy(string Version, string TemplateVersion,
    AudienceField[] Fields);
