/*
 * Editor dialogs that build and confirm a deal. Each constructor lays out its fields with the
 * EditorForm helpers and assigns Commit, which builds the result or calls the session's services.
 * Working values live in locals captured by the button and commit closures, so nothing passed in
 * changes until Commit runs. DealTermsForm opens DealLineForm for each product line and
 * DealPaymentForm for the payment plan. The two confirm forms show read-only summaries and then
 * hand the baseline or revision to the session's baseline service.
 */
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;
/// <summary>
/// Edits a single product line, either typed in by hand or filled from an enabled product in the
/// master data.
/// </summary>
public sealed class DealLineForm : EditorForm {
    public DealLine Result { get; private set; }=null!;
    /// <summary>
    /// Choice index 0 is manual entry, and index i maps to products[i-1]. Choosing a product fills
    /// the text fields from the first entry of its Versions list and stores that product, version
    /// and snapshot. Switching back to manual entry clears those references but keeps the typed
    /// text. An existing line keeps its references until the selection changes. The unit preset is
    /// looked up by code ("PCS" for a new line), so the catalog must contain that code.
    /// </summary>
    public DealLineForm(AppSession s, DealLine? existing):base("客户买什么、多少、多少钱","产品版本引用会保留。修改规格只影响新成交版本，原订单快照不会覆盖。"){var products=s.Masters.Search("product","").Where(p=>p.Enabled).ToArray();var choices=new[]{"手工记录已确认产品"}.Concat(products.Select(p=>p.Name+" / "+p.Id[..6])).ToArray();var select=Choice("选择产品","dealProduct",choices,choices[0]);var name=Input("中文名称","dealName",existing?.Name??"",false);var en=Input("确认的英文名称","dealEnglishName",existing?.EnglishName??"",false);var spec=Input("双方确认规格","dealSpec",existing?.Specification??"",true);var qty=Input("数量","dealQuantity",existing?.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture)??"",false);var price=Input("成交单价","dealPrice",existing?.UnitPrice.ToString(System.Globalization.CultureInfo.InvariantCulture)??"",false);var unit=Choice("单位","dealUnit",s.Pricing.Catalog().Units.Select(u=>u.Display).ToArray(),s.Pricing.Catalog().Units.First(u=>u.Code==(existing?.Unit??"PCS")).Display); MasterRecord? snapshot=existing?.ProductSnapshot; string? productId=existing?.ProductId, version=existing?.ProductVersionId; select.SelectedIndexChanged+=(_,_)=>{if(select.SelectedIndex<=0){snapshot=null;productId=null;version=null;return;}var p=products[select.SelectedIndex-1];var v=s.Masters.Versions(p.Id).First();snapshot=v.Data;productId=p.Id;version=v.Id;name.Text=v.Data.Name;en.Text=v.Data.Value("EnglishName");spec.Text=v.Data.Value("Specifications");};
        // An edited line keeps its Id, and a new line gets a 32-hex-digit Guid. Quantity and price
        // are parsed with the invariant culture, so a decimal point is expected, and text that
        // isn't a number throws before Result is set. The display name chosen for the unit is
        // mapped back to its unique code.
        Commit=()=>Result=new DealLine(existing?.Id??Guid.NewGuid().ToString("N"),productId,version,snapshot,name.Text,en.Text,spec.Text,s.Pricing.Catalog().Units.Single(u=>u.Display==unit.Text).Code,decimal.Parse(qty.Text,System.Globalization.CultureInfo.InvariantCulture),decimal.Parse(price.Text,System.Globalization.CultureInfo.InvariantCulture),0);
    }
}
/// <summary>
/// Asks for one required piece of text, such as a reason.
/// </summary>
public sealed class DealTextForm : EditorForm { public string Value { get; private set; } = "";
    /// <summary>
    /// Blank or whitespace-only input throws, so Value is only assigned once the check passes.
    /// </summary>
    public DealTextForm(string title,string label,string value="") : base(title,"填写完成后点击保存。未填写的资料可稍后补充。"){ var input=Input(label,"dealReason",value,true,false); Commit=()=>{if(string.IsNullOrWhiteSpace(input.Text))throw new ArgumentException("请填写依据或原因。");Value=input.Text;};}}
