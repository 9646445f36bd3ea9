/*
 * Drives the application services end to end against one AppSession supplied by the TestSession
 * class fixture, so every test shares the same store and keeps its records apart with a random
 * suffix. Small helpers build inputs the way the forms do: inquiries through
 * GuidedWorkflowCoordinator, master records through Masters.Save, and catalog workbooks written
 * with ClosedXML and then read, mapped and previewed through CatalogExcel and SupplierCatalog.
 * Each test is a chain of calls in which later steps pass on the ids and revisions returned by
 * earlier ones. The tests check both the results and the messages of the exceptions raised on bad
 * input.
 */
using ClosedXML.Excel;
using TradeAssistant.Core;
using TradeAssistant.Desktop;

namespace TradeAssistant.Tests;

// Business list, new inquiry, current task, to-dos, master data, product models and the supplier catalog,
// through the services the workspace forms call, in the order they call them.
public sealed class BusinessTests(TestSession t) : IClassFixture<TestSession>
{
    /// <summary>
    /// Because the session is shared by all tests in the class, data written by one test stays
    /// visible to the others, so searches filter on a per-test suffix or a freshly created
    /// supplier.
    /// </summary>
    readonly AppSession s = t.S;
    /// <summary>
    /// Takes the first six hex characters of a new Guid in "N" format (32 hex digits, no hyphens),
    /// for example "3f9a1c", to make names and file names unique within the shared session.
    /// </summary>
    static string U() => Guid.NewGuid().ToString("N")[..6];
    // GuidedInquiryForm: an approximate quantity is kept, an empty one stays unknown.
    static OrderItem Line(string name, decimal? quantity) => new() { Name = name, Quantity = quantity, Unit = "PCS", QuantityStatus = quantity is null ? InformationStatus.UNKNOWN : InformationStatus.CONFIRMED };
    /// <summary>
    /// Every inquiry has the given product at quantity 500 as its first line, followed by any extra
    /// lines, with Progress set to the second FlowLabels.Progress entry. The message is passed
    /// separately, and the new-inquiry test shows it is stored as a customer message.
    /// </summary>
    BusinessOrder Inquiry(string product, bool test = false, string country = "Germany", string message = "", params OrderItem[] more) =>
        new GuidedWorkflowCoordinator(s).CreateInquiry(new OrderDraft { IsTest = test, Country = country, Progress = FlowLabels.Progress[1], Items = [Line(product, 500), .. more] }, message);
    /// <summary>
    /// ToDictionary throws on a repeated key, so each field key may appear only once per call. The
    /// returned record carries the id and revision that later edits must start from.
    /// </summary>
    MasterRecord Master(string kind, string name, params (string Key, string Value)[] fields) => s.Masters.Save(new MasterRecord { Kind = kind, Name = name, Fields = fields.ToDictionary(f => f.Key, f => f.Value) });
    string Xlsx(params object[][] rows)
    {
        // A1 holds a title and row 2 stays empty, so the header lands on row 3 and data starts on
        // row 4. The import test relies on this when it expects HeaderRow 3 and preview rows 4, 5
        // and 6.
        using var book = new XLWorkbook(); var sheet = book.Worksheets.Add("目录"); sheet.Cell(1, 1).Value = "宁波杯业 产品目录";
        // Decimal and int values stay numeric and anything else is written as text, so a price
        // given as "二十" becomes a text cell that the mapping reports as not a number.
        for (var r = 0; r < rows.Length; r++) for (var c = 0; c < rows[r].Length; c++) sheet.Cell(3 + r, c + 1).Value = rows[r][c] switch { decimal d => d, int i => i, var v => v.ToString() };
        // Each workbook gets a unique name under the fixture's Root folder, so a second call in
        // the same test never overwrites an earlier file.
        var path = Path.Combine(t.Root, "catalog-" + U() + ".xlsx"); book.SaveAs(path); return path;
    }
    /// <summary>
    /// Columns follow the order in which the test rows supply their values: model, name,
    /// specification, material, unit, price, currency and minimum order quantity.
    /// </summary>
    static readonly object[] Header = ["型号", "产品名称", "规格", "材质", "单位", "单价", "币种", "起订量"];
    // CatalogImportForm: read, suggested mapping, map with the default currency, preview with the evidence.
    CatalogImportPreview Preview(string supplier, string path, string[]? reviewed = null)
    {
        // Only the first sheet is used. Suggest proposes a column mapping from its header, and Map
        // applies it with CNY as the default currency, which is why the CP-01 row with an empty
        // currency previews as CNY.
        var book = CatalogExcel.Read(path); var sheet = book.Sheets[0]; var mapping = CatalogExcel.Suggest(sheet); var mapped = CatalogExcel.Map(sheet, mapping, "CNY", "");
        // The helper fails the test on any mapping error, so only fully valid files go through it;
        // files with bad rows call Map and Preview directly.
        Assert.Empty(mapped.Errors);
        // The workbook hash and the evidence travel with the preview. The reviewed list names SKUs
        // that were checked by hand, which a changed specification needs before it can be
        // imported.
        return s.SupplierCatalog.Preview(supplier, mapped.Products, "Excel：" + Path.GetFileName(path), book.Hash, reviewed, new CatalogImportEvidence(sheet, mapping, "CNY", ""));
    }

