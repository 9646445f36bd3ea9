/*
 * Editor form that asks for a reason and, on commit, rechecks the spec source for this id, passing
 * the binding version read when the form opened.
 */
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
public sealed class SpecSourceForm:EditorForm{
 public SpecSourceForm(AppSession s,string id):base("重新核对当前成交来源","旧规格版本保留。本次将已有值作为候选重新核对，不能直接假定新成交条件仍使用旧规格。"){
  var binding=s.ProductSpecs.Binding(id);var reason=Input("核对原因","specRebaseReason",multiline:true);
  Commit=()=>s.ProductSpecs.RecheckSource(id,binding.Version,reason.Text);
 }
}
