/*
 * A dialog for creating or editing one cost item in a quote, plus shared helpers for labels and
 * number parsing. The constructor builds every field from the catalog, the quote input and the
 * existing item. A local Adjust handler shows or hides the allocation and weight fields as the
 * choices change. Commit later reads the controls back into a copy of the item. Several choice
 * lists are positional, so each selected index is cast straight back to an enum or used to index
 * the catalog, and list order must match enum or catalog order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
public sealed class CostItemForm:EditorForm
{
  /// <summary>
  /// Set only when Commit succeeds; it stays null until then.
  /// </summary>
  public CostItem Result{get;private set;}
  public CostItemForm(PricingCatalog catalog,PricingInput input,CostItem? current=null,
    string category="other")
    :base("记录一项费用","未知金额和日期可以先保存草稿；正式报价前再补齐。共同费用需要明确分摊方式，不会自动当作每个产品各收一次。")
  {
    current??=new CostItem{Category=category};
    // First throws if the item's category code is not in the catalog, so the default "other" must
    // exist there.
    var cats=Choice("费用是什么","costCategory",catalog.Categories.Select(c=>c.Name).ToArray(),
      catalog.Categories.First(c=>c.Code==current.Category).Name);
    // Index 0 is the shared-cost entry, so product i sits at index i+1; each label adds up to six
    // leading characters of the item id to tell equal names apart.
    var products=new[]{"整笔业务共同费用"}.Concat(input.Products.Select(p=>p.Name+" / "+p.ItemId[..Math.Min(6,p.ItemId.Length)])).ToArray();
    // An unknown ItemId gives FindIndex -1, plus 1 is 0, so the item falls back to the shared
    // entry.
    var product=Choice("属于哪个产品","costProduct",products,current.ItemId==null?products[0]:products.ElementAtOrDefault(Array.FindIndex(input.Products,p=>p.ItemId==current.ItemId)+1)??products[0]);
    // The label is picked by the enum's integer value, and Commit casts SelectedIndex back, so
    // this array must follow AllocationMethod order.
    var allocation=Choice("共同费用怎样分摊","allocation",new[]{"尚未选择","各产品行平均分摊","人工权重","按各行直接成本比例","按分摊前销售额比例"},new[]{"尚未选择","各产品行平均分摊","人工权重","按各行直接成本比例","按分摊前销售额比例"}[(int)current.Allocation]);
    var amount=Input(input.Precision==null?"金额（未知可留空）":"金额（采购按采购基数，其他逐件费按基础单位）","costAmount",current.Amount?.ToString()??"");
    var currency=Choice("费用币种","costCurrency",catalog.Currencies.Select(c=>c.Code).ToArray(),current.Currency);
    var basis=Choice("这笔金额表示","costBasis",new[]{"整项总费用","每个原始单位成本"},current.Basis==CostBasis.Total?"整项总费用":"每个原始单位成本");
    // Labels follow Enum.GetValues order, which lets Commit cast SelectedIndex straight back to
    // CostCertainty.
    var certainty=Choice("确认情况","costCertainty",
      Enum.GetValues<CostCertainty>().Select(PricingUi.Certainty).ToArray(),PricingUi.Certainty(current.Certainty));
    var source=Input("谁提供 / 依据","costSource",current.Source);
    var date=DateInput("费用日期","costDate",current.Date);
    var included=new CheckBox{Name="costIncluded",Text="纳入本次报价成本",Checked=current.Included,AutoSize=true};Field("费用范围",included);
    var excluded=Input("不纳入的原因","exclusionReason",current.ExclusionReason);
    var notes=Input("备注","costNotes",current.Notes,multiline:true);
    var weights=new Dictionary<string,TextBox>();
    foreach(var pricedProduct in input.Products)
      weights[pricedProduct.ItemId]=Input(pricedProduct.Name+"的人工权重","weight-"+pricedProduct.ItemId,(current.Weights.GetValueOrDefault(pricedProduct.ItemId)).ToString());
    void Adjust(object? _,EventArgs? __){
      // Allocation only matters for a shared cost across two or more products; with one product it
      // stays hidden.
      var shared=product.SelectedIndex==0&&input.Products.Length>1;
      SetFieldVisible(allocation,shared);
      // Index 2 is the manual-weight method.
      foreach(var f in weights.Values)SetFieldVisible(f,shared&&allocation.SelectedIndex==2);
    }
    // Called once directly so the first display already hides the right fields.
    product.SelectedIndexChanged+=Adjust;allocation.SelectedIndexChanged+=Adjust;Adjust(null,null);
    Field("不知道怎么办",FlowUi.Label("通常找费用提供方确认：供应商、货代或财务。最晚在报价检查前确认，或填写有依据的预估值。"));
    var copy=new FlowLayoutPanel{AutoSize=true,FlowDirection=FlowDirection.TopDown};
    Field("询问参考",copy);
    GuidancePanel.AddCopy(copy,"中文参考","请确认这项费用的金额、币种、日期及计算依据。","copyCostChinese");
    GuidancePanel.AddCopy(copy,"英文参考",
      "Please confirm the amount, currency, date and basis of this cost item.","copyCostEnglish");
    Commit=()=>{
      // A blank amount stays null so a draft can be saved; parsing text such as "12.5" gives
      // 12.5m.
      decimal? parsed=string.IsNullOrWhiteSpace(amount.Text)?null:PricingUi.Number(amount.Text,"金额");
      // A null amount makes this comparison false, so only real negatives are rejected.
      if(parsed<0m)throw new ArgumentException("费用不能为负数。");
      // `with` keeps fields the form does not edit; weights are parsed only for manual-weight
      // allocation and are otherwise replaced by an empty map.
      Result=current with{
        Category=catalog.Categories[cats.SelectedIndex].Code,ItemId=product.SelectedIndex==0?null:input.Products[product.SelectedIndex-1].ItemId,
        Amount=parsed,Currency=currency.Text,Basis=(CostBasis)basis.SelectedIndex,Certainty=(CostCertainty)certainty.SelectedIndex,
        Source=source.Text,Date=DateValue(date),Included=included.Checked,ExclusionReason=excluded.Text,
        Notes=notes.Text,Allocation=(AllocationMethod)allocation.SelectedIndex,
        Weights=allocation.SelectedIndex==2?weights.ToDictionary(w=>w.Key,w=>PricingUi.Number(w.Value.Text,"人工权重")):new Dictionary<string,decimal>()};
    };
  }
}
static class PricingUi
{
  internal static string Unit(PricingCatalog catalog,string? code)=>
    catalog.Units.FirstOrDefault(u=>u.Code==code)?.Display??code;
  internal static decimal Number(string text,string field)
  {
    // Uses the current culture's decimal format.
    if(!decimal.TryParse(text,out var value))throw new ArgumentException(field+"请填写十进制数字。");
    return value;
  }
  /// <summary>
  /// Profit method names in PriceMethod order; the selected index is cast back to the enum.
  /// </summary>
  internal static readonly string[] ProfitModes={"成本加成率（%）","销售毛利率（%）","每单位加价（金额）","目标单价","目标总价"};
  /// <summary>
  /// Any state other than Actual or Estimated shows as unconfirmed.
  /// </summary>
  internal static string Certainty(CostCertainty state)=>state switch{
    CostCertainty.Actual=>"✓ 已确认费用",CostCertainty.Estimated=>"🟡 预估费用",_=>"○ 尚未确认"};
  /// <summary>
  /// A status missing from this map makes the indexer throw; a pending recheck adds a suffix.
  /// </summary>
  internal static string Status(QuoteView q)=>new Dictionary<QuoteStatus,string>{
    [QuoteStatus.DRAFT]="草稿",[QuoteStatus.READY]="已检查，可对外使用数据",[QuoteStatus.SENT]="已发送（人工记录）",
    [QuoteStatus.ACCEPTED]="客户已接受（人工记录）",[QuoteStatus.REJECTED]="客户未接受",[QuoteStatus.REVISED]="已被修订",
    [QuoteStatus.EXPIRED]="已过期"}[q.Status]+(q.NeedsRecheck?" · 需要重新计算":"");
}