    [Fact]
    public void FindAndResumeBusiness()
    {
        var u = U();
        // Both inquiries use the same product name, so a search by the suffix can tell them apart
        // only through the test flag.
        var formal = Inquiry("蓝牙音箱" + u, country: "Kenya"); var test = Inquiry("蓝牙音箱" + u, test: true);
        // Home: 正式业务 / TEST filter, then search by product, number or country (any case).
        Assert.Equal([formal.Id], s.Orders.Search(u, false).Select(o => o.Id));
        // With the flag set to true, only the test order is returned.
        Assert.Equal([test.Id], s.Orders.Search(u, true).Select(o => o.Id));
        // A lowercase country still finds the order whose country was given as "Kenya".
        Assert.Contains(s.Orders.Search("kenya", false), o => o.Id == formal.Id);
        // A lowercased order number with a null flag still finds the formal order.
        Assert.Equal([formal.Id], s.Orders.Search(formal.Number.ToLowerInvariant(), null).Select(o => o.Id));
        // Beta.Label gives an empty prefix for a formal order and "TEST · " for a test order.
        Assert.Equal(("", "TEST · "), (s.Beta.Label(formal.Id), s.Beta.Label(test.Id)));
        // 继续所选业务 opens the order at the task the presenter gives: a fresh inquiry asks what the customer wants.
        var choice = new WorkspacePresenter(s).Current(formal.Id);
        // A fresh inquiry resolves to stage 1, with both the route key and the node id equal to
        // "needs".
        Assert.Equal((1, "needs", "needs"), (choice.Stage, choice.RouteKey, choice.NodeId));
    }

    [Fact]
    public void NewInquiryCreatesOrderWithLines()
    {
        var order = Inquiry("不锈钢水杯", message: "Hello, we need 500 stainless steel cups, 500ml, for Germany.", more: [Line("保温杯", 200), Line("杯盖", null)]);
        // An order number is EXP-, four digits, a hyphen and six digits.
        Assert.Matches(@"^EXP-\d{4}-\d{6}$", order.Number);
        // Lines keep the draft's item order, and a null quantity prints as an empty segment,
        // giving "杯盖//UNKNOWN".
        Assert.Equal(["不锈钢水杯/500/CONFIRMED", "保温杯/200/CONFIRMED", "杯盖//UNKNOWN"], order.Items.Select(i => $"{i.Name}/{i.Quantity}/{i.QuantityStatus}"));
        // The new order is a Draft. Its order-level Quantity field stays UNKNOWN even though two
        // lines have confirmed quantities, while Country, taken from the draft, is CONFIRMED.
        Assert.Equal((OrderStatus.Draft, InformationStatus.UNKNOWN, InformationStatus.CONFIRMED), (order.Status, order.Fields["Quantity"].Status, order.Fields["Country"].Status));
        // The customer's wording is kept as the first message of the order.
        Assert.Equal(MessageRole.Customer, s.SmartAssist.Messages(order.Id).Single().Role);
        // Right after creation, the "needs" node is AVAILABLE.
        Assert.Equal(NodeStatus.AVAILABLE, s.Orders.Nodes(order.Id).Single(n => n.Definition.NodeId == "needs").Status);
    }

