/*
 * Three editor forms for guided quoting. Each builds its fields in the constructor and sets Commit
 * to the action run on save. The sync form shows the order's items and rebases pricing. The buyer
 * form attaches a customer record. The product form prefills model and specification from several
 * sources in priority order, then attaches a new product record or updates the existing reference.
 */
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
/// <summary>
/// Commit uses the workspace revision read when the form opened, not one read at save time.
/// </summary>
public sealed class GuidedPricingSyncForm:EditorForm{public GuidedPricingSyncForm(AppSession s,string order):base("把已确认资料同步到本次成本草稿","客户、数量或产品资料已经更新。确认同步后重新核算；历史报价、成交条件和正式文件保持不变。"){var current=s.Orders.Get(order);var revision=s.Pricing.Workspace(order);Field("当前业务资料",FlowUi.Label(string.Join("\n",current.Items.Select(i=>i.Name+" / "+i.Quantity+" "+i.Unit+" / "+(i.QuantityStatus==InformationStatus.CONFIRMED?"✓ 已确认":"⚠ 待确认"))),10));Field("同步以后",FlowUi.Label("继续核对厂家价格、计价单位、包装和物流费用。同步不会自动确认未知资料。",10));SaveButton.Text="同步成本草稿，继续核算";Commit=()=>s.Pricing.Rebase(order,revision.Revision); }}
/// <summary>
/// Text is stored exactly as typed, with the English name and address under their own field keys;
/// blank values are not rejected.
/// </summary>
public sealed class GuidedBuyerForm:EditorForm{public GuidedBuyerForm(AppSession s,string order):base("这份报价发给谁？","英文名称和地址引用客户确认资料，不自动翻译。客户身份补齐后需同步报价草稿，旧版本保持不变。"){var name=Input("客户 / 公司名称","guidedBuyerName");var english=Input("客户英文名称","guidedBuyerEnglish");var address=Input("客户英文地址","guidedBuyerAddress",multiline:true);Commit=()=>new GuidedWorkflowCoordinator(s).AttachBuyer(order,new(){Kind="customer",Name=name.Text,Fields=new(){["EnglishName"]=english.Text,["EnglishAddress"]=address.Text}});}}
public sealed class GuidedProductForm:EditorForm{public GuidedProductForm(AppSession s,string order,string item):base("把本次产品整理成可引用资料","这是产品资料，不代表客户已经接受型号或规格。客户要求仍单独保留；请使用已核实的英文名称。"){var current=s.Orders.Get(order).Items.Single(i=>i.Id==item);
 // The form name combines the item id with its product version id, or "new" when there is none.
 Name="guided-product:"+item+":"+(current.ProductVersionId??"new");
 var original=current.ProductId==null?null:s.Masters.Get(current.ProductId);
 var known=s.Matching.Current(order,item)?.Fields;
 // Only the item's last catalog selection counts. Single throws unless exactly one history entry
 // has the selected version.
 var selection=s.SupplierCatalog.Selections(order).LastOrDefault(x=>x.ItemId==item);var catalog=selection==null?null:s.SupplierCatalog.History(selection.CatalogId).Single(v=>v.Version==selection.CatalogVersion);
 // Repeated entries for one offer id collapse to the last one in list order.
 var proposals=s.Matching.Offers(order).Where(o=>o.ItemId==item).GroupBy(o=>o.Id).Select(g=>g.Last()).ToArray();
 var purchaseSources=s.Pricing.Workspace(order).Input.Costs.Where(c=>c.ItemId==item&&c.Category=="purchase"&&c.Included).Select(c=>c.Source).ToArray();
 var candidates=proposals.Where(o=>o.PriceId!=null&&purchaseSources.Contains("厂家报价证据 "+o.PriceId)).ToArray();
 // The chosen offer is the single offer whose price id appears as an included purchase cost
 // source. Example: two offers with one referenced gives that one. With no reference, a lone offer
 // is used, and two unreferenced offers give null.
 var selectedOffer=candidates.Length==1?candidates[0]:candidates.Length==0&&proposals.Length==1?proposals[0]:null;
 // Priority runs from matching requirements, to the product snapshot, to the chosen offer, to the
 // catalog (for Model and Specifications only). A level with conflicting values returns empty
 // instead of falling through: requirements "A1" and "A2" give "" even when the snapshot has a
 // value.
 string value(string key){var requirement=Known(known,key);if(requirement.Length>0)return requirement.Length==1?requirement[0]:"";var snapshot=current.ProductSnapshot?.Fields.GetValueOrDefault(key);if(!string.IsNullOrWhiteSpace(snapshot))return snapshot;var offered=Known(selectedOffer?.Fields,key);if(offered.Length>0)return offered.Length==1?offered[0]:"";return (key switch{"Model"=>catalog?.Product.Sku,"Specifications"=>catalog?.Product.Specification,_=>null})??"";}
 // The scope link appears only for multi-item orders, and it opens the pricing route after the
 // selection form returns OK. Commit rejects a blank source, copies the original fields before
 // overwriting keys, and appends the source to Notes. It attaches a product when none is linked
 // and updates the reference otherwise.
 var name=Input("产品中文名称","guidedProductName",current.Name);var english=Input("已核实的英文名称","guidedProductEnglish",current.ProductSnapshot?.Fields.GetValueOrDefault("EnglishName")??"");if(s.Orders.Get(order).Items.Length>1){var scope=new LinkLabel{Name="guidedProductQuoteScope",Text="这个产品稍后准备，选择本次先报价的产品",AutoSize=true};Field("本次范围",scope);ShowWithQuestion(scope,name);scope.LinkClicked+=(_,_)=>{using var f=new QuotationLineSelectionForm(s,order);if(WorkspaceAdapter.ShowWorkspace(f,this)==DialogResult.OK)WorkspaceAdapter.Find(this)?.OpenRoute("pricing");};}var model=Input("本次产品型号","guidedProductModel",value("Model"));var spec=Input("型号的规格说明","guidedProductSpecification",value("Specifications"),true);if(selectedOffer!=null){var reuse=new LinkLabel{Name="guidedProductReuseOffer",Text="重新带入本次厂家方案的型号和规格",AutoSize=true};Field("已有资料",reuse);ShowWithQuestion(reuse,model);reuse.LinkClicked+=(_,_)=>{model.Text=value("Model");spec.Text=value("Specifications");};}var source=Input("补充说明（可空）","guidedProductSource",(selectedOffer==null?"":"厂家方案 "+selectedOffer.Id+" V"+selectedOffer.Version+"；"+selectedOffer.Source+"；")+(catalog==null?ManualEntrySource.Record(s,"人工录入"):"厂家资料库 "+catalog.Id+" V"+catalog.Version+"；"+catalog.Source+"；"+ManualEntrySource.Record(s,"人工录入")));UseExistingValue(source);Commit=()=>{if(string.IsNullOrWhiteSpace(source.Text))throw new ArgumentException("请记录资料来源。");var product=(original??new MasterRecord{Kind="product"})with{Name=name.Text,Fields=new(original?.Fields??new Dictionary<string,string>()){["EnglishName"]=english.Text,["Model"]=model.Text,["Specifications"]=spec.Text,["Unit"]=current.Unit,["Notes"]=original?.Value("Notes")+"；业务产品资料来源："+source.Text }};var amend=new GuidedWorkflowCoordinator(s);if(original==null)amend.AttachProduct(order,item,product);else amend.UpdateProductReference(order,item,product);};}
 /// <summary>
 /// Returns distinct non-blank values, or an empty array when the dictionary or key is missing.
 /// </summary>
 static string[] Known(IReadOnlyDictionary<string,RequirementEvidence[]>? values,string key)=>values?.GetValueOrDefault(key)?.Select(x=>x.Value).Where(v=>!string.IsNullOrWhiteSpace(v)).Distinct().ToArray()??[];}
