/*
 * Defines immutable data shapes for a terminology pack of assist terms and for sets of follow-up
 * questions tied to an order, shipment and node. AssistQuestion and QuestionSet write out their
 * constructor and Deconstruct by hand, so their optional item fields can carry a JSON attribute.
 */
using System.Text.Json.Serialization;
namespace TradeAssistant.Core;
/// <summary>
/// VerifiedDate is nullable, so a term can exist without a verification date. Record equality
/// compares Aliases and Scenarios by array reference, not by their elements.
/// </summary>
public sealed record AssistTerm(
    string Id,
    string Chinese,
    string English,
    string Abbreviation,
    string[] Aliases,
    string[] Scenarios,
    string Explanation,
    string Details,
    bool Ambiguous,
    int RiskLevel,
    string Context,
    string Question,
    string SourceType,
    string SourceReference,
    DateOnly? VerifiedDate);
public sealed record TerminologyPack(string Version, AssistTerm[] Terms);
public sealed record AssistQuestion
{
    public string Id { get; init; }
    public string Field { get; init; }
    public string Text { get; init; }
    public string TodoId { get; init; }
    public string LatestNode { get; init; }
    /// <summary>
    /// Left out of written JSON when null, so a question with no item reference has no ItemId key.
    /// </summary>
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public string? ItemId { get; init; }
    /// <summary>
    /// ItemId defaults to null, so a question can be built from the five required values alone.
    /// </summary>
    public AssistQuestion(string Id, string Field, string Text, string TodoId, string LatestNode, string? ItemId=null)
    { this.Id=Id; this.Field=Field; this.Text=Text; this.TodoId=TodoId; this.LatestNode=LatestNode; this.ItemId=ItemId; }
    /// <summary>
    /// Yields all six values in constructor order, as a positional record would.
    /// </summary>
    public void Deconstruct(out string Id, out string Field, out string Text, out string TodoId, out string LatestNode, out string? ItemId)
    { Id=this.Id; Field=this.Field; Text=this.Text; TodoId=this.TodoId; LatestNode=this.LatestNode; ItemId=this.ItemId; }
}
public sealed record QuestionSet
{
    public string Id { get; init; }
    public string OrderId { get; init; }
    public string ShipmentId { get; init; }
    public MessageRole Role { get; init; }
    public string Contact { get; init; }
    public string NodeId { get; init; }
    public AssistQuestion[] Questions { get; init; }
    public string Actor { get; init; }
    public string Utc { get; init; }
    /// <summary>
    /// Dropped from written JSON when null, like AssistQuestion.ItemId.
    /// </summary>
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public string[]? ItemIds { get; init; }
    public QuestionSet(string Id,string OrderId,string ShipmentId,MessageRole Role,string Contact,string NodeId,AssistQuestion[] Questions,string Actor,string Utc,string[]? ItemIds=null)
    { this.Id=Id; this.OrderId=OrderId; this.ShipmentId=ShipmentId; this.Role=Role; this.Contact=Contact; this.NodeId=NodeId; this.Questions=Questions; this.Actor=Actor; this.Utc=Utc; this.ItemIds=ItemIds; }
    public void Deconstruct(out string Id,out string OrderId,out string ShipmentId,out MessageRole Role,out string Contact,out string NodeId,out AssistQuestion[] Questions,out string Actor,out string Utc,out string[]? ItemIds)
    { Id=this.Id; OrderId=this.OrderId; ShipmentId=this.ShipmentId; Role=this.Role; Contact=this.Contact; NodeId=this.NodeId; Questions=this.Questions; Actor=this.Actor; Utc=this.Utc; ItemIds=this.ItemIds; }
}
