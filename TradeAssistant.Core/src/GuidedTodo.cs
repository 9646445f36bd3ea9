namespace TradeAssistant.Core;

/// <summary>本任务投影版本。</summary>
public sealed record GuidedTodo
{
    public string Id { get; init; } = "";
    public string OrderId { get; init; } = "";
    public string NodeId { get; init; } = "";
    public string SourceKey { get; init; } = "";
    public int ContentVersion { get; init; }
    public string Title { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>责任方 ID。</summary>
    public string ResponsibilityId { get; init; } = "other";
    public string OwnerId { get; init; } = "";
    public string CreatedUtc { get; init; } = "";
    public string UpdatedUtc { get; init; } = "";
    /// <summary>
    /// WaitingSinceUtc, CompletedUtc, FieldKey and WaitingId have no initializer, so they default
    /// to null, while the other strings default to empty.
    /// </summary>
    public string WaitingSinceUtc { get; init; }
    public string CompletedUtc { get; init; }
    public DateOnly? SuggestedDate { get; init; }
    public DateOnly? Deadline { get; init; }
    public DateOnly? FollowUpDate { get; init; }
    public int AdvanceDays { get; init; }
    /// <summary>
    /// Priority defaults to 50 when it is not set.
    /// </summary>
    public int Priority { get; init; } = 50;
    public string LatestNode { get; init; } = "";
    public string UseNode { get; init; } = "";
    public bool Blocking { get; init; }
    public TodoStatus Status { get; init; }
    public InformationStatus InformationStatus { get; init; } = InformationStatus.UNKNOWN;
    public string FieldKey { get; init; }
    public string WaitingId { get; init; }
    public bool NeedsRecheck { get; init; }
    public string Reason { get; init; } = "";
    /// <summary>
    /// These collections start empty rather than null when they are not set.
    /// </summary>
    public string[] RecheckDependencies { get; init; } = [];
    public Dictionary<string, OrderField> CheckedData { get; init; } = [];
    public int Revision { get; init; } = 1;
}