    [Fact]
    public void CurrentTaskFollowsFlowAndMovesOn()
    {
        var order = Inquiry("木质托盘"); var presenter = new WorkspacePresenter(s);
        // Before any work is done, the recommendation is the "needs" node.
        Assert.Equal("needs", s.Orders.Recommend(order.Id).Node!.Definition.NodeId);
        // 款式或要求 (BeginnerRequirementForm): a customer requirement is saved and the page is marked done.
        var item = order.Items[0].Id;
        // ExistingCandidates returns the requirement fields already known for the line, keyed by
        // field name; only the Model entry is replaced before saving.
        var fields = s.Matching.ExistingCandidates(order.Id, item).ToDictionary(x => x.Key, x => x.Value);
        fields["Model"] = [new RequirementEvidence("TP-1200", "", "Manual Entry / 人工录入", RequirementSourceKind.Manual, true)];
        s.Matching.SaveRequirement(order.Id, item, fields, "Manual Entry / 人工录入", null, referenceMaterials: []);
        // The completion flag is stored as session state under a key that includes the order id.
        // With it set, the presenter reports stage 2, sourcing.
        s.SaveState("beginner-needs-complete:" + order.Id, "yes");
        Assert.Equal((2, "sourcing"), (presenter.Current(order.Id).Stage, presenter.Current(order.Id).RouteKey));
        // The step itself (CurrentTaskForm): start and complete; the recommendation moves to the next node.
        var needs = s.Orders.Start(order.Id, "needs", s.Orders.Nodes(order.Id).Single(n => n.Definition.NodeId == "needs").Revision);
        // Complete is given the revision returned by Start, so it acts on the node as Start left
        // it.
        s.Orders.Complete(order.Id, "needs", needs.Revision);
        var nodes = s.Orders.Nodes(order.Id).ToDictionary(n => n.Definition.NodeId, n => n.Status);
        // Completing "needs" makes "requirements" available, yet the recommendation moves on to
        // "contact", and the order leaves Draft for Active.
        Assert.Equal((NodeStatus.COMPLETE, NodeStatus.AVAILABLE), (nodes["needs"], nodes["requirements"]));
        Assert.Equal("contact", s.Orders.Recommend(order.Id).Node!.Definition.NodeId);
        Assert.Equal(OrderStatus.Active, s.Orders.Get(order.Id).Status);
    }

    [Fact]
    public void FlowDefinitionAgreesWithWorkspaceStages()
    {
        var nodes = OrderService.DefaultDefinition().Nodes;
        // Every node lands on a workspace stage that has pages, and the stages follow the flow's own order.
        Assert.All(nodes, n => Assert.Contains(WorkspaceCatalog.Routes, r => r.Stage == WorkspaceCatalog.StageOf(n.NodeId)));
        // Nodes are sorted by stage, then by descending priority, and mapped to workspace stages.
        // That sequence must already be non-decreasing: [1,1,2,3] passes, but [1,3,2] fails.
        var ordered = nodes.OrderBy(n => n.Stage).ThenByDescending(n => n.Priority).Select(n => WorkspaceCatalog.StageOf(n.NodeId)).ToArray();
        Assert.Equal(ordered.OrderBy(x => x), ordered);
        // The workspace routes must cover exactly stages 1 through 10, each at least once.
        Assert.Equal(Enumerable.Range(1, 10), WorkspaceCatalog.Routes.Select(r => r.Stage).Distinct().OrderBy(x => x));
    }

