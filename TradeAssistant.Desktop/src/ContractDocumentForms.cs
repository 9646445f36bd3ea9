/*
 * Provides two editor dialogs built on EditorForm: one edits a single section of a document's
 * contract details, chosen by index, and the other records facts for an internal document. Each
 * constructor lays out inputs through the inherited Input, Field, Choice and DateInput helpers,
 * seeds them from stored data, and sets Commit to a closure that builds a new record from the
 * controls. When a document has a baseline, the contract sections for quality and payment become
 * partly read-only, and the baseline's terms take precedence. Every contract commit except module
 * review resets TextReviewed to false.
 */
#pragma warning disable WFO1000

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

public sealed class ContractDetailsForm : EditorForm
{
  public ContractDetails Result { get; private set; }
  /// <summary>
  /// The section index picks the title. 0 is quality, 1 is payment, 2 is legal choices and 3 is
  /// module review. Any other value throws IndexOutOfRangeException before the body runs.
  /// </summary>
  public ContractDetailsForm(AppSession s, DocumentRecord d, int section) : base(
    new[]{"合同 · 质量与验货","合同 · 付款计划","合同 · 法律选择","合同 · 条款模块审核"}[section],
    "未确定资料可以保存草稿。法律选择和条款审核完成前不能生成正式合同。")
  {
    Result = d.Options.Contract ?? new ContractDetails();
    // The baseline's payment schedule replaces the stored payments, so Result carries the frozen
    // schedule even if Commit never runs.
    if(d.Options.BaselineId is not null)
      Result = Result with { Payments = s.Baselines.Get(d.Options.BaselineId).Data.Terms.PaymentSchedule };
    // Every Commit closure starts from c with a with-expression, so fields that a section does not
    // show keep their current values.
    var c = Result;
    // With a baseline, only the bank charges can be edited. The return skips the editable payment
    // layout below.
    if(section==1 && d.Options.BaselineId is not null){
      var t=s.Baselines.Get(d.Options.BaselineId).Data.Terms; Input("成交付款计划","frozenPayment",t.Payment,true,false).ReadOnly=true;Field("修改方式",FlowUi.Label("金额和比例来自成交版本，需要修改或补齐时请进入订单变更。",10));
      var charges=Input("银行费用约定","bankCharges",c.BankCharges,false,false);Commit=()=>Result=c with{BankCharges=charges.Text,TextReviewed=false};return;
    }
    // With a baseline, quality basis and special conditions are copied from the baseline terms at
    // commit. Inspector, timing, place, notice and evidence keep their stored values. The return
    // stops the free-form section 0 layout.
    if(section==0 && d.Options.BaselineId is not null){
      var terms=s.Baselines.Get(d.Options.BaselineId).Data.Terms;
      Input("成交质量依据","quality",terms.Quality,true,false).ReadOnly=true; Input("成交验货约定","dealInspection",terms.Inspection,true,false).ReadOnly=true;
      var documents=Input("所需文件","documents",c.RequiredDocuments,true,false); var marks=Input("唛头","marks",c.Marks,false,false); Input("成交其他条件","special",terms.Other,true,false).ReadOnly=true;
      Field("变更方式",FlowUi.Label("质量、验货和成交条件如需修改，请通过订单变更。",10));
      Commit=()=>Result=c with{QualityBasis=terms.Quality,RequiredDocuments=documents.Text,Marks=marks.Text,SpecialConditions=terms.Other,TextReviewed=false};return;
    }
    if(section==0)
    {
      var quality=Input("质量依据（规格/样品/图纸/附件引用）","quality",c.QualityBasis,true,false);
      var who=Input("谁验","inspector",c.Inspector,false,false);
      var when=Input("何时验","when",c.InspectionWhen,false,false);
      var where=Input("在哪里验","where",c.InspectionWhere,false,false);
      var notice=Input("问题通知方式及联系人","notice",c.NoticeMethod,false,false);
      var evidence=Input("需要的证据","evidence",c.Evidence,false,false);
      var documents=Input("所需文件","documents",c.RequiredDocuments,true,false);
      var marks=Input("唛头","marks",c.Marks,false,false);
      var special=Input("经审核特别约定","special",c.SpecialConditions,true,false);
      Commit=()=>Result=c with{QualityBasis=quality.Text,Inspector=who.Text,InspectionWhen=when.Text,InspectionWhere=where.Text,NoticeMethod=notice.Text,Evidence=evidence.Text,RequiredDocuments=documents.Text,Marks=marks.Text,SpecialConditions=special.Text,TextReviewed=false};
    }
    if(section==1){
      var quote=s.Pricing.Get(d.QuoteId).Version.Customer;var dealPayment=d.Options.BaselineId is null?null:s.Baselines.Get(d.Options.BaselineId).Data.Terms;
      Field("合同总额",FlowUi.Label((dealPayment?.Total??quote.Total)+" "+(dealPayment?.Currency??quote.Currency),10));
      // Only the first two payment parts are shown. ElementAtOrDefault yields null when fewer
      // exist, which leaves the fields blank. Commit always writes exactly two parts, so any third
      // part is dropped.
      var advance=c.Payments.ElementAtOrDefault(0);var balance=c.Payments.ElementAtOrDefault(1);
      var pct=Input("预付款比例 %","advancePercent",advance?.Percent.ToString(CultureInfo.InvariantCulture)??"");
      var amt=Input("预付款金额","advanceAmount",advance?.Amount.ToString(CultureInfo.InvariantCulture)??"");
      var trigger=Input("预付款触发条件","advanceTrigger",advance?.Trigger??"");
      var pct2=Input("尾款比例 %","balancePercent",balance?.Percent.ToString(CultureInfo.InvariantCulture)??"");
      var amt2=Input("尾款金额","balanceAmount",balance?.Amount.ToString(CultureInfo.InvariantCulture)??"");
      var trigger2=Input("尾款触发条件","balanceTrigger",balance?.Trigger??"");
      var charges=Input("银行费用约定","bankCharges",c.BankCharges);
      // Dec throws on a blank field. For example, a percent of "30" with an empty amount fails the
      // whole commit.
      Commit=()=>Result=c with{Payments=[new PaymentPart("Advance",Dec(pct),Dec(amt),trigger.Text),new PaymentPart("Balance",Dec(pct2),Dec(amt2),trigger2.Text)],BankCharges=charges.Text,TextReviewed=false};
    }
    if(section==2)
    {
      var useDefault=new CheckBox{Name="useLegalDefault",Text="使用管理员已审核的企业方案",AutoSize=true};Field("可选",useDefault);
      var values=new Dictionary<string,(TextBox Text,ComboBox State,TextBox Evidence)>();
      // Labels are matched to keys by position, so LegalLabels needs at least as many entries as
      // LegalKeys.
      foreach(var(key,i) in ExtendedDocumentRules.LegalKeys.Select((k,i)=>(k,i)))
      {
        // A key with no stored choice starts as Pending with empty value and evidence.
        var current=c.Choices.GetValueOrDefault(key)??new LegalChoice("",LegalChoiceState.Pending,"");
        var t=Input(ExtendedDocumentRules.LegalLabels[i],"legal-"+key,current.Value);
        // Option 0 means Pending. Commit maps SelectedIndex 0 back to Pending and any other index
        // to UserConfirmed.
        var st=Choice("确认状态","state-"+key,["待确认","用户明确确认"],current.State==LegalChoiceState.Pending?"待确认":"用户明确确认");
        var ev=Input("确认依据/方案引用","evidence-"+key,current.Evidence);
        values[key]=(t,st,ev);
      }
      // When the default box is checked, the latest registered legal default replaces all choices
      // and the per-key inputs are ignored. If none is registered, the throw leaves Result
      // unchanged.
      Commit=()=>{var r=c with{};r=r with{Choices=useDefault.Checked?s.Documents.LatestLegalDefault() ?? throw new InvalidOperationException("管理员尚未登记审核方案。"):values.ToDictionary(x=>x.Key,x=>new LegalChoice(x.Value.Text.Text,x.Value.State.SelectedIndex==0?LegalChoiceState.Pending:LegalChoiceState.UserConfirmed,x.Value.Evidence.Text))};r=r with{TextReviewed=false};Result=r;};
    }
    if(section==3)
    {
      var checks=new List<(ContractModule m,CheckBox box)>();
      // Only the highest version of each module Id is offered. A box starts checked only when a
      // stored reference matches both Id and version, so a reference to an older version appears
      // unchecked and is dropped on commit.
      foreach(var module in s.Documents.Modules().GroupBy(m=>m.Id).Select(g=>g.OrderByDescending(m=>m.Version).First()))
      {var box=new CheckBox{Name="module-"+module.Id,Text=$"{module.Chinese} / {module.English} V{module.Version}",Checked=c.Modules.Any(x=>x.Id==module.Id&&x.Version==module.Version),AutoSize=true};Field(module.Optional?"可选模块":"必需模块",box);Input("条款内容","text-"+module.Id,module.ChineseText+"\r\n"+module.EnglishText,true,false).ReadOnly=true;checks.Add((module,box));}
      var reference=Input("企业审核/专业确认依据","reviewReference",c.ReviewReference,true,false);var confirmed=new CheckBox{Name="reviewContract",Text="已审核全部条款、特别约定及法律选择",Checked=c.TextReviewed,AutoSize=true};Field("明确确认",confirmed);
      // This is the only commit that can set TextReviewed to true, and it takes the value from the
      // explicit confirmation box.
      Commit=()=>Result=c with{Modules=checks.Where(x=>x.box.Checked).Select(x=>new ModuleReference(x.m.Id,x.m.Version)).ToArray(),ReviewReference=reference.Text,TextReviewed=confirmed.Checked};
    }
  }
  /// <summary>
  /// Parses with the invariant culture. Empty or non-numeric text throws a FormatException.
  /// </summary>
  internal static decimal Dec(TextBox x)=>decimal.Parse(x.Text,CultureInfo.InvariantCulture);
}

