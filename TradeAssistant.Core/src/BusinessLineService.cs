/*
 * Edits the product lines of a business order: adding and removing items, turning supplier-catalog
 * versions into items, choosing which items enter the pricing draft, building supplier offers from
 * catalog entries and applying one packing requirement to several items. Each public method holds
 * session.Gate and requires EditOrders before reading anything. Multi-step writes run inside
 * session.Db.Compose. Order updates pass the revision just read.
 */
namespace TradeAssistant.Core;

public sealed class BusinessLineService
{
    private readonly AppSession session;
    public BusinessLineService(AppSession session) => this.session = session;
    /// <summary>
    /// Copies the order's header fields unchanged and swaps in the given items, so Add and Remove
    /// alter only the item list.
    /// </summary>
    private static OrderDraft Draft(BusinessOrder o, OrderItem[] items) => new() { CustomerId = o.CustomerId, Country = o.Country, Progress = o.Progress, Fields = o.Fields, Items = items };
    /// <summary>
    /// Appends the new item at the end. AddCatalogCandidates takes Items.Last() from the result to
    /// find it, and it calls this while already holding the gate, which works because lock is
    /// reentrant on the same thread.
    /// </summary>
    public BusinessOrder Add(string order, string name, decimal? quantity, string unit, InformationStatus state = InformationStatus.UNKNOWN) { lock (session.Gate) { session.Auth.Require(Permission.EditOrders); var c = session.Orders.Get(order); return session.Orders.Update(order, c.Revision, Draft(c, [.. c.Items, new OrderItem { Name = name, Quantity = quantity, Unit = unit, QuantityStatus = state }])); } }
    /// <summary>
    /// The update and the audit entry carrying the reason are composed together. An unknown item id
    /// or a blank reason throws before any write.
    /// </summary>
    public BusinessOrder Remove(string order, string item, string reason) { lock (session.Gate) { var actor = session.Auth.Require(Permission.EditOrders); var o = session.Orders.Get(order); if (!o.Items.Any(i => i.Id == item) || string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("请选择产品并说明不再报价的原因。"); return session.Db.Compose(() => { var r = session.Orders.Update(order, o.Revision, Draft(o, [.. o.Items.Where(i => i.Id != item)])); session.Audit.Append(actor, "从当前业务移除产品；历史快照保留", item, order, reason); return r; }); } }
    /// <summary>
    /// Takes 1 to 50 distinct (Id, Version) pairs. A pair already selected for this order whose
    /// item still exists is returned as it stands, so calling again with ("A", 2) adds no second
    /// item. Otherwise that exact version must exist, because Single throws if it does not. It is
    /// then added as a "Name / Sku" item with no quantity and recorded as a selection.
    /// </summary>
    public CatalogSelection[] AddCatalogCandidates(string order, (string Id, int Version)[] selected)
    { lock (session.Gate) { session.Auth.Require(Permission.EditOrders); if (selected.Length is < 1 or > 50 || selected.Distinct().Count() != selected.Length) throw new ArgumentException("一次请选择1～50个不同产品。"); return session.Db.Compose(() => { var results = new List<CatalogSelection>(); foreach (var pick in selected) { var existing = session.SupplierCatalog.Selections(order).FirstOrDefault(x => x.CatalogId == pick.Id && x.CatalogVersion == pick.Version && session.Orders.Get(order).Items.Any(i => i.Id == x.ItemId)); if (existing is not null) { results.Add(existing); continue; } var catalog = session.SupplierCatalog.History(pick.Id).Single(x => x.Version == pick.Version); var item = Add(order, catalog.Product.Name + " / " + catalog.Product.Sku, null, catalog.Product.Unit).Items.Last(); results.Add(session.SupplierCatalog.Select(order, item.Id, pick.Id, pick.Version)); } return results.ToArray(); }); } }
    public PricingWorkspace SelectQuotationLines(string order, string[] ids)
    {
        // Rebases the workspace if the order's fingerprint changed, and again if an id has no
        // product entry. Products, costs and precision profiles are merged from their selected and
        // unselected lists, then split by ids. With items a and b and ids [b], b stays selected
        // and a moves to the unselected lists. Costs with a null ItemId always stay selected. If
        // Precision is null it stays null.
        lock (session.Gate) { session.Auth.Require(Permission.EditOrders); var o = session.Orders.Get(order); if (ids.Length == 0 || ids.Distinct().Count() != ids.Length || ids.Any(id => !o.Items.Any(i => i.Id == id))) throw new ArgumentException("请选择当前业务中的产品。"); var workspace = session.Pricing.Workspace(order); if (workspace.OrderFingerprint != PricingService.Fingerprint(o)) workspace = session.Pricing.Rebase(order, workspace.Revision); var allProducts = workspace.Input.Products.Concat(workspace.Input.UnselectedProducts ?? []).DistinctBy(p => p.ItemId).ToArray(); if (ids.Any(id => !allProducts.Any(p => p.ItemId == id))) { workspace = session.Pricing.Rebase(order, workspace.Revision); allProducts = workspace.Input.Products; } var allCosts = workspace.Input.Costs.Concat(workspace.Input.UnselectedCosts ?? []).DistinctBy(c => c.Id).ToArray(); var profiles = (workspace.Input.Precision?.Profiles ?? []).Concat(workspace.Input.UnselectedProfiles ?? []).DistinctBy(p => p.ItemId).ToArray(); var costs = allCosts.Where(c => c.ItemId is null || ids.Contains(c.ItemId)).ToArray(); return session.Pricing.SaveDraft(order, workspace.Revision, workspace.Input with { SelectedItemIds = ids, Products = allProducts.Where(p => ids.Contains(p.ItemId)).ToArray(), Costs = costs, UnselectedProducts = allProducts.Where(p => !ids.Contains(p.ItemId)).ToArray(), UnselectedCosts = allCosts.Where(c => c.ItemId is not null && !ids.Contains(c.ItemId)).ToArray(), UnselectedProfiles = profiles.Where(p => !ids.Contains(p.ItemId)).ToArray(), Precision = workspace.Input.Precision is null ? null : workspace.Input.Precision with { Profiles = profiles.Where(p => ids.Contains(p.ItemId)).ToArray() } }); }
    }
    /// <summary>
    /// Returns an earlier offer with the same item, supplier and source text instead of creating
    /// another one. A new requirement keeps only the Quantity candidate. Empty catalog values add
    /// no evidence field.
    /// </summary>
    public SupplyProposal PrepareCatalogOffer(string order, string selectionId) { lock (session.Gate) { var actor = session.Auth.Require(Permission.EditOrders); var selected = session.SupplierCatalog.Selections(order).Single(x => x.Id == selectionId); var catalog = session.SupplierCatalog.History(selected.CatalogId).Single(x => x.Version == selected.CatalogVersion); var source = "厂家资料库 " + catalog.Id + " V" + catalog.Version + "；" + catalog.Source; var existingOffer = session.Matching.Offers(order).LastOrDefault(o => o.ItemId == selected.ItemId && o.SupplierId == catalog.SupplierId && o.Source == source); if (existingOffer is not null) return existingOffer; return session.Db.Compose(() => { var requirement = session.Matching.Current(order, selected.ItemId) ?? session.Matching.SaveRequirement(order, selected.ItemId, session.Matching.ExistingCandidates(order, selected.ItemId).Where(x => x.Key == "Quantity").ToDictionary(x => x.Key, x => x.Value), "从厂家目录选择的备选产品，客户尚未明确要求或接受；业务已有数量保留原待核对状态"); var fields = new Dictionary<string, RequirementEvidence[]>(); void Reference(string key, string value) { if (value.Length > 0) fields[key] = [new RequirementEvidence(value, "", source, RequirementSourceKind.Manual)]; } Reference("Model", catalog.Product.Sku); Reference("Specifications", catalog.Product.Specification); Reference("Material", catalog.Product.Material); Reference("Packing", catalog.Product.Packing); Reference("Delivery", catalog.Product.LeadTime); return session.Matching.SaveOffer(new SupplyProposal("", 0, order, selected.ItemId, catalog.SupplierId, requirement.Id, fields, null, catalog.Product.Moq, catalog.Product.Unit, [], new(), [], source, actor.Id, DateTime.UtcNow.ToString("O")), 0); }); } }
    /// <summary>
    /// Replaces just the Packing evidence of each item's current requirement and keeps its other
    /// fields. It passes the prior requirement id, which is null when there is none.
    /// </summary>
    public void ApplyCustomerPacking(string order, string[] items, string packing, bool confirmed, string source) { lock (session.Gate) { session.Auth.Require(Permission.EditOrders); var o = session.Orders.Get(order); if (items.Length == 0 || items.Distinct().Count() != items.Length || items.Any(i => !o.Items.Any(x => x.Id == i)) || string.IsNullOrWhiteSpace(packing) || string.IsNullOrWhiteSpace(source)) throw new ArgumentException("请选产品并填写共同包装要求。"); session.Db.Compose(() => { foreach (var item in items) { var r = session.Matching.Current(order, item); var fields = (r?.Fields ?? []).ToDictionary(x => x.Key, x => x.Value); fields["Packing"] = [new RequirementEvidence(packing, "", source, RequirementSourceKind.Manual, confirmed)]; session.Matching.SaveRequirement(order, item, fields, "用户对所选产品应用共同包装要求", r?.Id); } return 0; }); } }
}