    [Fact]
    public void TodosListEditCompleteWaitAndFollowUp()
    {
        var order = Inquiry("玻璃花瓶").Id;
        // TodoCenterForm → NewTodoForm ×2.
        var logo = s.Orders.CreateTodo(order, "needs", "确认客户Logo文件", "客户会发AI格式");
        var mark = s.Orders.CreateTodo(order, "confirmation_ready", "确认唛头要求", "", "customer");
        // Both new to-dos fall in the 现在需要处理 category.
        Assert.Equal(["现在需要处理", "现在需要处理"], new[] { logo, mark }.Select(x => s.Orders.TodoCategory(x)));
        // TodoEditorForm: wait with a follow-up date, complete the other.
        var waiting = s.Orders.EditTodo(logo.Id, logo.Revision, null, null, DateOnly.FromDateTime(DateTime.Today.AddDays(5)), 3, TodoStatus.Waiting, "等客户发文件");
        s.Orders.EditTodo(mark.Id, mark.Revision, null, null, null, 0, TodoStatus.Complete, "中性唛头");
        Assert.Equal(("正在等待", "已结束 / 暂停"), (s.Orders.TodoCategory(waiting), s.Orders.TodoCategory(s.Orders.Todos(order).Single(x => x.Id == mark.Id))));
        // GuidedTodosForm → ReplyFollowUpForm: the reply answered nothing, so both questions go into a new round.
        var question = s.SmartAssist.Ask(order, MessageRole.Customer, "Tom", "needs", [("Color", "请确认颜色"), ("Packing", "请确认包装方式")]);
        Assert.True(s.Communication.Progress(order, question.Id).Waiting);
        // The reply is linked to the question round by passing the round's id.
        s.Communication.Intake(order, MessageRole.Customer, "Tom", "Thanks, we will check and reply later.", null, question.Id);
        // Reconciling runs before progress is read, so the reply is matched against the round's
        // questions.
        s.Communication.ReconcileReplies(order);
        var progress = s.Communication.Progress(order, question.Id);
        // The reply counts as received but answers neither question: none needs review, and both
        // remain unanswered.
        Assert.Equal((true, 0, 2), (progress.Received, progress.ToReview.Length, progress.Unanswered.Length));
        // Following up with true produces new question rounds that carry the two unanswered
        // questions, and each of those rounds is waiting again.
        var next = s.Communication.FollowUp(order, question.Id, true);
        Assert.All(next, q => Assert.True(s.Communication.Progress(order, q.Id).Waiting));
        Assert.Equal(2, next.SelectMany(q => q.Questions).Count());
        // The to-dos behind the unanswered questions are cancelled. They are found through the ids
        // in the progress read before the follow-up.
        Assert.All(progress.Unanswered, x => Assert.Equal(TodoStatus.Cancelled, s.Orders.Todos(order).Single(y => y.Id == x.Id).Status));
        // A second follow-up for the same round returns the same rounds instead of creating new
        // ones.
        Assert.Equal(next.Select(q => q.Id), s.Communication.FollowUp(order, question.Id, true).Select(q => q.Id));
    }

    [Fact]
    public void CustomersProductsSuppliersAndPrices()
    {
        var u = U();
        // MasterEditForm: add, edit (new version), search, disable.
        var customer = Master("customer", "Müller Haushaltswaren " + u);
        // Saving a copy with changed Fields produces revision 2 and a second stored version.
        var edited = s.Masters.Save(customer with { Fields = new() { ["EnglishName"] = "Mueller Housewares", ["Country"] = "Germany" } });
        Assert.Equal((2, 2), (edited.Revision, s.Masters.Versions(customer.Id).Count));
        // Versions lists the newest version first, because index 0 holds the edited EnglishName.
        Assert.Equal("Mueller Housewares", s.Masters.Versions(customer.Id)[0].Data.Value("EnglishName"));
        // Search matches the name case-insensitively, including the ü.
        Assert.Equal([customer.Id], s.Masters.Search("customer", "müller haushaltswaren " + u).Select(x => x.Id));
        // A near-identical name goes to DuplicateReviewForm first.
        Assert.Contains(Assert.Throws<DuplicateCustomerException>(() => Master("customer", "Muller Haushaltswaren " + u)).Candidates, c => c.Id == customer.Id);
        // The disable starts from the edited record, which carries the latest revision.
        var disabled = s.Masters.Save(edited with { Enabled = false }, true);
        // A new order for a disabled customer is refused.
        Assert.Contains("启用的客户", Assert.Throws<ArgumentException>(() => s.Orders.Create(new OrderDraft { CustomerId = disabled.Id, Items = [Line("杯", 1)] })).Message);
        // DefinitionForm, product with category, two suppliers, PriceForm twice.
        s.Masters.AddDefinition(false, "杯具" + u);
        var product = Master("product", "不锈钢水杯" + u, ("Category", "杯具" + u), ("Weight", "0.35"), ("Model", "AB-100"));
        var ningbo = Master("supplier", "宁波杯业" + u, ("Email", "sales@nbcup.example")); var yiwu = Master("supplier", "义乌包装厂" + u);
        var price = s.Masters.AddPrice(product.Id, ningbo.Id, 12.5m, " cny", DateOnly.FromDateTime(DateTime.Today), 1000, "25天", "");
        s.Masters.AddPrice(product.Id, yiwu.Id, 13m, "USD", DateOnly.FromDateTime(DateTime.Today), 0, "", "");
        // The currency " cny" is stored as CNY, and the price records the id of the product's
        // newest version.
        Assert.Equal(("CNY", s.Masters.Versions(product.Id)[0].Id), (price.Currency, price.ProductVersionId));
        // Listing by product id returns both suppliers' prices.
        Assert.Equal(2, s.Masters.Prices(product.Id).Count);
        // Listing by the supplier's id returns only that supplier's price.
        Assert.Equal([price.Id], s.Masters.Prices(ningbo.Id).Select(p => p.Id));
    }

