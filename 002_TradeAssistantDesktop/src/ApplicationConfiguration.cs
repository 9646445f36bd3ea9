using TradeAssistant.Core;

namespace TradeAssistant.Desktop;
public sealed class DealLineForm : EditorForm {
    public DealLine Result { get; private set; }=null!;
    /// <summary>
    /// Index 0 is manual entry and clears the product link; product choices are offset by one.
    /// Choosing a product copies its first listed version and overwrites the name, English name and
    /// specification fields.
    /// </summary>
    public DealLineForm(AppSession s, DealLine? existing):base("客户买什么、多少、多少钱","产品版本引用会保留。修改规格只影响新成交版本，原订单快照不会覆盖。"){var products=s.Masters.Search("product","").Where(p=>p.Enabled).ToArray();var choices=new[]{"手工记录已确认产品"}.Concat(products.Select(p=>p.Name+" / "+p.Id[..6])).ToArray();var select=Choice("选择产品","dealProduct",choices,choices[0]);var name=Input("中文名称","dealName",existing?.Name??"",false);var en=Input("确认的英文名称","dealEnglishName",existing?.EnglishName??"",false);var spec=Input("双方确认规格","dealSpec",existing?.Specification??"",true);var qty=Input("数量","dealQuantity",existing?.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture)??"",false);var price=Input("成交单价","dealPrice",existing?.UnitPrice.ToString(System.Globalization.CultureInfo.InvariantCulture)??"",false);var unit=Choice("单位","dealUnit",s.Pricing.Catalog().Units.Select(u=>u.Display).ToArray(),s.Pricing.Catalog().Units.First(u=>u.Code==(existing?.Unit??"PCS")).Display); MasterRecord? snapshot=existing?.ProductSnapshot; string? productId=existing?.ProductId, version=existing?.ProductVersionId; select.SelectedIndexChanged+=(_,_)=>{if(select.SelectedIndex<=0){snapshot=null;productId=null;version=null;return;}var p=products[select.SelectedIndex-1];var v=s.Masters.Versions(p.Id).First();snapshot=v.Data;productId=p.Id;version=v.Id;name.Text=v.Data.Name;en.Text=v.Data.Value("EnglishName");spec.Text=v.Data.Value("Specifications");};
        // Quantity and price are parsed with the invariant culture, so "1,5" fails; a blank field
        // throws. The unit display text is mapped back to exactly one code. An edited line keeps
        // its Id.
        Commit=()=>Result=new DealLine(existing?.Id??Guid.NewGuid().ToString("N"),productId,version,snapshot,name.Text,en.Text,spec.Text,s.Pricing.Catalog().Units.Single(u=>u.Display==unit.Text).Code,decimal.Parse(qty.Text,System.Globalization.CultureInfo.InvariantCulture),decimal.Parse(price.Text,System.Globalization.CultureInfo.InvariantCulture),0);
    }
}
public sealed class DealTextForm : EditorForm { public string Value { get; private set; } = "";
    /// <summary>
    /// A blank or whitespace reason throws, so Value is only set to real text.
    /// </summary>
    public DealTextForm(string title,string label,string value="") : base(title,"填写完成后点击保存。未填写的资料可稍后补充。"){ var input=Input(label,"dealReason",value,true,false); Commit=()=>{if(string.IsNullOrWhiteSpace(input.Text))throw new ArgumentException("请填写依据或原因。");Value=input.Text;};}}
public sealed class DealTermsForm:EditorForm {public DealTerms Result{get;private set;}=null!;}
/// <summary>
/// Activation runs only for a draft baseline, and the checkbox state is passed on rather than
/// checked here; any other status makes the save button just close the dialog.
/// </summary>
public sealed class DealConfirmForm:EditorForm {public DealConfirmForm(AppSession s, BaselineView b):base("请核对客户最终确认的条件","确认以后不能直接覆盖。以后客户改单会另建版本，历史文件仍然保留。"){var t=b.Data.Terms;var body=$"卖方：{b.Data.Seller.EnglishName}\r\n客户：{b.Data.Buyer.Name}\r\n"+string.Join("\r\n",t.Lines.Select(l=>$"{l.Name} / {l.Specification} / {l.Quantity} {l.Unit} × {l.UnitPrice} = {l.Amount}"))+$"\r\n总额：{t.Total} {t.Currency}\r\n{t.TradeTerm} {t.NamedPlace}, Incoterms® 2020\r\n包装：{t.Packing}\r\n交付：{t.Delivery} / {t.DeliveryDate?.ToString()??"未指定日期"}\r\n付款：{t.Payment}\r\n质量：{t.Quality}\r\n验货：{t.Inspection}\r\n样品：{t.Samples}\r\n其他：{t.Other}\r\n银行：{b.Data.Bank?.AccountNumber}\r\n确认依据：{b.Data.ConfirmationReference}";var summary=Input("最终成交条件","dealSummary",body,true,false);summary.ReadOnly=true;summary.Height=330;var check=new CheckBox{Name="confirmDeal",Text="我已核对，以上是客户最终确认的成交条件",AutoSize=true};Field("明确确认",check);SaveButton.Text=b.Status==BaselineStatus.Draft?"确认成交条件":"关闭";check.Visible=b.Status==BaselineStatus.Draft;Commit=()=>{if(b.Status==BaselineStatus.Draft)s.Baselines.Activate(b.Data.Id,check.Checked);};}}
/// <summary>
/// A revision not in Suggested status is reviewed first, and its new EditVersion is the one passed
/// to ConfirmRevision. Changes shared by several impacts are listed once.
/// </summary>
public sealed class RevisionConfirmForm : EditorForm { public RevisionConfirmForm(AppSession s,OrderRevision r):base("核对本次修改会影响什么","旧成交条件、报价和正式文件永久保留。确认后只对受影响的内容安排重新检查。"){var impacts=s.Baselines.PreviewImpact(r.Id);var changes=Input("客户修改了","revisionChanges",string.Join("\r\n",impacts.SelectMany(i=>i.Changes).Distinct().Select(c=>DealChangeLabels.Describe(c,r.ProposedChanges))),true,false);changes.ReadOnly=true;var impact=Input("需要处理的内容","revisionImpacts",string.Join("\r\n",impacts.Select(i=>$"{i.Level} {i.Name}")),true,false);impact.ReadOnly=true;impact.Height=180;var check=new CheckBox{Name="confirmRevision",Text="双方已确认本次变更，我已核对影响范围",AutoSize=true};Field("明确确认",check);SaveButton.Text="确认订单变更";Commit=()=>{if(!check.Checked)throw new ArgumentException("请先核对并勾选确认。");var edited=r.Status==RevisionStatus.Suggested?r:s.Baselines.Review(r.Id,r.EditVersion);s.Baselines.ConfirmRevision(r.Id,edited.EditVersion,true);};}}
