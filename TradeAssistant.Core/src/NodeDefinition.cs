/*
 * Immutable record describing one flow node through init-only properties, whose defaults leave
 * every string and array empty and every flag false, so an omitted property is never null.
 */
namespace TradeAssistant.Core;

public sealed record NodeDefinition
{
    public string NodeId { get; init; } = "";
    /// <summary>
    /// NodeVersion and Stage both default to 1 when left unset.
    /// </summary>
    public int NodeVersion { get; init; } = 1;
    public int Stage { get; init; } = 1;

    public string Name { get; init; } = "";
    public string Description { get; init; } = "";

    /// <summary>
    /// Node ids are held as plain strings, and this record does not check that they exist.
    /// </summary>
    public string[] Prerequisites { get; init; } = [];

    public FieldCondition[] EntryConditions { get; init; } = [];
    public string[] RequiredData { get; init; } = [];
    public FieldCondition[] CompletionConditions { get; init; } = [];

    public bool AllowSkip { get; init; } = false;
    public bool AdminSkipOnly { get; init; } = false;

    public FieldCondition[] SkipConditions { get; init; } = [];

    public FieldCondition[] BlockingConditions { get; init; } = [];

    public string BlockingMessage { get; init; } = "";

    /// <summary>
    /// Defaults to 50, and the record imposes no range on it.
    /// </summary>
    public int Priority { get; init; } = 50;
    public bool Critical { get; init; } = false;

    public string[] Next { get; init; } = [];

    public string[] RecheckDependencies { get; init; } = [];

    public FieldCondition[] AppliesWhen { get; init; } = [];
}