    [Fact]
    public void ProductModelsSpecFieldsAndPacking()
    {
        var u = U(); var product = Master("product", "保温杯" + u).Id; var supplier = Master("supplier", "宁波杯业" + u).Id;
        var general = s.ProductSpecs.Schemas().Single(x => x.Id == "general");
        // ProductVariantForm → CustomSpecFieldForm: a company field for this product becomes its own template.
        var custom = s.ProductSpecs.AddField(general.Id, general.Version, new SpecField { Id = "company.logo_position", Chinese = "Logo位置", English = "Logo position", Source = "客户要求", Help = "客户要求" }, product);
        // Adding a field with a product id creates a template with the id "company." plus the
        // product id, at version 1, holding the general fields plus the new one.
        Assert.Equal(("company." + product, 1, product, general.Fields.Length + 1), (custom.Id, custom.Version, custom.ProductId, custom.Fields.Length));
        // → VariantFieldsForm for two models, one saved twice.
        var silver = s.ProductSpecs.CreateVariant(product, "500ml 银色"); var black = s.ProductSpecs.CreateVariant(product, "750ml 黑色");
        SpecValue Candidate(string v) => new(v, "", SpecConfidence.Candidate, "厂家目录", SpecStage.BeforeQuote);
        // SaveVersion takes the model's current version, 0 for a first save, and returns the new
        // version, whose number feeds the next save.
        var v1 = s.ProductSpecs.SaveVersion(silver.Id, 0, custom.Id, custom.Version, new() { ["color"] = Candidate("银色"), ["company.logo_position"] = Candidate("杯身正面") });
        // The second save drops logo_position and adds model. The history keeps versions 1 and 2,
        // and the last one holds VB-500S.
        s.ProductSpecs.SaveVersion(silver.Id, v1.Version, custom.Id, custom.Version, new() { ["color"] = Candidate("银色"), ["model"] = Candidate("VB-500S") });
        // The black model is saved against the general template, not the custom one.
        s.ProductSpecs.SaveVersion(black.Id, 0, general.Id, general.Version, new() { ["color"] = Candidate("黑色") });
        Assert.Equal([1, 2], s.ProductSpecs.Versions(silver.Id).Select(x => x.Version));
        Assert.Equal("VB-500S", s.ProductSpecs.Versions(silver.Id).Last().Values["model"].Value);
        Assert.Equal(["500ml 银色", "750ml 黑色"], s.ProductSpecs.Variants(product).Select(x => x.Name));
        // CommonPackingForm: one for the product, one for a model, confirmed by the supplier.
        s.ProductSpecs.SavePacking(new CommonPacking { ProductId = product, Name = "彩盒单装", Type = "彩盒", PerBag = 1, QuantityUnit = "PCS" }, 0);
        s.ProductSpecs.SavePacking(new CommonPacking { ProductId = product, VariantId = black.Id, Name = "标准出口箱", Type = "五层纸箱", PerCase = 48, QuantityUnit = "PCS", Length = 40, Width = 30, Height = 25, DimensionUnit = "cm", NetWeight = 10, GrossWeight = 11, WeightUnit = "KG", SupplierId = supplier, SupplierConfirmed = true, IncludedInPrice = true, Evidence = "厂家报价单第2页" }, 0);
        // Packings for a model include the product-wide packing plus that model's own: two for
        // black and one for silver.
        Assert.Equal(2, s.ProductSpecs.Packings(product, black.Id).Length);
        Assert.Single(s.ProductSpecs.Packings(product, silver.Id));
    }

