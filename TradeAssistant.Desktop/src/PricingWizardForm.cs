/*
 * Runs a six-step pricing wizard (steps 0 to 5) for one order and saves its cost and quote draft.
 * Every edit goes through Update, which marks the input dirty and restarts a short autosave timer.
 * Flush writes the draft through session.Pricing.SaveDraft and keeps the returned workspace, so
 * later saves use its latest Revision. Render rebuilds the page for the current step and records
 * that step in session state, so the wizard reopens where it was left. The final step previews the
 * totals and creates an immutable quote data version.
 */
using System.Text.Json; using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
public sealed class PricingWizardForm:Form{
 readonly Button pause;
 readonly AppSession session;readonly string orderId;
 /// <summary>
 /// requestId is fixed for the life of the form, so repeated publish clicks in one window send the
 /// same request id to CreateVersion; autosave fires 450 ms after the last edit.
 /// </summary>
 PricingWorkspace workspace;PricingInput input;int step;bool dirty;readonly string requestId=Guid.NewGuid().ToString();readonly System.Windows.Forms.Timer autosave=new(){Interval=450};
 readonly FlowLayoutPanel body=new(){Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false};
 readonly Label status=FlowUi.Label(""),heading=FlowUi.Label("",16);readonly Button next,previous,publish;
 string PositionKey=>PositionKeyFor(session,orderId);
 /// <summary>
 /// The key includes the current user id as well as the order id, so each user keeps their own
 /// resume position for each order.
 /// </summary>
 static string PositionKeyFor(AppSession s,string id)=>"pricing-position:"+s.Auth.CurrentUser.Id+":"+id;
 /// <summary>
 /// Accepts only 0 to 5, the indexes into the six step titles. A missing value, a non-number, or
 /// the empty string written after publishing all give null, and the wizard then starts at step 0.
 /// </summary>
 public static int?SavedStep(AppSession s,string id){if(int.TryParse(s.ReadState(PositionKeyFor(s,id)),out var p)&&p>=0&&p<6)return p;return null;}
 /// <summary>
 /// Flushes first so nothing typed is lost. It then replaces the page with a single resume button
 /// that calls Render, which restores the navigation buttons for the saved step.
 /// </summary>
 void Pause(){Flush();session.SaveState(PositionKey,step.ToString());foreach(var c in body.Controls.Cast<Control>().ToArray())c.Dispose();body.Controls.Clear();
  heading.Text=$"成本核算已暂停 · 第{step+1}/6步";
  body.Controls.Add(FlowUi.Label("草稿及待确认费用已保留；暂停不会跳过费用，也不会确认报价。"));
  FlowUi.Button(body,$"继续第{step+1}步","resumePricing",Render);
  previous.Visible=next.Visible=publish.Visible=pause.Visible=false;status.Text="✓ 已保存，下次从这一步继续。";}
 public QuoteView? CreatedQuote{get;private set;}
 /// <summary>
 /// The loaded input is stamped with ExperienceVersion "PUX-1.0". dirty is true only when that
 /// changes the stored value, so the first Flush persists the stamp.
 /// </summary>
 public PricingWizardForm(AppSession s,string id){session=s;orderId=id;step=SavedStep(s,id)??0;workspace=s.Pricing.Workspace(id);input=workspace.Input with{ExperienceVersion="PUX-1.0"};dirty=input.ExperienceVersion!=workspace.Input.ExperienceVersion;Text="成本与报价 · 一次完成一个小任务";Size=new(970,740);MinimumSize=new(810,610);UiAppearance.ApplyWindow(this);StartPosition=FormStartPosition.CenterParent;
  var root=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=4,Padding=new(18)};root.RowStyles.Add(new(SizeType.AutoSize));root.RowStyles.Add(new(SizeType.Percent,100));root.RowStyles.Add(new(SizeType.AutoSize));root.RowStyles.Add(new(SizeType.AutoSize));Controls.Add(root);root.Controls.Add(heading);root.Controls.Add(body,0,1);root.Controls.Add(status,0,2);var buttons=new FlowLayoutPanel{AutoSize=true};root.Controls.Add(buttons,0,3);
  // Flush runs before the step changes, so the new page reads the saved draft. The Previous button
  // is disabled on step 0, which keeps step from going below zero.
  previous=FlowUi.Button(buttons,"上一步","previousPricing",()=>{Flush();step--;Render();});
  // When the form is hosted in a workspace, Next looks for the first priced order item whose
  // effective unit family has no Experience and opens the rules form for it. Cancelling that form
  // keeps the wizard on the current step. After the workspace is reloaded, any item still
  // unresolved re-renders the same step instead of advancing.
  next=FlowUi.Button(buttons,"保存并继续","nextPricing",()=>{Flush();if(WorkspaceAdapter.Find(this)is not null){var unresolved=session.Orders.Get(orderId).Items.Where(i=>input.Products.Any(p=>p.ItemId==i.Id)).FirstOrDefault(i=>session.Units.Effective(orderId,i.Id)?.Experience is null);if(unresolved is not null){using var simple=new SimplePricingRulesForm(session,orderId,unresolved.Id);if(WorkspaceAdapter.ShowWorkspace(simple,this)!=DialogResult.OK)return;workspace=session.Pricing.Workspace(orderId);input=workspace.Input;if(session.Orders.Get(orderId).Items.Any(i=>input.Products.Any(p=>p.ItemId==i.Id)&&session.Units.Effective(orderId,i.Id)?.Experience is null)){Render();return;}}}step++;Render();});
  // Creates the version against the revision just flushed. It then clears the saved position, so
  // reopening the wizard starts from step 0.
  publish=FlowUi.Button(buttons,"保存新的报价数据版本","createQuote",()=>{Flush();CreatedQuote=s.Pricing.CreateVersion(id,workspace.Revision,requestId);s.SaveState(PositionKey,"");DialogResult=DialogResult.OK;Close();});
  pause=FlowUi.Button(buttons,"保存并暂停","closePricing",Pause);
  // A failed autosave stops the timer, so it does not keep retrying. The unsaved input stays in
  // memory and the error is shown in the status line.
  autosave.Tick+=(_,_)=>{try{Flush();}catch(Exception exception){autosave.Stop();s.Log.Write("ERROR","成本报价草稿自动保存失败，输入保留。",exception);status.Text="未保存，输入保留："+exception.Message;}};
  // If the final Flush throws, closing is cancelled, so the window and its unsaved input stay
  // open. The timer is disposed only after the form has actually closed.
  FormClosing+=delegate(object? _,FormClosingEventArgs e){try{Flush();autosave.Stop();}catch(Exception exception){e.Cancel=true;status.Text="未保存，窗口保留："+exception.Message;}};FormClosed+=delegate{autosave.Dispose();};Shown+=(_,_)=>Render();Render();}
 /// <summary>
 /// Each edit restarts the timer, so a burst of typing leads to a single save 450 ms after the last
 /// change.
 /// </summary>
 void Update(PricingInput value){input=value;dirty=true;status.Text="正在保存草稿…";autosave.Stop();autosave.Start();}
 /// <summary>
 /// Saving is skipped only when nothing changed and the workspace already has a revision above 0. A
 /// workspace at revision 0 is therefore always written on the first Flush.
 /// </summary>
 public void Flush(){if(!dirty&&workspace.Revision>0)return;workspace=session.Pricing.SaveDraft(orderId,workspace.Revision,input);dirty=false;autosave.Stop();WorkspaceAdapter.Find(this)?.RefreshPricingSurfaces();status.Text="草稿已保存；改变费用后请重新计算并创建新版本。";}
 /// <summary>
 /// Old controls are disposed before the page is rebuilt, not only removed, so their handles are
 /// released. Next is shown on steps 0 to 4 and Publish only on step 5.
 /// </summary>
 void Render(){session.SaveState(PositionKey,step.ToString());previous.Visible=pause.Visible=true;foreach(var c in body.Controls.Cast<Control>().ToArray())c.Dispose();body.Controls.Clear();FlowUi.Button(body,"确认厂家 / 客户计价方式","currentPricingRules",()=>{Flush();using var current=new SimplePricingForm(session,orderId);WorkspaceAdapter.ShowWorkspace(current,this);workspace=session.Pricing.Workspace(orderId);input=workspace.Input;Render();});previous.Enabled=step>0;next.Visible=step<5;publish.Visible=step==5;body.Controls.Add(FlowUi.Label("费用暂不清楚：记录为未知后保存并继续；想休息一下：保存并暂停，下次回到本步。"));string[] titles={"产品多少钱？","包装多少钱？","国内运输和其他费用多少钱？","客户希望价格包含到哪里？","希望保留多少利润？","核对计算结果"};heading.Text=$"{step+1}/6  {titles[step]}";var catalog=session.Pricing.Catalog();
  if(step<=2){
   // Shown on steps 1 and 2 only. It adds one Unknown placeholder cost for packaging or domestic
   // transport unless that category already has a cost, then saves and moves on through the Next
   // button's checks.
   if(step>0)FlowUi.Button(body,"费用暂时不知道，记录后继续","deferPricingCost",()=>{var category=step==1?"packaging":"domestic_transport";if(!input.Costs.Any(c=>c.Category==category))Update(input with{Costs=[..input.Costs,new(){Category=category,Currency=input.Currency,Certainty=CostCertainty.Unknown,Included=true,Notes="成本向导：用户暂时不知道，正式报价前确认"}]});Flush();next.PerformClick();});
   body.Controls.Add(FlowUi.Label(step==0?"采购 / 生产成本按每个产品分别记录；未知费用可保存，不能冒充已确认。":step==1?"按需记录包装费用；确实没有也可明确录入0，或说明未纳入原因。":"共同费用可以按产品行平均、直接成本比例或人工权重分摊。不同单位的数量不会直接相加。"));
   // Lists supplier prices for the products in this draft and preselects the last one. Applying a
   // price has three checks. If its matching offer needs a price recheck, the price repair form
   // opens instead. If 1 of the item's displayed unit cannot be converted to the price's unit, the
   // unit relation form opens and nothing is applied. If purchase costs already exist, the user
   // must confirm before they are replaced. The unit family is reconfigured only when it has no
   // Experience or its purchase role differs from the price basis. ApplySupplier returns the saved
   // workspace, so dirty is reset.
   if(step==0&&WorkspaceAdapter.Find(this)is not null){var prices=session.PricingExperience.SupplierPrices(orderId).Where(p=>input.Products.Any(x=>x.ItemId==p.ItemId)).ToArray();if(prices.Length>0){var evidence=new ExplicitChoiceBox{Name="guidedCostSupplier",Width=650,DropDownStyle=ComboBoxStyle.DropDownList};evidence.Items.AddRange(prices.Select((p,index)=>"报价记录 "+(index+1)+" · "+session.Orders.Get(orderId).Items.Single(i=>i.Id==p.ItemId).Name+" · "+session.Masters.Get(p.SupplierId).Name+" · "+p.Currency+" "+p.Price+" / "+p.Basis.Per+" "+p.Basis.Unit+" · "+(p.Trust==UnitTrust.Confirmed?"✓ 厂家确认":"🟡 预估")+" · "+(p.Scope is not null&&p.Scope.QuotedOn is null?"记录日期 ":"报价日期 ")+p.Date).ToArray());evidence.SelectedIndex=prices.Length-1;body.Controls.Add(evidence);FlowUi.Button(body,"采用这条厂家报价作为成本","guidedApplySupplierCost",()=>{Flush();var price=prices[evidence.SelectedIndex];var offer=session.Matching.Offers(orderId).LastOrDefault(o=>o.PriceId==price.Id);if(offer is not null&&session.Matching.Check(orderId,offer.Id,SpecStage.Now,false).PriceNeedsRecheck){using var repair=new SupplierPriceForm(session,orderId,price.ItemId,offerId:offer.Id);WorkspaceAdapter.ShowWorkspace(repair,this);workspace=session.Pricing.Workspace(orderId);input=workspace.Input;Render();}else{var family=session.Units.Effective(orderId,price.ItemId);var displayedUnit=PricingService.NormalizeUnit(session.Orders.Get(orderId).Items.Single(i=>i.Id==price.ItemId).Unit);try{UnitEngine.Convert(1m,displayedUnit,price.Basis.Unit,session.Units.Registry(),family);}catch(ArgumentException){using var repair=new UnitRelationForm(session,orderId,price.ItemId);WorkspaceAdapter.ShowWorkspace(repair,this);return;}var existing=input.Costs.Where(c=>c.ItemId==price.ItemId&&c.Category=="purchase").ToArray();if(existing.Length>0&&MessageBox.Show(this,"当前产品已有成本草稿：\n"+string.Join("\n",existing.Select(c=>$"{c.Amount} {c.Currency}（{(c.Basis==CostBasis.Total?"整项总费用":"按单位计算")}）"))+"\n\n是否用本条厂家报价重新核算当前草稿？旧值保留在修改记录，历史报价和文件不变。","核对当前成本草稿",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;if(family?.Experience is null||family.Roles.Purchase!=price.Basis)session.PricingExperience.Configure(orderId,price.ItemId,price.Basis,family?.Roles.Sales??new(displayedUnit,1),family?.Roles.Settlement??new(displayedUnit,1),family?.Experience??new(6,0.01m,SettlementMode.ConfirmedQuantity,TailPackageRule.FullPackageConfirmed,"PUX-1.0"),family?.SettlementPrice,"用户采用厂家报价的采购单位；客户计价及结算保持原值");workspace=session.PricingExperience.ApplySupplier(price.Id,orderId,true);input=workspace.Input;dirty=false;Render();}});}}
   // Step 0 shows purchase costs and step 1 packaging costs. Step 2 shows every other category,
   // including transport added here.
   var items=input.Costs.Where(c=>step==0?c.Category=="purchase":step==1?c.Category=="packaging":c.Category is not("purchase" or "packaging"));
   // The per-item subtotal is asked for only when the draft is saved, so the service figure
   // matches what is on screen. Each edit or removal is flushed immediately and then re-rendered.
   foreach(var cost in items){var p=input.Products.FirstOrDefault(x=>x.ItemId==cost.ItemId);string unit=cost.Basis==CostBasis.Total?"整项总费用（不是单价）":cost.PricingBasis is{}b?$"每 {b.Per} {b.Unit}":"每个输入单位";body.Controls.Add(FlowUi.Label($"{catalog.Categories.FirstOrDefault(c=>c.Code==cost.Category)?.Name} · {p?.Name??"整笔业务"}\n{cost.Amount?.ToString()??"未知"} {cost.Currency} · {unit} · {PricingUi.Certainty(cost.Certainty)} · {(cost.Included?"纳入":"不纳入")}\n当前数量：{p?.InputQuantity?.ToString()??"待填写"} {p?.InputUnit}"));var ownTotal=dirty?null:session.Pricing.CostSubtotal(orderId,cost.Id);if(ownTotal is{}money)body.Controls.Add(FlowUi.Label($"{PricingUi.Certainty(cost.Certainty)} · 本项成本：{money} {cost.Currency}（按当前数量和计价单位核算，尚非正式报价）"));FlowUi.Button(body,"填写 / 修改这项费用","editCost-"+cost.Id,()=>{using var form=new CostItemForm(catalog,input,cost);if(WorkspaceAdapter.ShowWorkspace(form,this)==DialogResult.OK){Update(input with{Costs=[..input.Costs.Select(c=>c.Id==cost.Id?form.Result:c)]});Flush();Render();}});FlowUi.Button(body,"从本草稿移除","removeCost-"+cost.Id,()=>{Update(input with{Costs=[..input.Costs.Where(c=>c.Id!=cost.Id)]});Flush();Render();});}
   FlowUi.Button(body,"增加一项费用 / 我暂时不知道","addCost",()=>{using var form=new CostItemForm(catalog,input,null,step==0?"purchase":step==1?"packaging":"domestic_transport");if(WorkspaceAdapter.ShowWorkspace(form,this)==DialogResult.OK){Update(input with{Costs=[..input.Costs,form.Result]});Flush();Render();}});
   // After the order is edited, the workspace is reloaded and then rebased on its current
   // revision, so the draft picks up the order's new quantities and units.
   if(step==0)FlowUi.Button(body,"订单数量 / 单位变化：编辑并同步","syncPricingOrder",()=>{Flush();using var form=new OrderEditForm(session,session.Orders.Get(orderId));if(WorkspaceAdapter.ShowWorkspace(form,this)==DialogResult.OK){workspace=session.Pricing.Workspace(orderId);workspace=session.Pricing.Rebase(orderId,workspace.Revision);input=workspace.Input;Render();}});
  }else if(step==3){
   if(WorkspaceAdapter.Find(this)is not null)FlowUi.Button(body,"需要运费：补包装、询货代后回来","guidedPricingFreight",()=>{Flush();using var form=new GuidedFreightForQuoteForm(session,orderId);WorkspaceAdapter.ShowWorkspace(form,this);workspace=session.Pricing.Workspace(orderId);input=workspace.Input;Render();});
   body.Controls.Add(FlowUi.Label("这里只确认费用纳入范围，不自动解释费用责任或风险转移。指定地点必须与贸易条件一起保存。"));
   // SelectedItem is set only when the value is among the items. A value not in the list, such as
   // the empty term display, leaves the box with no selection.
   ComboBox ChoiceBox(string label,string name,string[] values,string selected){body.Controls.Add(FlowUi.Label(label));var box=new ExplicitChoiceBox{Name=name,Width=840,DropDownStyle=ComboBoxStyle.DropDownList};box.Items.AddRange(values);box.SelectedItem=selected;body.Controls.Add(box);return box;}
   var currency=ChoiceBox("报价币种","quoteCurrency",catalog.Currencies.Select(c=>c.Code).ToArray(),input.Currency);currency.SelectedIndexChanged+=delegate{Update(input with{Currency=currency.Text});};
   // The selected index is mapped straight back into catalog.Terms, which relies on the box items
   // being built from catalog.Terms in the same order.
   var term=ChoiceBox("贸易条件名称","tradeTerm",catalog.Terms.Select(t=>t.Display).ToArray(),catalog.Terms.FirstOrDefault(t=>t.Code==input.TradeTerm)?.Display??"");term.SelectedIndexChanged+=delegate{Update(input with{TradeTerm=catalog.Terms[term.SelectedIndex].Code});};
   body.Controls.Add(FlowUi.Label("指定港口 / 地点"));var place=new TextBox{Name="namedPlace",Width=650,Text=input.NamedPlace};body.Controls.Add(place);place.TextChanged+=delegate{Update(input with{NamedPlace=place.Text});};
   // An unchecked picker stores null, meaning the validity date is unknown. When no date is
   // stored, the picker starts at today's date.
   body.Controls.Add(FlowUi.Label("报价有效期（未勾选=未知）"));var expiry=new DateTimePicker{Name="validUntil",ShowCheckBox=true,Format=DateTimePickerFormat.Short,Value=(input.ValidUntil?.ToDateTime(TimeOnly.MinValue))??DateTime.Today,Checked=input.ValidUntil is not null};body.Controls.Add(expiry);expiry.ValueChanged+=delegate{Update(input with{ValidUntil=expiry.Checked?DateOnly.FromDateTime(expiry.Value):null});};
   var scope=new CheckBox{Name="scopeConfirmed",AutoSize=true,Text="我已检查费用清单，确认哪些费用纳入本次报价计算",Checked=input.ScopeConfirmed};body.Controls.Add(scope);scope.CheckedChanged+=delegate{Update(input with{ScopeConfirmed=scope.Checked});};
   var estimates=new CheckBox{Name="estimatesAcknowledged",AutoSize=true,Text="我知道预估费用尚未最终确定，所示利润只是预计利润",Checked=input.EstimatesAcknowledged};body.Controls.Add(estimates);estimates.CheckedChanged+=delegate{Update(input with{EstimatesAcknowledged=estimates.Checked});};
   // Editing a rate removes every entry equal to the old one and appends the form's result, so the
   // edited rate moves to the end of the list.
   foreach(var rate in input.Rates){body.Controls.Add(FlowUi.Label($"1 {rate.From} = {rate.Rate} {rate.To} · {rate.Date} · {rate.Source}"));FlowUi.Button(body,"修改此汇率","editRate-"+rate.From,()=>{using var form=new ExchangeRateForm(catalog,input.Currency,rate);if(WorkspaceAdapter.ShowWorkspace(form,this)==DialogResult.OK){Update(input with{Rates=[..input.Rates.Where(r=>r!=rate),form.Result]});Flush();Render();}});FlowUi.Button(body,"移除此汇率","removeRate-"+rate.From,()=>{Update(input with{Rates=[..input.Rates.Where(r=>r!=rate)]});Flush();Render();});}
   FlowUi.Button(body,"记录手动汇率","addRate",()=>{using var form=new ExchangeRateForm(catalog,input.Currency);if(WorkspaceAdapter.ShowWorkspace(form,this)==DialogResult.OK){Update(input with{Rates=[..input.Rates,form.Result]});Flush();Render();}});
  }else if(step==4){
   body.Controls.Add(FlowUi.Label("成本加成率（Markup）=利润÷成本；销售毛利率（Gross Margin）=利润÷销售额。不同产品可以选择不同单位和定价方法。"));
   // When Precision is present, exactly one profile must match the product's ItemId for Single to
   // return.
   foreach(var p in input.Products){body.Controls.Add(FlowUi.Label($"{p.Name} · 原始数量 {p.InputQuantity?.ToString()??"未知"} {p.OriginalUnit} · 报价单位 {PricingUi.Unit(catalog,p.QuoteUnit)}"));FlowUi.Button(body,"设置这个产品的单位和利润","productPrice-"+p.ItemId,()=>{using var f=new ProductPricingForm(catalog,p,input.Currency,input.Precision?.Profiles.Single(x=>x.ItemId==p.ItemId),enableSettlementPerQuote:true);if(WorkspaceAdapter.ShowWorkspace(f,this)==DialogResult.OK){Update(input with{Products=[..input.Products.Select(x=>x.ItemId==p.ItemId?f.Result:x)]});Flush();Render();}});}
  }else{
   // Lists included costs that block a reliable quote: unknown certainty, no source, no date, or
   // an order-wide cost without an allocation method. The allocation rule applies only when the
   // draft has more than one product.
   foreach(var cost in input.Costs.Where(c=>c.Included&&(c.Certainty==CostCertainty.Unknown||string.IsNullOrWhiteSpace(c.Source)||c.Date is null||(c.ItemId is null&&input.Products.Length>1&&c.Allocation==AllocationMethod.None)))){
    string label=(catalog.Categories.FirstOrDefault(c=>c.Code==cost.Category)?.Name??cost.Category)+" · "+(input.Products.FirstOrDefault(p=>p.ItemId==cost.ItemId)?.Name??"整笔业务");
    List<string> missing=[];if(cost.Certainty==CostCertainty.Unknown)missing.Add("金额确认情况");if(string.IsNullOrWhiteSpace(cost.Source))missing.Add("费用来源");if(cost.Date is null)missing.Add("费用日期");if(cost.ItemId is null&&input.Products.Length>1&&cost.Allocation==AllocationMethod.None)missing.Add("分摊方式");
    body.Controls.Add(FlowUi.Label($"{label}还需补充："+string.Join("、",missing)));
    FlowUi.Button(body,"补齐这项费用","repairCost-"+cost.Id,()=>{using var form=new CostItemForm(catalog,input,cost);if(WorkspaceAdapter.ShowWorkspace(form,this)==DialogResult.OK){Update(input with{Costs=[..input.Costs.Select(c=>c.Id==cost.Id?form.Result:c)]});Flush();Render();}});
   }
   // Publishing is possible only when the preview reports no errors; warnings do not block it.
   var preview=session.Pricing.Preview(orderId);publish.Enabled=preview.Errors.Length==0;
   // The rates repair button jumps to step 3, renders it, and then scrolls to and focuses the
   // addRate button. Find must return exactly one control named addRate.
   if(preview.Errors.Length>0){body.Controls.Add(FlowUi.Label("还不能可靠计算完整成本、报价和利润。请先补齐下面的资料；当前草稿已经保留。"));FlowUi.Button(body,"补充或核对汇率","repairPricingRates",()=>{Flush();step=3;Render();var target=body.Controls.Find("addRate",true).Single();body.ScrollControlIntoView(target);target.Focus();});FlowUi.Button(body,"核对贸易条件及费用范围","repairPricingScope",()=>{Flush();step=3;Render();});}
   else{body.Controls.Add(FlowUi.Label(preview.Warnings.Length>0?"请注意：含预估或未纳入项目，预计利润仍可能变化。":"计算关系已核对；请继续检查费用范围与来源。"));
    // The margin is shown as a percentage with up to four decimals, so a GrossMargin of 0.125
    // appears as 12.5%. A null margin is shown as not computable.
    var totalLabel=FlowUi.Label($"内部预计成本：{preview.TotalCost} {preview.Currency}\n报价总额：{preview.TotalPrice} {preview.Currency}\n报价预计利润：{preview.Profit} {preview.Currency}\n预计销售毛利率：{(preview.GrossMargin is{}margin?(margin*100m).ToString("0.####"):"不可计算")}%");totalLabel.Name="pricingValidTotals";body.Controls.Add(totalLabel);
    // Each preview line must match exactly one product in the draft by ItemId.
    foreach(var line in preview.Lines)body.Controls.Add(FlowUi.Label($"{input.Products.Single(p=>p.ItemId==line.ItemId).Name}：{line.Quantity} {PricingUi.Unit(catalog,line.Unit)} × {line.UnitPrice} = {line.Amount} {preview.Currency}\n{line.Formula}"));}
   foreach(var error in preview.Errors)body.Controls.Add(FlowUi.Label("暂不可用于报价："+error));
   foreach(var warning in preview.Warnings)body.Controls.Add(FlowUi.Label("请注意："+warning));
   body.Controls.Add(FlowUi.Label("保存的是不可覆盖的数据草稿版本，尚不生成正式报价文件。检查通过后可在版本详情标记为已检查可用。"));}
}}
