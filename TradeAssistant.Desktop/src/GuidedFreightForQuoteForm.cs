/*
 * Builds a guided window that takes one order to a freight estimate for its quote, and rebuilds
 * the whole panel through Reload after each child editor closes. Reload shows one of three states:
 * packing issues, when the order has no inspection cargo and the freight service reports any; a
 * prompt to request freight quotes, when none is unattached to a shipment; or a dropdown of those
 * quotes with their fee breakdown. Adopting a quote applies it through the workflow coordinator
 * and closes with OK, while the back button closes with no result set.
 */
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
public sealed class GuidedFreightForQuoteForm:Form{
 readonly AppSession s;readonly string order;readonly FlowLayoutPanel body=new(){Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(16)};
 public GuidedFreightForQuoteForm(AppSession session,string id){s=session;order=id;Text="为这次报价补齐物流资料";Size=new(850,700);UiAppearance.ApplyWindow(this);Controls.Add(body);Reload();}
 /// <summary>
 /// The child editor is disposed after its modal display, and Reload then runs whatever the editor
 /// returned, so the panel always shows what it saved.
 /// </summary>
 void ShowEditor(Form f){using(f)WorkspaceAdapter.ShowWorkspace(f,this);Reload();}
 void Main(string title,string name,Action action){WorkspaceStyle.Primary(FlowUi.Button(body,title,name,action));}
 /// <summary>
 /// Disposing every existing control first also drops their event handlers. Packing issues are only
 /// queried when inspection cargo is empty, and cargo data skips straight to quotes. The label
 /// lists at most four issues, but the supplier question receives all of them.
 /// </summary>
 void Reload(){foreach(var f in body.Controls.Cast<Control>().ToArray())f.Dispose();body.Controls.Add(FlowUi.Label("补齐物流费用，再回到本次报价",18));var issues=s.Inspection.Cargo(order).Length==0?s.Freight.PackingIssues(order):[];if(issues.Length>0){body.Controls.Add(FlowUi.Label("当前还缺厂家包装依据，先不用猜运费。\n"+string.Join("\n",issues.Take(4)),10));Main("生成向厂家确认包装的问题","guidedFreightPackingAsk",()=>ShowEditor(new GuidedResolutionForm(s,order,new("Packing","确认运费测算需要的包装","箱规、毛重和每包装数量会影响运费。预估资料可以测算，但必须保留预估标识。",string.Join("\n",issues),s.Freight.PackingQuestion(order,"zh"),MessageRole.Supplier,"pricing_ready",false,"needs"),()=>ShowEditor(new PackagingConfirmationForm(s,order)),"")));FlowUi.Button(body,"厂家已提供，记录包装依据","guidedFreightPacking",()=>ShowEditor(new PackagingConfirmationForm(s,order)));}
  else{body.Controls.Add(FlowUi.Label(s.Inspection.Cargo(order).Length>0?"✓ 已有实际货物资料。":"🟡 使用厂家包装资料测算；不是实际发货数据。",10));var quotes=s.Freight.Quotes(order).Where(q=>q.ShipmentId==null).ToArray();if(quotes.Length==0){Main("选择货代并生成询价资料","guidedFreightInquiry",()=>ShowEditor(new FreightHubForm(s,order)));FlowUi.Button(body,"已收到货代回复，核对报价",  "guidedFreightReply",()=>ShowEditor(new FreightQuoteForm(s,order,null)));}
  else{var pick=new ComboBox{Name="guidedFreightQuote",DropDownStyle=ComboBoxStyle.DropDownList,Width=500};pick.Items.AddRange(quotes.Select(q=>s.Freight.Provider(q.ProviderId).Name+" · "+q.Date+" · V"+q.Version).ToArray());pick.SelectedIndex=quotes.Length-1;body.Controls.Add(pick);var detail=FlowUi.Label("",10);body.Controls.Add(detail);void Describe(){var q=quotes[pick.SelectedIndex];detail.Text=string.Join("\n",q.Fees.Select(f=>f.Name+"："+(f.Scope==FeeScope.Unspecified?"⚠ 未说明":f.Scope==FeeScope.Excluded?"不包含":"包含")+" / "+f.Amount+" "+f.Currency+" × "+f.Quantity+" / "+f.Basis))+"\n"+string.Join("\n",s.Freight.Questions(q))+"\n报价阶段仅作为预计费用依据；不会变成实际物流成本。多产品暂按等份分摊，回成本页可核对调整。";}pick.SelectedIndexChanged+=(_,_)=>Describe();Describe();
  // The dropdown starts on the last listed quote, so quotes[pick.SelectedIndex] is valid here.
  // Adopting passes that quote's id and version to the coordinator before closing with OK.
  Main("核对费用范围与金额","guidedFreightVerify",()=>ShowEditor(new FreightQuoteForm(s,order,null,quotes[pick.SelectedIndex])));FlowUi.Button(body,"采用为预估运费，返回成本核算","guidedFreightReturn",()=>{var q=quotes[pick.SelectedIndex];new GuidedWorkflowCoordinator(s).ApplyFreightEstimate(order,q.Id,q.Version,true);DialogResult=DialogResult.OK;Close();});}}FlowUi.Button(body,"暂存后返回原报价任务","guidedFreightBack",()=>Close());}}