    [Fact]
    public void SupplierCatalogExcelImportUndoAndPickForOrder()
    {
        var u = U(); var supplier = Master("supplier", "宁波杯业" + u).Id;
        // CP-01 leaves its currency empty, which the default currency fills in.
        var file = Xlsx(Header, ["AB-100", "不锈钢水杯", "500ml", "SUS304", "PCS", 12.5m, "CNY", 1000], ["AB-200", "不锈钢保温杯", "750ml", "SUS304", "PCS", 18m, "CNY", 500], ["CP-01", "杯盖", "配AB系列", "PP", "PCS", 0.8m, "", 5000]);
        var preview = Preview(supplier, file);
        Assert.Equal(3, CatalogExcel.Read(file).Sheets[0].HeaderRow);
        // Preview rows carry the sheet row number, so data starting on row 4 gives rows 4, 5 and
        // 6, and all are New for a freshly created supplier.
        Assert.Equal(["4:AB-100:New:CNY", "5:AB-200:New:CNY", "6:CP-01:New:CNY"], preview.Rows.Select(r => $"{r.Row}:{r.Product.Sku}:{r.Change}:{r.Product.Currency}"));
        // Import returns a batch with counts and an id that is later used to undo it.
        var first = s.SupplierCatalog.Import(preview, true);
        Assert.Equal((3, 3), (first.Added, s.SupplierCatalog.Search(supplier, "", 0, 50).Length));
        // 撤销本次导入, then the same file again.
        s.SupplierCatalog.UndoImport(first.Id, "导错文件");
        // Undoing the import removes all three products.
        Assert.Empty(s.SupplierCatalog.Search(supplier, "", 0, 50));
        // After the undo, the same file adds three products again instead of matching them as
        // existing ones.
        Assert.Equal(3, s.SupplierCatalog.Import(Preview(supplier, file), true).Added);
        // Catalog search matches part of a product name.
        Assert.Equal(["AB-200"], s.SupplierCatalog.Search(supplier, "保温", 0, 50).Select(v => v.Product.Sku));
        // An updated file: the changed specification needs 已逐项核对 before it becomes version 2.
        var update = Xlsx(Header, ["AB-100", "不锈钢水杯", "500ml 加厚", "SUS304", "PCS", 13m, "CNY", 1000]);
        // A changed specification for an existing SKU stays Ambiguous until that SKU is listed as
        // reviewed.
        Assert.Equal(CatalogChange.Ambiguous, Preview(supplier, update).Rows[0].Change);
        var updated = s.SupplierCatalog.Import(Preview(supplier, update, ["AB-100"]), true);
        var cup = s.SupplierCatalog.Search(supplier, "AB-100", 0, 50).Single();
        // With AB-100 reviewed, the import counts one update, and the product moves to version 2.
        Assert.Equal((1, 2, "500ml 加厚"), (updated.Updated, cup.Version, cup.Product.Specification));
        // History lists versions oldest first.
        Assert.Equal(["500ml", "500ml 加厚"], s.SupplierCatalog.History(cup.Id).Select(v => v.Product.Specification));
        // BusinessLinesForm 从厂家资料库多选产品, and 从厂家库找对应产品 for one line.
        var order = Inquiry("不锈钢杯" + u).Id; var picks = s.SupplierCatalog.Search(supplier, "", 0, 50).Where(v => v.Product.Sku != "AB-100").Select(v => (v.Id, v.Version)).ToArray();
        var selections = s.BusinessLines.AddCatalogCandidates(order, picks);
        // Each pick becomes a new order line named as product name / SKU, placed after the
        // inquiry's own line.
        Assert.Equal(["不锈钢杯" + u, "不锈钢保温杯 / AB-200", "杯盖 / CP-01"], s.Orders.Get(order).Items.Select(i => i.Name));
        // Adding the same picks again returns the same selection ids as the first call.
        Assert.Equal(selections.Select(x => x.Id), s.BusinessLines.AddCatalogCandidates(order, picks).Select(x => x.Id));
        var line = s.Orders.Get(order).Items[0].Id; var picked = s.SupplierCatalog.Select(order, line, cup.Id, cup.Version);
        // Select links one order line to a catalog product at a specific version, and the returned
        // selection is the last one in Selections.
        Assert.Equal((line, cup.Id, 2, picked), (picked.ItemId, picked.CatalogId, picked.CatalogVersion, s.SupplierCatalog.Selections(order).Last()));
    }