/// <summary>
/// Edits one part of the deal terms and leaves the rest as passed in: section 0 the product lines
/// (through DealLineForm), currency, trade term and place; 1 packing, delivery and samples; 2
/// payment (the plan through DealPaymentForm), quality, inspection, other terms and the receiving
/// account. Amounts and the total are left to the callers' save, which normalizes the terms.
/// </summary>
public sealed class DealTermsForm:EditorForm {public DealTerms Result{get;private set;}=null!;
    /// <summary>
    /// The section number also indexes the three titles, so any value other than 0, 1 or 2 throws
    /// before any field is built. Result starts out as the terms that were passed in.
    /// </summary>
    public DealTermsForm(AppSession s,DealTerms terms,int section):base(new[]{"产品与金额","包装、交付与样品","付款、质量与验货"}[section],"只修改这一部分，其他成交条件保持不变。金额和付款计划保存时按成交规则重新计算。"){Result=terms;
        // The working copy of the lines is the only thing the buttons change; terms.Lines itself
        // is never modified.
        if(section==0){var catalog=s.Pricing.Catalog();var lines=terms.Lines.ToList();var summary=Input("产品明细","dealLines","",true,false);summary.ReadOnly=true;var pick=Choice("处理哪一行","dealLinePick",Array.Empty<string>());
            // The summary and the pick list are rebuilt after every change, so pick indices keep
            // matching positions in the working list.
            void Show(){summary.Text=string.Join("\r\n",lines.Select(l=>$"{l.Name} / {l.Specification} / {l.Quantity} {l.Unit} × {l.UnitPrice}"));pick.Items.Clear();pick.Items.AddRange(lines.Select(l=>(object)l.Name).ToArray());if(lines.Count>0)pick.SelectedIndex=0;}Show();
            // A new line is appended; an edited one replaces the line it came from and keeps its Id.
            void Edit(DealLine? line){using var f=new DealLineForm(s,line);if(WorkspaceAdapter.ShowWorkspace(f,this)!=DialogResult.OK)return;if(line==null)lines.Add(f.Result);else lines[lines.IndexOf(line)]=f.Result;Show();}
            var actions=new FlowLayoutPanel{AutoSize=true};Field("产品行",actions);
            FlowUi.Button(actions,"新增产品行","dealLineAdd",()=>Edit(null));
            // ElementAtOrDefault yields null when nothing is picked (index -1), which turns into
            // the "select a line first" error.
            FlowUi.Button(actions,"修改所选产品行","dealLineEdit",()=>Edit(lines.ElementAtOrDefault(pick.SelectedIndex)??throw new ArgumentException("请先选择产品行。")));
            FlowUi.Button(actions,"删除所选产品行","dealLineRemove",()=>{if(pick.SelectedIndex<0)throw new ArgumentException("请先选择产品行。");lines.RemoveAt(pick.SelectedIndex);Show();});
            // If the stored trade term code is not in the catalog, no option is preset. On commit,
            // the displayed term must match exactly one catalog entry.
            var currency=Choice("币种","dealCurrency",catalog.Currencies.Select(c=>c.Code).ToArray(),terms.Currency);var term=Choice("贸易条件","dealTradeTerm",catalog.Terms.Select(t=>t.Display).ToArray(),catalog.Terms.FirstOrDefault(t=>t.Code==terms.TradeTerm)?.Display);var place=Input("指定地点或港口","dealNamedPlace",terms.NamedPlace);
            // Unit profiles of removed lines are dropped with them; with no line left to cover, the
            // precision snapshot goes too.
            Commit=()=>{if(lines.Count==0)throw new ArgumentException("请至少保留一个产品行。");var kept=terms.Precision?.Profiles.Where(p=>lines.Any(l=>l.Id==p.ItemId)).ToArray();Result=terms with{Lines=lines.ToArray(),Currency=currency.Text,TradeTerm=catalog.Terms.Single(t=>t.Display==term.Text).Code,NamedPlace=place.Text,Precision=kept is {Length:>0}?terms.Precision! with{Profiles=kept}:null};};}
        else if(section==1){var packing=Input("包装","dealPacking",terms.Packing,true);var delivery=Input("交付条件","dealDelivery",terms.Delivery,true);var date=DateInput("交付日期","dealDeliveryDate",terms.DeliveryDate);var samples=Input("样品 / 图纸","dealSamples",terms.Samples,true);
            // Only the four packing and delivery fields are replaced; every other term is kept
            // from the input.
            Commit=()=>Result=terms with{Packing=packing.Text,Delivery=delivery.Text,DeliveryDate=DateValue(date),Samples=samples.Text};}
        else{var schedule=terms.PaymentSchedule;var payment=Input("付款条件","dealPayment",terms.Payment,true);var plan=new FlowLayoutPanel{AutoSize=true};Field("付款计划",plan);
            // Only approved accounts in the deal currency can be referenced; index 0 means no
            // account, and an account no longer listed falls back to it.
            var banks=s.Banks.ListApproved().Where(b=>b.Currency==terms.Currency).ToArray();string Label(BankAccount b)=>b.Beneficiary+" / "+b.Currency+" / "+b.AccountNumber;var chosen=banks.FirstOrDefault(b=>b.Id==terms.BankId);var bank=Choice("收款账户","dealBank",new[]{"暂不指定"}.Concat(banks.Select(Label)).ToArray(),chosen is null?"暂不指定":Label(chosen));
            // These fields are plain text copied straight into the terms.
            var quality=Input("质量依据","dealQuality",terms.Quality,true);var inspection=Input("验货约定","dealInspection",terms.Inspection,true);var other=Input("其他成交条件","dealOther",terms.Other,true);
            // Builds the terms from the current field values and the locally held schedule. Picker
            // index k maps to banks[k-1], and "not specified" stores an empty BankId with no
            // version. Both the plan button and Commit use it, so they see the same state.
            DealTerms Current(){var b=bank.SelectedIndex>0?banks[bank.SelectedIndex-1]:null;return terms with{Payment=payment.Text,PaymentSchedule=schedule,Quality=quality.Text,Inspection=inspection.Text,Other=other.Text,BankId=b?.Id??"",BankVersion=b?.Revision};}
            // The plan form works on the terms as currently filled in; its amounts and the payment
            // text it derives from the plan replace those shown here.
            FlowUi.Button(plan,"按比例设置付款计划","dealPaymentPlan",()=>{using var f=new DealPaymentForm(s,Current());if(WorkspaceAdapter.ShowWorkspace(f,this)!=DialogResult.OK)return;schedule=f.Result.PaymentSchedule;payment.Text=f.Result.Payment;});
            // The schedule included here is whatever the plan form last returned, or the original
            // schedule if it was never used.
            Commit=()=>Result=Current();}
    }
}
/// <summary>
/// Shows the baseline's terms as read-only text. Only a DRAFT baseline shows the checkbox, and only
/// a DRAFT baseline is activated on save; for any other status the button just closes. Unlike the
/// revision form, this form does not reject an unchecked box itself; the checkbox state is passed
/// to Activate.
/// </summary>
public sealed class DealConfirmForm:EditorForm {public DealConfirmForm(AppSession s, BaselineView b):base("请核对客户最终确认的条件","确认以后不能直接覆盖。以后客户改单会另建版本，历史文件仍然保留。"){var t=b.Data.Terms;var body=$"卖方：{b.Data.Seller.EnglishName}\r\n客户：{b.Data.Buyer.Name}\r\n"+string.Join("\r\n",t.Lines.Select(l=>$"{l.Name} / {l.Specification} / {l.Quantity} {l.Unit} × {l.UnitPrice} = {l.Amount}"))+$"\r\n总额：{t.Total} {t.Currency}\r\n{t.TradeTerm} {t.NamedPlace}, Incoterms® 2020\r\n包装：{t.Packing}\r\n交付：{t.Delivery} / {t.DeliveryDate?.ToString()??"未指定日期"}\r\n付款：{t.Payment}\r\n质量：{t.Quality}\r\n验货：{t.Inspection}\r\n样品：{t.Samples}\r\n其他：{t.Other}\r\n银行：{b.Data.Bank?.AccountNumber}\r\n确认依据：{b.Data.ConfirmationReference}";var summary=Input("最终成交条件","dealSummary",body,true,false);summary.ReadOnly=true;summary.Height=330;var check=new CheckBox{Name="confirmDeal",Text="我已核对，以上是客户最终确认的成交条件",AutoSize=true};Field("明确确认",check);SaveButton.Text=b.Status==BaselineStatus.DRAFT?"确认成交条件":"关闭";check.Visible=b.Status==BaselineStatus.DRAFT;Commit=()=>{if(b.Status==BaselineStatus.DRAFT)s.Baselines.Activate(b.Data.Id,check.Checked);};}}
/// <summary>
/// Lists every distinct change across the previewed impacts, each described against the proposed
/// changes, followed by each impact's level and name. Commit requires the box to be checked. A
/// revision that is not yet REVIEWING is reviewed first, and the EditVersion that Review returns is
/// the one passed to ConfirmRevision.
/// </summary>
public sealed class RevisionConfirmForm : EditorForm { public RevisionConfirmForm(AppSession s,OrderRevision r):base("核对本次修改会影响什么","旧成交条件、报价和正式文件永久保留。确认后只对受影响的内容安排重新检查。"){var impacts=s.Baselines.PreviewImpact(r.Id);var changes=Input("客户修改了","revisionChanges",string.Join("\r\n",impacts.SelectMany(i=>i.Changes).Distinct().Select(c=>DealChangeLabels.Describe(c,r.ProposedChanges))),true,false);changes.ReadOnly=true;var impact=Input("需要处理的内容","revisionImpacts",string.Join("\r\n",impacts.Select(i=>$"{i.Level} {i.Name}")),true,false);impact.ReadOnly=true;impact.Height=180;var check=new CheckBox{Name="confirmRevision",Text="双方已确认本次变更，我已核对影响范围",AutoSize=true};Field("明确确认",check);SaveButton.Text="确认订单变更";Commit=()=>{if(!check.Checked)throw new ArgumentException("请先核对并勾选确认。");var edited=r.Status==RevisionStatus.REVIEWING?r:s.Baselines.Review(r.Id,r.EditVersion);s.Baselines.ConfirmRevision(r.Id,edited.EditVersion,true);};}}
