/*
 * These are desktop forms for preparing freight for an order. FreightHubForm lets the user pick a
 * logistics provider and contact and shows how far packing data has got. Its buttons open
 * sub-forms; after each one closes, the provider list and the readiness text are reloaded. Its
 * save step builds inquiry material and opens a preview of it. FreightTextForm shows text the user
 * can edit and then copy. ProviderForm edits a provider and its contacts and saves them through
 * s.Freight.SaveProvider.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
// 一条路径回答三件事：带不带包装、联系谁、至少要哪些材料。阻断说明要用户下一步该做什么，
// 而不是把内部字段名丢给他看。
public sealed class FreightHubForm : EditorForm {
    public FreightHubForm(AppSession s,string order,string shipment=null):base("物流资源与询价","先准备货物资料，再明确每项费用。历史线路仅是联系事实，不评选最佳货代。"){
        // Item 0 of the provider list is the "请选择" placeholder, so list index i maps to
        // providers[i-1] everywhere in this form.
        var providers=s.Freight.Providers(false);var pick=Choice("联系哪家物流公司","freightProvider",new[]{"请选择"}.Concat(providers.Select(p=>p.Name)).ToArray(),"请选择");
        var contact=Choice("联系人","freightContact",new[]{"请选择"},"请选择");
        // Changing the provider rebuilds the contact list in the same placeholder-first layout and
        // resets it to index 0, so a contact from another provider can never stay selected.
        pick.SelectedIndexChanged+=(a,b)=>{contact.Items.Clear();contact.Items.Add("请选择");if(pick.SelectedIndex>0)contact.Items.AddRange(providers[pick.SelectedIndex-1].Contacts.Select(c=>c.Name+" / "+c.Role).ToArray());contact.SelectedIndex=0;};
        // Saved cargo takes priority over packing data. Without cargo, an empty issue list
        // produces one line per packing marking it estimated or confirmed, plus a CBM estimate
        // note. Otherwise the readiness text is the list of issues.
        string ReadyText(){
            if(s.Inspection.Cargo(order).Length>0)return"✓ 实际Cargo已保存，准备好的货物不等于已发运。";
            var issues=s.Freight.PackingIssues(order);if(issues.Length==0)return"✓ 箱规/毛重/每包装数量已记录\r\n"+string.Join("\r\n",s.Freight.Packings(order).Select(p=>p.State==PackingEvidence.SupplierEstimated?"🟡 厂家预估包装":"✓ 厂家确认包装（非实际Cargo）"))+"\r\n🟡 CBM根据厂家包装推算，保留预估标识。";return string.Join("\r\n",issues);}
        var info=Input("当前资料","freightReadiness",ReadyText(),true,false);info.ReadOnly=true;info.Height=110;
        // The destination comes from the order's first shipment plan and falls back to the order's
        // country when there is no shipment; only sea-freight records are counted.
        Field("历史联系",FlowUi.Label($"你以前联系过 {s.Freight.Relevant((s.Shipments.List(order).FirstOrDefault()?.Plan.Destination??s.Orders.Get(order).Country),TransportMode.Sea).Length} 家有该目的地海运记录的公司；仅历史参考。",10));
        var language=Choice("输出语言","freightLanguage",MaterialUi.Languages,MaterialUi.Languages[0]);
        // The contact's language code is looked up in MaterialUi.LanguageCodes, which must stay
        // index-aligned with MaterialUi.Languages; an unknown code selects index 0.
        contact.SelectedIndexChanged+=(a,b)=>{if(pick.SelectedIndex>0&&contact.SelectedIndex>0){var lang=providers[pick.SelectedIndex-1].Contacts[contact.SelectedIndex-1].Language;var i=Array.IndexOf(MaterialUi.LanguageCodes,lang);language.SelectedIndex=i<0?0:i;}};
        var actions=new FlowLayoutPanel{AutoSize=true};Field("需要时",actions);
        // The selection is remembered by Id, not by index, because the reloaded list may be in a
        // different order. If the provider moved to position 2, FindIndex gives 2 and the list
        // shows index 3. If it is gone, -1+1 selects the placeholder. Reselecting fires the
        // provider handler, so the contact resets to "请选择".
        void Refresh(){var selected=pick.SelectedIndex>0?providers[pick.SelectedIndex-1].Id:null;pick.SelectedIndex=0;providers=s.Freight.Providers(false);pick.Items.Clear();pick.Items.Add("请选择");pick.Items.AddRange(providers.Select(p=>p.Name).ToArray());pick.SelectedIndex=Array.FindIndex(providers,p=>p.Id==selected)+1;info.Text=ReadyText();}
        // The sub-form is disposed once ShowWorkspace returns, and the page is refreshed only
        // after that.
        void Add(Form f){using(f)WorkspaceAdapter.ShowWorkspace(f,this);Refresh();}
        // The throw expression runs only when Edit is clicked with no provider selected.
        var newProvider=FlowUi.Button(actions,"新增物流公司","freightProviderNew",()=>Add(new ProviderForm(s,null)));var edit=FlowUi.Button(actions,"编辑物流公司","freightProviderEdit",()=>Add(new ProviderForm(s,pick.SelectedIndex>0?providers[pick.SelectedIndex-1]:throw new ArgumentException("请先选公司。"))));
        var packing=FlowUi.Button(actions,"确认厂家包装","freightPacking",()=>Add(new PackagingConfirmationForm(s,order,null,null)));
        // AskPacking is recorded first; the question text is then always generated in "zh".
        var ask=FlowUi.Button(actions,"生成厂家补问","freightAskPacking",()=>{s.Freight.AskPacking(order);Add(new FreightTextForm("厂家包装确认",s.Freight.PackingQuestion(order,"zh")));});
        var packingHistory=FlowUi.Button(actions,"查看/修改包装版本","freightPackingHistory",()=>Add(new FreightPackingHistoryForm(s,order)));
        var loading=FlowUi.Button(actions,"装柜分析","loadingPlanner",()=>Add(new LoadingPlannerForm(s,order,shipment)));
        var capability=FlowUi.Button(actions,"厂家装货能力","freightCapability",()=>Add(new LoadingCapabilityForm(s)));
        var quote=FlowUi.Button(actions,"保存货代报价","freightNewQuote",()=>Add(new FreightQuoteForm(s,order,shipment,null,null)));
        var history=FlowUi.Button(actions,"查看 / 比较历史报价","freightHistory",()=>Add(new FreightHistoryForm(s,order,shipment)));
        var sources=s.Freight.Sources();var source=Choice("官方 / 专业入口","freightSource",sources.Select(x=>x.Institution+" · "+x.Purpose).ToArray(),sources.FirstOrDefault()?.Institution+" · "+sources.FirstOrDefault()?.Purpose);
        // Nothing opens when no source is selected; UseShellExecute hands the URL to the system's
        // default handler.
        var open=new Button{Text="打开查询入口",AutoSize=true};Field("查询",open);open.Click+=(_,_)=>{if(source.SelectedIndex>=0)Process.Start(new ProcessStartInfo(sources[source.SelectedIndex].Url){UseShellExecute=true});};
        SaveButton.Text="生成询价资料";ContinueWithoutClosing=()=>{
     // Validation works by throwing ArgumentException, so the message is the user-facing prompt.
     if(pick.SelectedIndex==0||contact.SelectedIndex==0)throw new ArgumentException("请选择物流公司和联系人；新增后重新打开此页刷新。");
     // The contact and language are resolved with the same index offsets as above; returning true
     // keeps the hub open.
     var provider=providers[pick.SelectedIndex-1];var material=s.Freight.Inquiry(order,provider.Id,provider.Contacts[contact.SelectedIndex-1].Id,MaterialUi.LanguageCodes[language.SelectedIndex],shipment);Add(new MaterialPreviewForm(s,material.Id));return true;};
}}
/// <summary>
/// Whatever is in the box at confirmation is copied, so user edits are included.
/// </summary>
public sealed class FreightTextForm:EditorForm{public FreightTextForm(string title,string value):base(title,"核对后可复制；软件不会发送消息。"){var box=Input("内容","freightText",value,true,false);box.Height=300;SaveButton.Text="复制";Commit=()=>Clipboard.SetText(box.Text);}}
public sealed class ProviderForm : EditorForm {
    public ProviderForm(AppSession s, LogisticsProvider? old = null) : base("物流公司与联系人", "记录公司能力和历史事实，不评分。联系人一行一个，可以随时停用公司。") {
        var name = Input("公司名称", "providerName", old?.Name ?? ""); var city = Input("城市", "providerCity", old?.City ?? ""); var country = Input("国家/地区", "providerCountry", old?.Country ?? ""); var site = Input("官网", "providerWebsite", old?.Website ?? "");
        // Lists are joined with '、' and split on it again when saved, dropping empty entries; a
        // route containing '、' comes back as two routes.
        var routes = Input("主要线路/港口", "providerRoutes", string.Join("、", old?.Routes ?? [])); var cargo = Input("可处理货物", "providerCargo", string.Join("、", old?.CargoTypes ?? []));
        // Each checkbox position is cast to TransportMode in both directions, so this item order
        // must match the enum's numeric values.
        var modes = new CheckedListBox { Height = 110, CheckOnClick = true, Name = "providerModes" }; modes.Items.AddRange(new object[] { "海运", "空运", "国际快递", "铁路", "公路", "多式联运/其他" }); foreach (var m in old?.Modes ?? []) modes.SetItemChecked((int)m, true); Field("运输方式", modes);
        var contacts = new DataGridView { Name = "providerContacts", Height = 160, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill }; foreach (var c in new[] { "姓名", "岗位", "电话", "微信", "WhatsApp", "Email", "备注", "语言zh/en/bi" }) contacts.Columns.Add(c, c); foreach (var c in old?.Contacts ?? []) contacts.Rows[contacts.Rows.Add(c.Name, c.Role, c.Phone, c.WeChat, c.WhatsApp, c.Email, c.Note, c.Language)].Tag = c.Id; Field("多联系人", contacts);
        var note = Input("备注", "providerNote", old?.Note ?? "", true, false); var enabled = new CheckBox { Checked = old?.Enabled ?? true, Text = "启用", AutoSize = true }; Field("状态", enabled);
        // Each loaded row carries its contact's Id in its Tag, so deleting or sorting rows keeps
        // each Id with its contact. New rows get a fresh Guid. A blank language cell is saved as "zh".
        Commit = () => { var cs = contacts.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => new ProviderContact(r.Tag as string ?? Guid.NewGuid().ToString("N"), r.Cells[0].Value?.ToString() ?? "", r.Cells[1].Value?.ToString() ?? "", r.Cells[2].Value?.ToString() ?? "", r.Cells[3].Value?.ToString() ?? "", r.Cells[4].Value?.ToString() ?? "", r.Cells[5].Value?.ToString() ?? "", r.Cells[6].Value?.ToString() ?? "", (r.Cells[7].Value?.ToString() ?? "").Length == 0 ? "zh" : r.Cells[7].Value!.ToString()!)).ToArray(); s.Freight.SaveProvider(new LogisticsProvider(old?.Id ?? "", old?.Version ?? 0, name.Text, city.Text, country.Text, site.Text, note.Text, modes.CheckedIndices.Cast<int>().Select(i => (TransportMode)i).ToArray(), routes.Text.Split('、', StringSplitOptions.RemoveEmptyEntries), cargo.Text.Split('、', StringSplitOptions.RemoveEmptyEntries), cs, old?.History ?? [], enabled.Checked, "", "", "LR-1.0")); };
    }
}