    [Fact]
    public void InquiryTodoAndMasterMistakesAreRefused()
    {
        var c = new GuidedWorkflowCoordinator(s);
        // A confirmed quantity needs a number; an empty product name is refused.
        Assert.Contains("已确认数量", Assert.Throws<ArgumentException>(() => c.CreateInquiry(new OrderDraft { Items = [Line("杯", 1) with { Quantity = null }] }, "")).Message);
        // A product name made only of whitespace is refused.
        Assert.Contains("产品名称", Assert.Throws<ArgumentException>(() => c.CreateInquiry(new OrderDraft { Items = [Line(" ", null)] }, "")).Message);
        var order = Inquiry("陶瓷碗").Id;
        // A to-do whose title is only whitespace is refused.
        Assert.Contains("标题", Assert.Throws<ArgumentException>(() => s.Orders.CreateTodo(order, "needs", " ", "")).Message);
        var todo = s.Orders.CreateTodo(order, "needs", "确认釉色", "");
        // Cancelling a to-do without a reason is refused.
        Assert.Contains("原因", Assert.Throws<InvalidOperationException>(() => s.Orders.EditTodo(todo.Id, todo.Revision, null, null, null, 0, TodoStatus.Cancelled, "")).Message);
        // A first date later than the second date is refused.
        Assert.Contains("日期", Assert.Throws<ArgumentException>(() => s.Orders.EditTodo(todo.Id, todo.Revision, new DateOnly(2030, 2, 1), new DateOnly(2030, 1, 1), null, 0, TodoStatus.Now, "")).Message);
        s.Orders.EditTodo(todo.Id, todo.Revision, null, null, null, 1, TodoStatus.Later, "");
        Assert.Contains("已变化", Assert.Throws<InvalidOperationException>(() => s.Orders.EditTodo(todo.Id, todo.Revision, null, null, null, 2, TodoStatus.Now, "")).Message);
        // Each flow node has a generated to-do with SourceKey "node:" plus the node id. Completing
        // it through EditTodo is refused, and the message points back to the original task.
        var node = s.Orders.Todos(order).First(x => x.SourceKey == "node:needs");
        Assert.Contains("原任务", Assert.Throws<InvalidOperationException>(() => s.Orders.EditTodo(node.Id, node.Revision, null, null, null, 0, TodoStatus.Complete, "")).Message);
        // Master data: required name, supplier Email, weight, unknown category, a price for a disabled product.
        var u = U();
        Assert.Contains("名称", Assert.Throws<ArgumentException>(() => Master("customer", "  ")).Message);
        // An Email without an @ sign is refused.
        Assert.Contains("Email", Assert.Throws<ArgumentException>(() => Master("supplier", "厂" + u, ("Email", "sales-at-cup"))).Message);
        // A weight that is not a plain number, such as "约0.3", is refused.
        Assert.Contains("重量", Assert.Throws<ArgumentException>(() => Master("product", "杯" + u, ("Weight", "约0.3"))).Message);
        Assert.Contains("分类", Assert.Throws<ArgumentException>(() => Master("product", "杯" + u, ("Category", "没有的分类" + u))).Message);
        var product = Master("product", "杯" + u); var supplier = Master("supplier", "厂" + u);
        s.Masters.Save(product with { Enabled = false }, true);
        // A price for a disabled product is refused.
        Assert.Contains("启用", Assert.Throws<ArgumentException>(() => s.Masters.AddPrice(product.Id, supplier.Id, 1, "USD", DateOnly.FromDateTime(DateTime.Today), 0, "", "")).Message);
        Assert.Contains("型号名称", Assert.Throws<ArgumentException>(() => s.ProductSpecs.CreateVariant(product.Id, " ")).Message);
        // A company field id without the "company." prefix is refused.
        Assert.Contains("company.", Assert.Throws<ArgumentException>(() => s.ProductSpecs.AddField("general", 1, new SpecField { Id = "logo", Chinese = "Logo", English = "Logo", Source = "x" }, product.Id)).Message);
        // A net weight of 12 above a gross weight of 11 is refused.
        Assert.Contains("毛重", Assert.Throws<ArgumentException>(() => s.ProductSpecs.SavePacking(new CommonPacking { ProductId = product.Id, Name = "箱", Type = "纸箱", NetWeight = 12, GrossWeight = 11, WeightUnit = "KG" }, 0)).Message);
    }

