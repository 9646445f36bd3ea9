/*
 * Edits one order item's unit roles: purchase, sales and settlement units each with a pricing
 * base, plus packaging, weight, volume and logistics units and an optional actual-net-weight
 * settlement price. Initial values come from the item's last saved unit profile, or from legacy
 * roles when none exists. Commit builds a new roles record from the selections and saves it
 * against the old profile's version.
 */
using System.Windows.Forms;
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
public sealed class UnitRoleForm:EditorForm
{
public UnitRoleForm(AppSession s,string order,string itemId):base("确认单位角色","包装单位不会自动当成计价单位。成交后保存将提出订单变更，需再核对确认。"){
// The last matching History entry for this item supplies prior values. Without one, Legacy roles
// fill the fields and the fields taken from old use defaults.
var item=s.Orders.Get(order).Items.Single(i=>i.Id==itemId);var old=s.Units.History(order).LastOrDefault(p=>p.ItemId==itemId);var roles=old?.Roles??s.Units.Legacy(order,itemId);var units=s.Units.Registry().Units;
Field("基础数量",FlowUi.Label($"{item.Quantity} {item.Unit}（保留）",10));
// Each drop-down lists registry units in registry order, so SelectedIndex maps back into units.
// First throws if a stored unit code is missing from the registry.
var purchase=Choice("采购计价单位","purchaseUnit",units.Select(u=>u.Display).ToArray(),units.First(u=>u.Code==roles.Purchase.Unit).Display);var purchasePer=Input("采购计价基数","purchasePer",roles.Purchase.Per.ToString(),false,false);
var sales=Choice("销售计价单位","salesUnit",units.Select(u=>u.Display).ToArray(),units.First(u=>u.Code==roles.Sales.Unit).Display);var salesPer=Input("销售计价基数","salesPer",roles.Sales.Per.ToString(),false,false);
var settlement=Choice("合同结算单位","settlementUnit",units.Select(u=>u.Display).ToArray(),units.First(u=>u.Code==roles.Settlement.Unit).Display);var settlementPer=Input("结算计价基数","settlementPer",roles.Settlement.Per.ToString(),false,false);
var packing=Choice("包装单位","packagingUnit",units.Select(u=>u.Display).ToArray(),units.First(u=>u.Code==roles.Packaging).Display);var weight=Choice("重量单位","weightUnit",units.Select(u=>u.Display).ToArray(),units.First(u=>u.Code==roles.Weight).Display);var volume=Choice("体积单位","volumeUnit",units.Select(u=>u.Display).ToArray(),units.First(u=>u.Code==roles.Volume).Display);var logistics=Choice("运输统计单位","logisticsUnit",units.Select(u=>u.Display).ToArray(),units.First(u=>u.Code==roles.Logistics).Display);
// A blank price saves as null rather than zero.
var actual=new CheckBox{Name="actualWeightSettlement",Text="双方约定按实际净重结算",Checked=old?.ActualWeightSettlement??false,AutoSize=true};Field("结算约定",actual);var price=Input("实际重量结算单价","settlementPrice",old?.SettlementPrice?.ToString()??"",false,false);var source=Input("双方确认 / 设置依据","unitSource",old?.Source??"",false,false);
// Base quantity is kept unchanged. With no prior profile, an empty Id and version 0 go to Save.
// Relations, variant, packaging version and Experience carry over from the old profile.
Commit=()=>{var r=new UnitRoles(roles.BaseQuantity,new(units[purchase.SelectedIndex].Code,PricingUi.Number(purchasePer.Text,"基数")),new(units[sales.SelectedIndex].Code,PricingUi.Number(salesPer.Text,"基数")),new(units[settlement.SelectedIndex].Code,PricingUi.Number(settlementPer.Text,"基数")),units[packing.SelectedIndex].Code,units[weight.SelectedIndex].Code,units[volume.SelectedIndex].Code,units[logistics.SelectedIndex].Code);s.Units.Save(new(old?.Id??"",old?.Version??0,order,itemId,item.ProductId??"",item.ProductVersionId??"",r,old?.Relations??[],source.Text,"","",null,old?.VariantId,old?.PackagingVersionId,actual.Checked,(string.IsNullOrWhiteSpace(price.Text)?null:PricingUi.Number(price.Text,"结算单价")),""){Experience=old?.Experience},old?.Version??0);};
}
}
