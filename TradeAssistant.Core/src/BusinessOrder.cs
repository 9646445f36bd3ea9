using System.Diagnostics.CodeAnalysis;

namespace TradeAssistant.Core
{
    /// <summary>
    /// Records give value equality, and every string but the ids of linked records defaults to empty
    /// rather than null, so a freshly constructed item compares equal to another fresh one. A linked
    /// id stays null until a record is chosen.
    /// </summary>
    public sealed record OrderItem
    {
        public string Id { get; init; } = "";
        public string? ProductId { get; init; }
        public string? ProductVersionId { get; init; }
        public MasterRecord? ProductSnapshot { get; init; }
        public string Name { get; init; } = "";
        /// <summary>
        /// Nullable so an unknown quantity stays distinct from zero; QuantityStatus defaults to
        /// UNKNOWN to match.
        /// </summary>
        public decimal? Quantity { get; init; }
        public string Unit { get; init; } = "";
        public InformationStatus QuantityStatus { get; init; } = InformationStatus.UNKNOWN;
    }

    public sealed record OrderDraft
    {
        public bool IsTest { get; init; }
        public string? CustomerId { get; init; }
        public string Country { get; init; } = "";
        /// <summary>
        /// A new draft starts with this fixed progress text, while BusinessOrder defaults Progress
        /// to empty.
        /// </summary>
        public string Progress { get; init; } = "刚开始谈";
        public OrderItem[] Items { get; init; } = System.Array.Empty<OrderItem>();
        public System.Collections.Generic.Dictionary<string, OrderField> Fields { get; init; } = new();
    }

    public sealed record BusinessOrder
    {
        public string Id { get; init; } = "";
        public string Number { get; init; } = "";
        /// <summary>
        /// Revision starts at 1, not 0.
        /// </summary>
        public int Revision { get; init; } = 1;
        public OrderStatus Status { get; init; } = OrderStatus.Draft;
        public string CreatedUtc { get; init; } = "";
        public string UpdatedUtc { get; init; } = "";
        public string? CustomerId { get; init; }
        public MasterRecord? CustomerSnapshot { get; init; }
        public string Country { get; init; } = "";
        public string Progress { get; init; } = "";
        public OrderItem[] Items { get; init; } = System.Array.Empty<OrderItem>();
        public System.Collections.Generic.Dictionary<string, OrderField> Fields { get; init; } = new();
    }

    /// <summary>
    /// With only a key given, the condition uses the "confirmed" operator and an empty value.
    /// </summary>
    public sealed record FieldCondition(
        string Key,
        string Operator = "confirmed",
        string Value = ""
    );
}