public sealed class InternalDocumentForm : EditorForm
{
  public InternalDocumentDetails Result { get; private set; }
  public InternalDocumentForm(InternalDocumentDetails input) : base("内部文件资料","INTERNAL / 内部文件。只记录已知事实，不自动宣称已生产或验货合格。")
  {
    // A null input yields a blank record with a null date that is not confirmed.
    var b=input??new InternalDocumentDetails("", "", "", "", "", null, false);
    var purpose=Input("任务/记录用途","internalPurpose",b.Purpose,true,false);var who=Input("负责人","internalResponsible",b.Responsible);var standard=Input("依据标准","internalStandard",b.Standard,true,false);var observation=Input("实际观察/结果","internalObservations",b.Observations,true,false);var evidence=Input("证据引用","internalEvidence",b.Evidence,false,false);var date=DateInput("实际日期","internalDate",b.Date);var confirm=new CheckBox{Name="internalConfirmed",Text="以上内部资料已确认",Checked=b.Confirmed,AutoSize=true};Field("确认",confirm);
    // Result stays null until Commit runs, and then every field comes from the controls.
    Commit=()=>Result=new InternalDocumentDetails(purpose.Text,who.Text,standard.Text,observation.Text,evidence.Text,DateValue(date),confirm.Checked);
  }
}