    [Fact]
    public void CatalogImportMistakesAreRefused()
    {
        var u = U(); var supplier = Master("supplier", "宁波杯业" + u).Id;
        // Only the path's extension changes to .xls, and the refusal message names .xlsx.
        Assert.Contains(".xlsx", Assert.Throws<ArgumentException>(() => CatalogExcel.Read(Path.ChangeExtension(Xlsx(Header), ".xls"))).Message);
        // A row without a name blocks the whole import; a price that is not a number is reported by the mapping.
        var bad = Xlsx(Header, ["AB-300", "", "1L", "SUS304", "PCS", 20m, "CNY", 300], ["AB-400", "大容量杯", "1.5L", "SUS304", "PCS", "二十", "CNY", 300]);
        var book = CatalogExcel.Read(bad); var mapped = CatalogExcel.Map(book.Sheets[0], CatalogExcel.Suggest(book.Sheets[0]));
        // Errors name the sheet row, so the second data row is reported as row 5.
        Assert.Equal(["第5行价格不是明确数字：二十"], mapped.Errors);
        var preview = s.SupplierCatalog.Preview(supplier, mapped.Products, "Excel：bad.xlsx", book.Hash);
        // The nameless row still appears, marked Invalid, and the row with the text price is still
        // New.
        Assert.Equal([CatalogChange.Invalid, CatalogChange.New], preview.Rows.Select(r => r.Change));
        // Import refuses the whole preview because of the Invalid row.
        Assert.Contains("缺少产品名称", Assert.Throws<ArgumentException>(() => s.SupplierCatalog.Import(preview, true)).Message);
        // Nothing from the refused import is stored.
        Assert.Empty(s.SupplierCatalog.Search(supplier, "", 0, 50));
        // The same SKU twice in one file; an undone import cannot be undone again, nor one whose product changed since.
        var twice = s.SupplierCatalog.Preview(supplier, [new("AB-1", "杯"), new("ab -1", "杯子")], "manual");
        // "AB-1" and "ab -1" are treated as the same SKU, so both rows are marked Ambiguous.
        Assert.All(twice.Rows, r => Assert.Equal(CatalogChange.Ambiguous, r.Change));
        var done = s.SupplierCatalog.Import(s.SupplierCatalog.Preview(supplier, [new("AB-1", "杯")], "manual"), true);
        var later = s.SupplierCatalog.Import(s.SupplierCatalog.Preview(supplier, [new("AB-1", "杯", Price: 2m, Currency: "USD")], "manual"), true);
        // The earlier import cannot be undone after a later import has changed the same product.
        Assert.Contains("之后已有变化", Assert.Throws<InvalidOperationException>(() => s.SupplierCatalog.UndoImport(done.Id, "错")).Message);
        s.SupplierCatalog.UndoImport(later.Id, "价格错");
        Assert.Contains("已经撤销", Assert.Throws<InvalidOperationException>(() => s.SupplierCatalog.UndoImport(later.Id, "错")).Message);
        // Undoing the later import brings back the version without a price.
        Assert.Null(s.SupplierCatalog.Search(supplier, "AB-1", 0, 50).Single().Product.Price);
        // A stale preview is not imported, and a disabled product cannot be picked for an order.
        var stale = s.SupplierCatalog.Preview(supplier, [new("AB-2", "盘")], "manual");
        s.SupplierCatalog.Import(s.SupplierCatalog.Preview(supplier, [new("AB-2", "盘")], "manual"), true);
        // A preview taken before another import of the same product is refused as stale.
        Assert.Contains("重新查看导入预览", Assert.Throws<InvalidOperationException>(() => s.SupplierCatalog.Import(stale, true)).Message);
        var off = s.SupplierCatalog.Import(s.SupplierCatalog.Preview(supplier, [new("AB-2", "盘", Enabled: false)], "manual"), true);
        var order = Inquiry("盘子" + u);
        // Picking the product at version 2, which is the disabled version, is refused.
        Assert.Contains("已停用", Assert.Throws<ArgumentException>(() => s.SupplierCatalog.Select(order.Id, order.Items[0].Id, off.VersionIds[0], 2)).Message);
    }
}
