namespace TradeAssistant.Core;

/// <summary>A material with its computed state: whether it is sent,
/// whether it is stale, its warning line and its events.</summary>
public sealed record MaterialView(BusinessMaterial Data, bool Sent,
    bool Stale, string Warning, MaterialEvent[] Events);
