/*
 * Defines the records that carry a flow node's state, an open or closed wait on a node, a saved
 * task draft with its revision counter, and a node paired with a suggestion message. They are
 * plain init-only data for serialization.
 */
using System.Text.Json.Serialization;

namespace TradeAssistant.Core;
/// <summary>
/// The parameterless JSON constructor sets every string to empty, the definition to a new
/// NodeDefinition and ChangedKeys to an empty array, so fields absent from stored JSON come back as
/// these values rather than null.
/// </summary>
public sealed record FlowNode {[JsonConstructor]public FlowNode(){Id="";OrderId="";Definition=new NodeDefinition();Reason="";ChangedKeys=[];}public string Id{get;init;} public string OrderId{get;init;} public int FlowVersion{get;init;} public NodeDefinition Definition{get;init;} public NodeStatus Status{get;init;} public bool PendingRecheck{get;init;} public string? FirstCompletedUtc{get;init;} public string? CompletedUtc{get;init;} public string Reason{get;init;} = ""; public string[] ChangedKeys{get;init;} = []; public string? SkipReason{get;init;} public string? SkippedBy{get;init;} public string? SkippedUtc{get;init;} public int Revision{get;init;}}
public sealed record WaitingRecord(string Id,string OrderId,string NodeId,WaitingKind Kind,string Reason,string StartedUtc,string? EndedUtc);
public sealed record TaskDraft(string Text,int Revision);
public sealed record TaskRecommendation(FlowNode Node,string Message);
