/*
 * Sets how a communication item proceeds for now: a mode, a value with its source, the latest
 * confirmation node and a reason. Picking a prior option fills the value and source. Commit passes
 * these with the item's Version to Arrange.
 */
using System;
using System.Linq;
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
public sealed class CommunicationTemporaryForm:EditorForm
{
 public CommunicationTemporaryForm(AppSession s,CommunicationItem i):base("暂时怎么继续？","临时值始终带有预估标识；到最晚节点必须确认。日期未知时不编造日期。")
 {
  // The mode index is cast straight to TemporaryMode, so this list must keep the enum's order.
  string[] c={"恢复现在处理","引用已有可靠默认值","使用预估值","等待客户","等待厂家","等待货代","等待专业人员","等待官方核验","高风险阻断"};var mode=Choice("处理安排","commMode",c,c[(int)i.Temporary]);var value=Input("临时值","commTemporaryValue",i.TemporaryValue);var source=Input("来源","commTemporarySource",i.TemporarySource);
  // The leading "不引用" entry shifts every option to list index minus one.
  ResolutionOption[] options=s.Communication.Options(i);var prior=Choice("引用已有资料","commDefault",new[]{"不引用"}.Concat(options.Select(o=>o.Source+" | "+o.Value)).ToArray(),"不引用");
  prior.SelectedIndexChanged+=(_,_)=>{if(prior.SelectedIndex>0){value.Text=options[prior.SelectedIndex-1].Value;source.Text=options[prior.SelectedIndex-1].Source;}};
  // Single throws unless exactly one order node matches the item's LatestNode.
  var nodes=s.Orders.Nodes(i.OrderId);var latest=Choice("最晚确认阶段 / 任务","commLatest",nodes.Select(n=>n.Definition.Name).ToArray(),nodes.Single(n=>n.Definition.NodeId==i.LatestNode).Definition.Name);var reason=Input("原因","commTemporaryReason","",true);
  Commit=()=>s.Communication.Arrange(i.Id,i.Version,(TemporaryMode)mode.SelectedIndex,value.Text,source.Text,nodes[latest.SelectedIndex].Definition.NodeId,reason.Text);
 }
}
