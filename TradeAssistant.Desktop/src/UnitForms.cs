/*
 * Two editor dialogs for one order item's units, both working through the session's unit service.
 * The relation form loads the item's latest unit profile, lets the user add or revise a conversion
 * relation, and saves the whole profile with the relation list replaced. The settlement form
 * records a weighing and then settles against that measurement, keeping the dialog open to show
 * the result.
 */
using System; using System.Linq; using System.Windows.Forms; using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
public sealed class UnitRelationForm : EditorForm
{
    public UnitRelationForm(AppSession s, string order, string item) : base("记录一条业务换算", "例如1 PCS = 0.0086 KG，或1 BAG = 1000 PCS。预估关系不会冒充实际，关系保存为新版本。")
    {
        // Takes the last history entry for this item; with no entry the form cannot open.
        var p = s.Units.History(order).LastOrDefault(d=>d.ItemId==item) ?? throw new ArgumentException("请先设置单位角色。"); var units = s.Units.Registry().Units;
        // Index 0 means "add new", so list entry i maps to p.Relations[i-1] in both handlers
        // below.
        var items = new[]{"新增换算关系"}.Concat(p.Relations.Select(e=>$"{e.From} → {e.To} / {e.Id}")).ToArray();
        // Defaults are the item's base-quantity unit and KG; First throws if either code is absent
        // from the registry.
        var select = Choice("新增或修订","relationSelect",items,items[0]); var from = Choice("1个什么单位","relationFrom",units.Select(u=>u.Display).ToArray(),units.First(u=>u.Code==p.Roles.BaseQuantity).Display); var to = Choice("相当于什么单位","relationTo",units.Select(u=>u.Display).ToArray(),units.First(u=>u.Code=="KG").Display); var factor = Input("相当于多少","relationFactor","",false,false); var trust = Choice("可信状态","relationTrust",new[]{"✓ 实际确认","🟡 理论/预估","⚠ 待确认","🔴 冲突"},"⚠ 待确认"); var source = Input("来源和依据","relationSource","",false,false); var date = DateInput("依据日期","relationDate");
        // Trust is set by casting the enum to an index, so the trust choices must follow
        // UnitTrust's order.
        select.SelectedIndexChanged += (_,_)=>{ if(select.SelectedIndex==0) return; var e=p.Relations[select.SelectedIndex-1]; from.SelectedIndex=Array.FindIndex(units,u=>u.Code==e.From);to.SelectedIndex=Array.FindIndex(units,u=>u.Code==e.To);factor.Text=e.Factor.ToString();trust.SelectedIndex=(int)e.Trust;source.Text=e.Source;date.Value=e.Date.ToDateTime(TimeOnly.MinValue);date.Checked=true; };
        // A revision keeps its old Id, so filtering by Id then appending replaces it rather than
        // duplicating; the edit-permission check runs before anything is saved.
        Commit = ()=>{ var id = select.SelectedIndex==0?Guid.NewGuid().ToString("N"):p.Relations[select.SelectedIndex-1].Id; var e = new UnitRelation(id,units[from.SelectedIndex].Code,units[to.SelectedIndex].Code,PricingUi.Number(factor.Text,"换算关系"),(UnitTrust)trust.SelectedIndex,source.Text,DateValue(date) ?? throw new ArgumentException("请填写依据日期。"),s.Auth.Require(Permission.EditMasterData).Id,p.ProductId,p.ProductVersionId,p.VariantId,p.PackagingVersionId); s.Units.Save(p with{Relations=p.Relations.Where(x=>x.Id!=e.Id).Append(e).ToArray(),Source=source.Text},p.Version); };
    }
}
public sealed class UnitSettlementForm : EditorForm
{
    public UnitSettlementForm(AppSession s,string order,string item) : base("实际称重与结算", "理论净重不等于实际净重。按件固定结算不会因重量变化改金额；实际重量结算需已有双方约定，金额变化进入订单变更。")
    {
        var net=Input("实际净重（KG）","actualNet","",false,false); var gross=Input("实际毛重（KG）","actualGross","",false,false); var source=Input("称重依据","weightSource","",false,false); var date=DateInput("实际称重日期","weightDate"); var confirm=new CheckBox{Text="已核实实际称重",Name="confirmWeight",AutoSize=true};Field("确认",confirm); var result=FlowUi.Label("",10); Field("处理结果",result);SaveButton.Text="保存称重并核对结算";
        // Settle uses the Id of the measurement just saved; a null RevisionId means the amount
        // stayed fixed.
        ContinueWithoutClosing=()=>{ var m=s.Units.Measure(order,item,PricingUi.Number(net.Text,"净重"),PricingUi.Number(gross.Text,"毛重"),"KG",source.Text,DateValue(date)??throw new ArgumentException("日期未知不能确认为实际称重。"),confirm.Checked); var r=s.Units.Settle(order,item,m.Id,source.Text,confirm.Checked); result.Text=$"结算金额：{r.Amount.After} {r.Currency}；"+(r.RevisionId==null?"固定金额保持不变。":"已提出订单变更，请核对后确认，并按新成交版本建立应收计划。");return true;};
    }
}
