/*
 * Builds, versions and locks down trade documents for an order, such as quotations, PIs,
 * contracts, commercial invoices, packing lists and internal sheets. Create runs its guards, binds
 * confirmed baseline terms for PI and Contract, and builds a snapshot of field and line
 * dictionaries through Build or BuildBaseline. ExtendSnapshot then overlays contract, shipment,
 * internal or inspection data, and ApplyEnglish overlays reviewed English descriptions. A record
 * moves from DRAFT through Preview (which stores a token) and Review to REVIEWED, then
 * FinalizeDocument writes hashed files and sets FINAL, and Transition sets SENT or VOID. Public
 * members take S.Gate and check a permission, and templates and clause modules are append-only by
 * id and version.
 */
namespace TradeAssistant.Core;
public sealed partial class DocumentService
{
    /// <summary>
    /// S is the session that supplies the lock, database, auth, audit log and every other service
    /// this class calls.
    /// </summary>
    private AppSession S; public DocumentService(AppSession session)=>S=session;
    /// <summary>
    /// Stored in each DocumentFinal. It is separate from exporter.Version, which is the value
    /// Preview records and FinalizeDocument compares.
    /// </summary>
    public const string EngineVersion="DOC-2.1";
    /// <summary>
    /// Json delegates to OrderService, so stored JSON and every hash below share one serialization.
    /// Now is a round-trip ("O") UTC timestamp, so stored timestamps sort correctly as text.
    /// </summary>
    private static string Json<T>(T x)=>OrderService.Json(x); private static string Now=>DateTime.UtcNow.ToString("O");
    /// <summary>
    /// SHA-256 of the UTF-8 JSON, as uppercase hex. It serves as source fingerprint, English line
    /// key and preview token, so any change in a value or in the serialized shape gives a different
    /// hash.
    /// </summary>
    private static string Hash<T>(T x)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Json(x))));
    /// <summary>
    /// D prints with invariant culture, up to 28 decimals and no trailing zeros, so 12.500m gives
    /// "12.5" and 3m gives "3". Actor requires EditOrders and returns the user for audit entries.
    /// </summary>
    private static string D(decimal x)=>x.ToString("0.############################",System.Globalization.CultureInfo.InvariantCulture); private UserInfo Actor()=>S.Auth.Require(Permission.EditOrders);
    /// <summary>
    /// Rebuilds the PI snapshot for a confirmed baseline. ExtendSnapshot uses it as the reference
    /// that shipment and inspection snapshots are checked against. The number
    /// "BASELINE-&lt;version&gt;" and the confirmation date keep the result repeatable for a given
    /// baseline, language and template set.
    /// </summary>
    public DocumentSnapshot BaselineSnapshot(string baselineId,string language="en")
    {
        // EditOrders is required even though nothing is written here. Templates() is ordered
        // newest version first, so First takes the highest PI version in the language, whatever
        // its Status.
        lock(S.Gate){Actor();var d=S.Baselines.Get(baselineId).Data;
            var template=Templates().First(t=>t.DocumentType==DocumentType.PI&&t.Language==language);
            // Only the date part of the stored confirmation time is used. A baseline that was
            // never confirmed throws before any template is bound.
            var date=DateOnly.FromDateTime(DateTime.Parse(d.ConfirmedUtc??throw new InvalidOperationException("成交条件尚未确认。"),System.Globalization.CultureInfo.InvariantCulture));
            var options=BindBaseline(new DocumentOptions{Date=date,EnglishConfirmed=true},baselineId);
            return BuildBaseline(d.SourceQuoteId,template,options,"BASELINE-"+d.Version);}
    }
    /// <summary>
    /// Returns the baseline only when a deal_baselines row with that id exists. Otherwise it
    /// returns null, and the shipment paths then check against the quote instead of a baseline.
    /// </summary>
    private DealBaseline? KnownShipmentBaseline(ShipmentDocumentData data)
        =>Convert.ToInt32(S.Db.Scalar("SELECT COUNT(*) FROM deal_baselines WHERE id=$i",("$i",data.BaselineId)))!=0?S.Baselines.Get(data.BaselineId).Data:null;
    /// <summary>
    /// Copies packing, delivery, payment and bank from the baseline terms over whatever the caller
    /// supplied. Baselines in DRAFT or CANCELLED are rejected.
    /// </summary>
    public DocumentOptions BindBaseline(DocumentOptions options,string baselineId)
    {
        var view=S.Baselines.Get(baselineId);
        if(view.Status is BaselineStatus.DRAFT or BaselineStatus.CANCELLED)throw new InvalidOperationException("文件只能引用已确认成交条件。");
        var terms=view.Data.Terms;
        // Delivery gains " / yyyy-MM-dd" when a delivery date exists. Payment gains a newline plus
        // the settlement description when precision data exists. Contract payments are replaced by
        // the baseline schedule only when a Contract block is already present, and a null block
        // stays null.
        return options with{BaselineId=baselineId,Packing=terms.Packing,
            Delivery=terms.Delivery+(terms.DeliveryDate==null?"":" / "+terms.DeliveryDate.Value.ToString("yyyy-MM-dd")),
            Payment=terms.Payment+(terms.Precision==null?"":"\n"+UnitEngine.SettlementDescription(terms)),
            BankId=terms.BankId,Contract=options.Contract==null?null:options.Contract with{Payments=terms.PaymentSchedule}};
    }
    /// <summary>
    /// Seeds templates and clause modules in one write. InsertTemplate skips identical rows and
    /// throws on changed ones, so rerunning with the same seeds does nothing, while editing a
    /// seeded id and version fails.
    /// </summary>
    public void Initialize()
    {
        lock(S.Gate)S.Db.Write(()=>
        {
            foreach(var seed in DocumentDictionary.Pack().Templates)
            {
                InsertTemplate(seed);
                // Quotation, PI, Contract and CI seeds get versions 3 to 5. Version 3 appends the
                // pricing field keys, and versions 4 and 5 filter that list through
                // CustomerDocumentPresentation. Versions 4 and 5 differ only in ContentVersion,
                // and ExtendSnapshot treats BIZ-OUT-1.1 as the public package format.
                if(seed.DocumentType is DocumentType.Quotation or DocumentType.PI or DocumentType.Contract or DocumentType.CI)
                {
                    var fields=seed.ProductFields.Concat(PricingDocumentFields.Fields.Select(f=>f.Key)).ToArray();
                    InsertTemplate(seed with{Version=3,ContentVersion="PUX-TPL-1.0",ProductFields=fields});
                    InsertTemplate(seed with{Version=4,ContentVersion="BIZ-OUT-1.0",ProductFields=CustomerDocumentPresentation.ProductFields(fields)});
                    InsertTemplate(seed with{Version=5,ContentVersion="BIZ-OUT-1.1",ProductFields=CustomerDocumentPresentation.ProductFields(fields)});
                }else if(seed.DocumentType==DocumentType.PL)
                    InsertTemplate(seed with{Version=5,ContentVersion="BIZ-OUT-1.1"});
            }
            // Each English contract seed also yields a Chinese contract under the fixed id
            // "Contract-zh": version 1 with the pricing keys added, then the customer-filtered
            // versions 2 and 3.
            foreach(var template in DocumentDictionary.Pack().Templates.Where(t=>t.DocumentType==DocumentType.Contract&&t.Language=="en"))
            {
                var zh=template with{TemplateId="Contract-zh",Language="zh",Title="销售合同",Version=1,ContentVersion="CTR-TPL-2.0",ProductFields=template.ProductFields.Concat(PricingDocumentFields.Fields.Select(f=>f.Key)).ToArray()};
                InsertTemplate(zh);
                InsertTemplate(zh with{Version=2,ContentVersion="BIZ-OUT-1.0",ProductFields=CustomerDocumentPresentation.ProductFields(zh.ProductFields)});
                InsertTemplate(zh with{Version=3,ContentVersion="BIZ-OUT-1.1",ProductFields=CustomerDocumentPresentation.ProductFields(zh.ProductFields)});
            }
            // The lambda returns 0 because Db.Write takes a function that returns a value.
            InitializeExtended(); return 0;
        });
    }
    /// <summary>
    /// Validates the template before comparing it. The existing row's JSON text must match exactly,
    /// so a reordered or reformatted but equal template still counts as a change and throws.
    /// </summary>
    private void InsertTemplate(DocumentTemplate t)
    {
        DocumentDictionary.ValidateTemplate(t); var old=(string?)S.Db.Scalar("SELECT data_json FROM document_templates WHERE template_id=$i AND version=$v",("$i",t.TemplateId),("$v",t.Version));
        if(old!=null){if(old!=Json(t))throw new InvalidOperationException("模板历史版本不能覆盖。");return;}
        S.Db.Execute("INSERT INTO document_templates VALUES($i,$v,$j)",("$i",t.TemplateId),("$v",t.Version),("$j",Json(t)));
    }
    /// <summary>
    /// Requires EditEnterprise. The insert and the audit entry share one write.
    /// </summary>
    public void AddTemplate(DocumentTemplate t){lock(S.Gate){var a=S.Auth.Require(Permission.EditEnterprise);S.Db.Write(()=>{InsertTemplate(t);S.Audit.Append(a,"新增文档模板版本",t.TemplateId,null,t);return 0;});}}
    /// <summary>
    /// Returns every template of every status and version, newest version first. The First calls
    /// elsewhere rely on this order.
    /// </summary>
    public DocumentTemplate[] Templates(){lock(S.Gate){S.Auth.Require(Permission.ReadEnterprise);return S.Db.Query("SELECT data_json FROM document_templates ORDER BY version DESC",r=>OrderService.Decode<DocumentTemplate>(r.GetString(0))).ToArray();}}
    /// <summary>
    /// Throws ArgumentException when the id has no record rather than returning null.
    /// </summary>
    public DocumentRecord Get(string id){lock(S.Gate){S.Auth.Require(Permission.ReadEnterprise);return S.Db.Query("SELECT data_json FROM document_records WHERE id=$i",r=>OrderService.Decode<DocumentRecord>(r.GetString(0)),("$i",id)).SingleOrDefault()??throw new ArgumentException("文件不存在。");}}
    /// <summary>
    /// Returns records of all document types for the order, highest version first.
    /// </summary>
    public DocumentRecord[] List(string order){lock(S.Gate){S.Auth.Require(Permission.ReadEnterprise);return S.Db.Query("SELECT data_json FROM document_records WHERE order_id=$i ORDER BY version DESC",r=>OrderService.Decode<DocumentRecord>(r.GetString(0)),("$i",order)).ToArray();}}
    /// <summary>
    /// The guards run in this order: template type, template status and date, quantity
    /// confirmation, negotiation state, baseline use, previous record, baseline binding, then order
    /// status. Nothing is written until every guard passes.
    /// </summary>
    public DocumentRecord Create(string quoteId,string templateId,int templateVersion,DocumentOptions options,string? previousId=null){
        lock(S.Gate){
            // Single throws unless exactly one template has this id and version.
            var actor=Actor();QuoteView quote=S.Pricing.Get(quoteId);var template=Templates().Single(t=>t.TemplateId==templateId&&t.Version==templateVersion);
            if(ContractBusinessService.Managed(template.DocumentType))throw new ArgumentException("请从统一成交合同入口创建文件。");
            if(template.DocumentType==DocumentType.CustomsPreparation)throw new ArgumentException("报关准备资料请使用本批报关入口，不作为正式申报文件。");
            // EffectiveFrom is compared with today's local date, so a template that takes effect
            // tomorrow is refused.
            if(template.Status!="ACTIVE"||template.EffectiveFrom>DateOnly.FromDateTime(DateTime.Today))throw new ArgumentException("模板尚未生效或已停用。");
            // A quote built on proposed quantities can only produce a Quotation while any order
            // item's quantity is unconfirmed.
            if(template.DocumentType!=DocumentType.Quotation&&quote.Version.Internal.Input.ProposedQuantity==true&&S.Orders.Get(quote.Version.OrderId).Items.Any(i=>i.QuantityStatus!=InformationStatus.CONFIRMED))throw new InvalidOperationException("本报价数量为暂定测算量，须先明确成交数量并建立新的确认报价。");
            // When negotiation solutions exist but none is current, PI and Contract are refused.
            if(template.DocumentType is DocumentType.PI or DocumentType.Contract&&S.Negotiation.Solutions(quote.Version.OrderId).Length>0&&S.Negotiation.Current(quote.Version.OrderId)==null)throw new InvalidOperationException("请先确认当前成交方案。");
            // Once any solution is accepted, the quote must be the current accepted one and any
            // supplied baseline must be its baseline. The options are then forced onto that
            // baseline.
            if(template.DocumentType is DocumentType.PI or DocumentType.Contract&&S.Negotiation.Accepted(quote.Version.OrderId).Length>0){var accepted=S.Negotiation.Current(quote.Version.OrderId)??throw new InvalidOperationException("成交条件已变化，请先在方案与客户反馈中确认当前成交方案。");if(accepted.QuoteId!=quoteId||options.BaselineId!=null&&options.BaselineId!=accepted.BaselineId)throw new InvalidOperationException("PI和合同请使用当前已成交方案对应的报价与成交版本，不能使用其他谈判方案。");options=options with{BaselineId=accepted.BaselineId};}
            // Other document types may carry a baseline only as an InspectionRecord that also
            // names an inspection.
            if(options.BaselineId!=null&&template.DocumentType is not(DocumentType.PI or DocumentType.Contract))
            {
                if(template.DocumentType!=DocumentType.InspectionRecord||options.InspectionId==null)throw new ArgumentException("该文档类型不能伪造成交版本引用。出货文件请使用实际出货来源。 ");
            }
            // The previous record must belong to the same order and document type. Its state is
            // not checked.
            if(previousId!=null){var prev=Get(previousId);if(prev.OrderId!=quote.Version.OrderId||prev.Type!=template.DocumentType)throw new ArgumentException("前一版本不属于本业务或文档类型。");}
            if(template.DocumentType is DocumentType.PI or DocumentType.Contract)
            {
                // Without an explicit baseline, the order's current baseline is used. When the
                // order has none, the PI or Contract is built from the quote through the
                // non-baseline path of Build.
                var resolvedBaseline=options.BaselineId??S.Baselines.Current(quote.Version.OrderId)?.Data.Id;
                if(resolvedBaseline!=null)options=BindBaseline(options,resolvedBaseline);
            }
            var order=S.Orders.Get(quote.Version.OrderId);
            // The TEST notice goes after baseline binding, so it survives into DOCUMENT.NOTES on
            // both build paths.
            if(S.Beta.IsTest(order.Id))options=options with{Notes="TEST / 测试业务，不作为真实交易文件。\n"+options.Notes};
            if(order.Status is OrderStatus.Paused or OrderStatus.Cancelled or OrderStatus.Completed or OrderStatus.Archived)throw new InvalidOperationException("请先恢复业务再建立文件。");
            return S.Db.Write(()=>{
                // Versions count per order and per document type inside the write. With two PI
                // records already present, the new PI gets 3.
                var version=Convert.ToInt32(S.Db.Scalar("SELECT COALESCE(MAX(version),0)+1 FROM document_records WHERE order_id=$o AND document_type=$t",("$o",order.Id),("$t",template.DocumentType.ToString())));
                // For example, the third PI for order N is "PI-N-V3", a quotation is "QUO-N-V1",
                // and test orders get a "TEST-" prefix.
                var id=Guid.NewGuid().ToString("N");var number=$"{(S.Beta.IsTest(order.Id)?"TEST-":"")}{(template.DocumentType==DocumentType.Quotation?"QUO":template.DocumentType.ToString())}-{order.Number}-V{version}";
                // The snapshot is built inside the write, so a build or validation exception
                // leaves no record and no audit entry.
                var snapshot=Build(quoteId,template,options,number);var record=new DocumentRecord(id,order.Id,quoteId,template.DocumentType,number,version,DocumentState.DRAFT,1,template,options,snapshot,actor.Id,Now,null,previousId);
                S.Db.Execute("INSERT INTO document_records VALUES($i,$o,$q,$t,$v,'DRAFT',1,$j)",("$i",id),("$o",order.Id),("$q",quoteId),("$t",template.DocumentType.ToString()),("$v",version),("$j",Json(record)));
                S.Audit.Append(actor,"创建文档草稿",id,null,record);return record;
            });
        }
    }
    /// <summary>
    /// Uses the frozen baseline path for PI and Contract with a baseline. Every other case reads
    /// live quote, order, enterprise and customer data.
    /// </summary>
    private DocumentSnapshot Build(string quoteId,DocumentTemplate template,DocumentOptions opt,string number)
    {
        if(opt.BaselineId!=null&&template.DocumentType is DocumentType.PI or DocumentType.Contract)return BuildBaseline(quoteId,template,opt,number);
        // Each free-text option is capped at 16000 characters.
        if(new[]{opt.Packing,opt.Delivery,opt.Payment,opt.Notes}.Any(x=>x.Length>16000))throw new ArgumentException("文档说明过长，请拆分附件。");
        var quote=S.Pricing.Get(quoteId);var customer=S.Pricing.CustomerData(quoteId);var order=S.Orders.Get(quote.Version.OrderId);
        // A missing enterprise profile falls back to an empty one, and an order without a customer
        // gives empty buyer fields.
        var enterprise=S.Enterprise.GetProfile()?.Data??new EnterpriseProfile();var customerMaster=order.CustomerId==null?null:S.Masters.Get(order.CustomerId);
        // SELLER.CONTACT joins only the non-empty parts of phone and email. For a quotation on
        // proposed quantities, DOCUMENT.NOTES gains a fixed estimated-quantity notice.
        var f=new Dictionary<string,string>{
            {"SELLER.NAME",enterprise.EnglishName},{"SELLER.ADDRESS",enterprise.EnglishAddress},{"SELLER.CONTACT",string.Join(" / ",new[]{enterprise.Phone,enterprise.Email}.Where(x=>x.Length>0))},
            {"BUYER.NAME",customerMaster?.Value("EnglishName")??""},{"BUYER.ADDRESS",customerMaster?.Value("EnglishAddress")??""},{"ORDER.NUMBER",order.Number},{"DOCUMENT.NUMBER",number},{"DOCUMENT.DATE",opt.Date?.ToString("yyyy-MM-dd")??""},{"DOCUMENT.NOTES",opt.Notes+(template.DocumentType==DocumentType.Quotation&&quote.Version.Internal.Input.ProposedQuantity==true?"\nESTIMATED / 暂定报价数量：Quoted quantities are assumptions for this offer only, subject to buyer confirmation before acceptance. Not confirmed purchase quantities.":"")},
            {"QUOTE.CURRENCY",customer.Currency},{"QUOTE.TOTAL",D(customer.Total)},{"QUOTE.VALIDITY",customer.ValidUntil?.ToString("yyyy-MM-dd")??""},{"TRADE.TERM",$"{customer.TradeTerm} {customer.NamedPlace}, {customer.TradeEdition}"},{"PAYMENT.TERMS",opt.Payment},{"PACKING.DESCRIPTION",opt.Packing},{"SHIPMENT.TERMS",opt.Delivery}};
        // Bilingual templates put the Chinese value on the first line and the English value on the
        // second. Strip relies on this layout to drop the first line.
        if(template.Language=="zh-en")
        {
            f["SELLER.NAME"]=enterprise.ChineseName+"\n"+enterprise.EnglishName;f["SELLER.ADDRESS"]=enterprise.RegisteredAddress+"\n"+enterprise.EnglishAddress;
            f["BUYER.NAME"]=customerMaster?.Name+"\n"+customerMaster?.Value("EnglishName");f["BUYER.ADDRESS"]=customerMaster?.Value("Address")+"\n"+customerMaster?.Value("EnglishAddress");
        }
        // The i-th customer line is matched to the i-th internal product by position to find the
        // order item's product snapshot. Product names are English-only for "en" and Chinese plus
        // English for every other language.
        var lines=customer.Lines.Select((l,i)=>{var itemId=quote.Version.Internal.Input.Products.ElementAtOrDefault(i)?.ItemId;var product=order.Items.FirstOrDefault(x=>x.Id==itemId)?.ProductSnapshot;return new Dictionary<string,string>{{"PRODUCT.NAME",template.Language=="en"?l.EnglishName:l.ProductName+"\n"+l.EnglishName},{"PRODUCT.SPECIFICATION",l.Specifications},{"PRODUCT.MODEL",product?.Value("Model")??""},{"PRODUCT.MATERIAL",product?.Value("Material")??""},{"PRODUCT.DIMENSIONS",product?.Value("Dimensions")??""},{"PRODUCT.WEIGHT",product?.Value("Weight")??""},{"PRODUCT.USAGE",product?.Value("Usage")??""},{"PRODUCT.QUANTITY",D(l.Quantity)},{"PRODUCT.UNIT",l.Unit},{"PRODUCT.PRICE",D(l.UnitPrice)},{"PRODUCT.AMOUNT",D(l.Amount)}};
        }).ToArray();
        // Pricing presentation uses the quote's customer lines, with item ids taken by position
        // from the internal products. It returns at once when the quote has no precision context.
        AddPricingFields(lines,quote.Version.Internal.Input.Precision,quote.Version.Customer.Lines.Select(l=>l.Quantity).ToArray(),quote.Version.Customer.Lines.Select(l=>l.UnitPrice).ToArray(),
            quote.Version.Customer.Lines.Select(l=>l.Amount).ToArray(),customer.Currency,quote.Version.Internal.Result.CurrencyDigits,quote.Version.Internal.Input.Products.Select(p=>p.ItemId).ToArray());
        BankAccount? bank=null;
        // Bank fields are filled only for the types ExtendedDocumentRules.Bank accepts. An id that
        // is not among the approved accounts leaves them empty for ValidateSnapshot to judge.
        if(ExtendedDocumentRules.Bank(template.DocumentType))
        {
            bank=S.Banks.ListApproved().FirstOrDefault(b=>b.Id==opt.BankId);
            foreach(var (key,value) in new[]{("BANK.BENEFICIARY",bank?.Beneficiary),("BANK.NAME",bank?.BankName),("BANK.ADDRESS",bank?.BankAddress),
                ("BANK.ACCOUNT",bank?.AccountNumber),("BANK.SWIFT",bank?.SwiftBic),("BANK.CURRENCY",bank?.Currency),("BANK.INTERMEDIARY",bank?.Intermediary)})f[key]=value??"";
        }
        // CI and PL get no logo here. On those paths ExtendSnapshot later takes the logo from the
        // frozen baseline snapshot.
        var brand=template.DocumentType is DocumentType.CI or DocumentType.PL||enterprise.LogoAttachmentId==null?null:S.Enterprise.ReadAttachment(enterprise.LogoAttachmentId);
        // The fingerprint covers enterprise, customer master, the order fingerprint, the quote's
        // StateRevision and the bank, so a change in any of them changes it.
        var fingerprint=Hash(new{enterprise,customerMaster,Order=PricingService.Fingerprint(order),quote.StateRevision,bank});
        var snapshot=new DocumentSnapshot(f,lines,brand,quoteId,customer.Version,bank?.Id,bank?.Revision,fingerprint);
        // The snapshot is validated before the English overlay, so dictionary rules apply to the
        // source values.
        snapshot=ExtendSnapshot(snapshot,template,opt,quoteId);
        DocumentDictionary.ValidateSnapshot(snapshot,template.DocumentType);return ApplyEnglish(snapshot,template,opt);
    }
    /// <summary>
    /// The branch follows the state already stored, not the new one. Rows that are already FINAL,
    /// SENT or VOID get only State and Revision patched inside their JSON, so their snapshot stays
    /// frozen. Other rows are fully replaced.
    /// </summary>
    private void Write(DocumentRecord d)
    {
        var state=(string?)S.Db.Scalar("SELECT state FROM document_records WHERE id=$i",("$i",d.Id));
        if(state is "FINAL" or "SENT" or "VOID")
        {
            S.Db.Execute("UPDATE document_records SET state=$s,revision=$r,data_json=json_set(data_json,'$.State',$s,'$.Revision',$r) WHERE id=$i",("$s",d.State.ToString()),("$r",d.Revision),("$i",d.Id));
            return;
        }
        S.Db.Execute("UPDATE document_records SET state=$s,revision=$r,data_json=$j WHERE id=$i",("$s",d.State.ToString()),("$r",d.Revision),("$j",Json(d)),("$i",d.Id));
    }
    /// <summary>
    /// Collects baseline problems with the last flag false, while ShipmentWarnings passes true: a
    /// changed or retired bank, missing English names or addresses, or a baseline that is no longer
    /// the order's current one.
    /// </summary>
    private void ValidateBaseline(DocumentRecord d,List<DocumentIssue> issues)
    {
        var baseline=S.Baselines.Get(d.Options.BaselineId!).Data;
        if(baseline.Bank!=null)
        {
            var current=S.Banks.ListApproved().SingleOrDefault(x=>x.Id==baseline.Bank.Id);
            if(current==null||current.Revision!=baseline.Bank.Revision)
                issues.Add(new("BANK","成交版本中的银行账户已停用或变化，请由管理员确认并通过订单变更处理。","BANK",false));
        }
        if(string.IsNullOrWhiteSpace(baseline.Seller.EnglishName)||string.IsNullOrWhiteSpace(baseline.Seller.EnglishAddress)||
            string.IsNullOrWhiteSpace(baseline.Buyer.Value("EnglishName"))||string.IsNullOrWhiteSpace(baseline.Buyer.Value("EnglishAddress")))
            issues.Add(new("BASELINE","成交快照缺少企业或客户英文名称/地址，请核对成交来源。","BASELINE",false));
        if(S.Baselines.Current(baseline.OrderId)?.Data.Id!=baseline.Id)issues.Add(new("BASELINE","当前草稿使用旧成交条件，请以当前版本另建文件。","BASELINE",false));
    }
    /// <summary>
    /// Builds every value from the frozen baseline, not from live master data. The checks here
    /// require the baseline to belong to this quote's order and to have come from this quote.
    /// </summary>
    private DocumentSnapshot BuildBaseline(string quoteId,DocumentTemplate template,DocumentOptions opt,string number)
    {
        var b=S.Baselines.Get(opt.BaselineId!).Data;var q=S.Pricing.Get(quoteId);
        if(b.OrderId!=q.Version.OrderId||b.SourceQuoteId!=quoteId)throw new ArgumentException("成交条件不属于本业务或来源报价。");
        // Binding again must change nothing, so callers must pass options that are already bound,
        // as Create does. Edited packing, delivery, payment or bank text is refused here.
        var bound=BindBaseline(opt,b.Id);
        if(bound.Packing!=opt.Packing||bound.Delivery!=opt.Delivery||bound.Payment!=opt.Payment||bound.BankId!=opt.BankId)
            throw new InvalidOperationException("包装、交付、付款和收款账户必须引用成交条件，请通过订单变更修改。");
        var seller=b.Seller;var buyer=b.Buyer;var t=b.Terms;var bank=b.Bank;
        var both=template.Language=="zh-en";
        // SELLER.CONTACT keeps the " / " even when phone or email is empty. PAYMENT.TERMS comes
        // from the bound options, which by now equal opt.
        var f=new Dictionary<string,string>{
            {"SELLER.NAME",(both?seller.ChineseName+"\n":"")+seller.EnglishName},{"SELLER.ADDRESS",(both?seller.RegisteredAddress+"\n":"")+seller.EnglishAddress},{"SELLER.CONTACT",$"{seller.Phone} / {seller.Email}"},
            {"BUYER.NAME",(both?buyer.Name+"\n":"")+buyer.Value("EnglishName")},{"BUYER.ADDRESS",(both?buyer.Value("Address")+"\n":"")+buyer.Value("EnglishAddress")},
            {"ORDER.NUMBER",S.Orders.Get(b.OrderId).Number},{"DOCUMENT.NUMBER",number},{"DOCUMENT.DATE",opt.Date?.ToString("yyyy-MM-dd")??""},{"DOCUMENT.NOTES",opt.Notes},
            {"QUOTE.CURRENCY",t.Currency},{"QUOTE.TOTAL",D(t.Total)},{"QUOTE.VALIDITY",q.Version.Customer.ValidUntil?.ToString("yyyy-MM-dd")??""},
            {"TRADE.TERM",$"{t.TradeTerm} {t.NamedPlace}, Incoterms® 2020"},{"PAYMENT.TERMS",bound.Payment},{"PACKING.DESCRIPTION",t.Packing},{"SHIPMENT.TERMS",opt.Delivery}};
        // On this path all bank fields are set for every document type, and empty when the
        // baseline has no bank.
        foreach(var(k,v)in new[]{("BANK.BENEFICIARY",bank?.Beneficiary),("BANK.NAME",bank?.BankName),("BANK.ADDRESS",bank?.BankAddress),("BANK.ACCOUNT",bank?.AccountNumber),("BANK.SWIFT",bank?.SwiftBic),("BANK.CURRENCY",bank?.Currency),("BANK.INTERMEDIARY",bank?.Intermediary)})f[k]=v??"";
        var lines=t.Lines.Select(l=>new Dictionary<string,string>{{"PRODUCT.NAME",(both?l.Name+"\n":"")+l.EnglishName},{"PRODUCT.SPECIFICATION",l.Specification},{"PRODUCT.MODEL",l.ProductSnapshot?.Value("Model")??""},{"PRODUCT.MATERIAL",l.ProductSnapshot?.Value("Material")??""},
            {"PRODUCT.DIMENSIONS",l.ProductSnapshot?.Value("Dimensions")??""},{"PRODUCT.WEIGHT",l.ProductSnapshot?.Value("Weight")??""},{"PRODUCT.USAGE",l.ProductSnapshot?.Value("Usage")??""},
            {"PRODUCT.QUANTITY",D(l.Quantity)},{"PRODUCT.UNIT",l.Unit},{"PRODUCT.PRICE",D(l.UnitPrice)},{"PRODUCT.AMOUNT",D(l.Amount)}}).ToArray();
        // For "zh", the bilingual parts built above are replaced with Chinese-only seller, buyer
        // and product names.
        if(template.Language=="zh"){
            f["SELLER.NAME"]=seller.ChineseName;f["SELLER.ADDRESS"]=seller.RegisteredAddress;f["BUYER.NAME"]=buyer.Name;f["BUYER.ADDRESS"]=buyer.Value("Address");
            for(var i=0;i<lines.Length;i++)lines[i]["PRODUCT.NAME"]=t.Lines[i].Name;
        }
        // Keeps only the profiles of this baseline's lines, in line order. Lines without a profile
        // add no pricing fields.
        var profiles=t.Precision==null?null:t.Precision with{Profiles=t.Lines.Select(l=>t.Precision.Profiles.SingleOrDefault(p=>p.ItemId==l.Id)).Where(p=>p!=null).Cast<UnitProfile>().ToArray()};
        AddPricingFields(lines,profiles,t.Lines.Select(l=>l.Quantity).ToArray(),t.Lines.Select(l=>l.UnitPrice).ToArray(),
            t.Lines.Select(l=>l.Amount).ToArray(),t.Currency,b.CurrencyDigits,t.Lines.Select(l=>l.Id).ToArray());
        var snapshot=new DocumentSnapshot(f,lines,b.Logo,quoteId,q.Version.Version,bank?.Id,bank?.Revision,Hash(b));
        // The contract payment schedule is forced to the baseline schedule before ExtendSnapshot
        // formats PAYMENT.SCHEDULE.
        snapshot=ExtendSnapshot(snapshot,template,opt with{Contract=opt.Contract==null?null:opt.Contract with{Payments=t.PaymentSchedule}},quoteId);
        // Overwrites the CONTRACT.SOURCE, quality, inspection and special fields that
        // ExtendSnapshot set from options with the baseline's frozen terms.
        if(template.DocumentType==DocumentType.Contract)
        {
            snapshot.Fields["CONTRACT.SOURCE"]=$"Order {f["ORDER.NUMBER"]} / Confirmed terms V{b.Version} / Quote V{q.Version.Version}";
            snapshot.Fields["CONTRACT.QUALITY"]=t.Quality+"\nSamples: "+t.Samples;snapshot.Fields["CONTRACT.INSPECTION"]=t.Inspection;snapshot.Fields["CONTRACT.SPECIAL"]=t.Other;
        }
        DocumentDictionary.ValidateSnapshot(snapshot,template.DocumentType);return ApplyEnglish(snapshot,template,opt);
    }
    /// <summary>
    /// Previews the PI of a baseline. "zh" maps to the bilingual PI, the date is today and the
    /// number is a fixed placeholder. It takes no lock and checks no permission itself, beyond what
    /// Templates requires.
    /// </summary>
    internal DocumentSnapshot ConfirmationSnapshot(string baseline,string language)
    {
        var d=S.Baselines.Get(baseline).Data;
        var template=Templates().Where(t=>t.DocumentType==DocumentType.PI&&t.Language==(language=="zh"?"zh-en":language)).OrderByDescending(t=>t.Version).First();
        return BuildBaseline(d.SourceQuoteId,template,BindBaseline(new DocumentOptions{Date=DateOnly.FromDateTime(DateTime.Today),EnglishConfirmed=true},baseline),"CONFIRMATION-DRAFT");
    }
    internal DocumentRecord CreateContractSnapshot(string order,string quote,DocumentType type,string language,DocumentSnapshot snapshot,
        string baseline,string? previous=null)
    {
        // Takes no lock and opens no write transaction itself. It accepts only contract types that
        // ContractBusinessService manages, in zh, en or zh-en.
        var actor=Actor();if(!ContractBusinessService.Managed(type)||language is not("zh"or"en"or"zh-en"))throw new ArgumentException("合同类型或语言无效。");
        var version=Convert.ToInt32(S.Db.Scalar("SELECT COALESCE(MAX(version),0)+1 FROM document_records WHERE order_id=$o AND document_type=$t",
            ("$o",order),("$t",type.ToString())));
        if(previous!=null){var old=Get(previous);if(old.OrderId!=order||old.Type!=type)throw new ArgumentException("前版文件引用不匹配。");}
        // Any managed type other than purchase contract and order confirmation is titled as an
        // amendment. For order confirmation, "zh" gets the bilingual title.
        var title=type switch{DocumentType.PurchaseContract=>language=="en"?"Purchase Contract":language=="zh"?"采购合同":"采购合同 / Purchase Contract",
            DocumentType.OrderConfirmation=>language=="en"?"Order Confirmation":"订单确认 / Order Confirmation",_=>language=="en"?"Contract Amendment":"补充协议 / Contract Amendment"};
        // A fixed template per type and language is built here and registered as versions 1 to 3.
        // Because InsertTemplate skips identical rows, repeated calls register nothing new.
        var template=new DocumentTemplate("core-"+type+"-"+language,type,1,language,"ACTIVE",new(2026,9,21),title,
            ["DOCUMENT.NUMBER","DOCUMENT.DATE","SELLER.NAME","SELLER.ADDRESS","BUYER.NAME","BUYER.ADDRESS"],
            ["PRODUCT.NAME","PRODUCT.MODEL","PRODUCT.SPECIFICATION","PRODUCT.QUANTITY","PRODUCT.UNIT","PRODUCT.PRICE","PRODUCT.AMOUNT","PRODUCT.PRICE_BASIS","PRODUCT.SETTLEMENT"],
            ["QUOTE.CURRENCY","QUOTE.TOTAL","PACKING.DESCRIPTION","SHIPMENT.TERMS","PAYMENT.TERMS","CONTRACT.QUALITY","CONTRACT.INSPECTION","DOCUMENT.NOTES"],
            "Reviewed structure","https://iccwbo.org/business-solutions/model-contracts-clauses/icc-model-international-sale-contract/",new(2026,9,21),"PROC-TPL-1.0",10);
        // The supplied snapshot is validated before any template row is inserted. The record keeps
        // the version 3 template.
        DocumentDictionary.ValidateSnapshot(snapshot,type);InsertTemplate(template);
        template=template with{Version=2,ContentVersion="BIZ-OUT-1.0",ProductFields=CustomerDocumentPresentation.ProductFields(template.ProductFields)};InsertTemplate(template);
        template=template with{Version=3,ContentVersion="BIZ-OUT-1.1"};InsertTemplate(template);
        var number=(S.Beta.IsTest(order)?"TEST-":"")+type+"-"+S.Orders.Get(order).Number+"-V"+version;
        // Copies the fields before setting the number, so the caller's snapshot dictionary is not
        // changed.
        var snapshotWithNumber=new Dictionary<string,string>(snapshot.Fields){["DOCUMENT.NUMBER"]=number};
        var record=new DocumentRecord(Guid.NewGuid().ToString("N"),order,quote,type,number,version,DocumentState.DRAFT,1,template,
            new DocumentOptions{BaselineId=baseline,EnglishConfirmed=true},snapshot with{Fields=snapshotWithNumber},actor.Id,Now,null,previous);
        S.Db.Execute("INSERT INTO document_records VALUES($i,$o,$q,$t,$v,'DRAFT',1,$j)",("$i",record.Id),("$o",order),("$q",quote),("$t",type.ToString()),("$v",version),("$j",Json(record)));
        S.Audit.Append(actor,"建立成交文件草稿",record.Id,null,record);return record;
    }
    /// <summary>
    /// Decides whether a required dictionary field must be filled for this record. A confirmed
    /// payment check that has a reference and matches the snapshot's bank id and revision decides
    /// SWIFT and bank address. Any mismatch makes every required field mandatory.
    /// </summary>
    private static bool RequiredForDocument(DocumentRecord d,string key)
    {
        if(!DocumentDictionary.Field(key).Required)return false;
        var check=d.Options.PaymentInstructions;
        if(check?.Confirmed==true&&!string.IsNullOrWhiteSpace(check.Reference)&&check.BankId==d.Snapshot.BankId&&check.BankRevision==d.Snapshot.BankRevision)
            return key switch{"BANK.SWIFT"=>check.SwiftRequired,"BANK.ADDRESS"=>check.AddressRequired,_=>true};
        return true;
    }
    /// <summary>
    /// Ties a reviewed English line to the quote id, quote version, line index and every value of
    /// that source line, so any change to the line changes the key.
    /// </summary>
    private static string EnglishSource(DocumentSnapshot s,int line)
        =>Hash(new{s.QuoteId,s.QuoteVersion,line,Values=s.Lines[line]});
    /// <summary>
    /// For each line, returns the document's own entry with a matching hash first. Next comes a
    /// single reviewed match from sibling records with the same quote, baseline and language that
    /// are not VOID. Otherwise it returns an unreviewed draft copied from the source values.
    /// </summary>
    public DocumentEnglishLine[] EnglishDescriptions(string id)
    {
        // The snapshot is rebuilt without English lines, so the hashes describe current source
        // data, not the overlay.
        lock(S.Gate){var d=Get(id);var source=Build(d.QuoteId,d.Template,d.Options with{EnglishLines=null},d.Number);
            return source.Lines.Select((l,i)=>{var hash=EnglishSource(source,i);
                // Distinct collapses identical reviewed entries. Two siblings with the same entry
                // give one reuse, while two differing entries give none and fall back to a fresh
                // draft.
                var reused=List(d.OrderId).Where(x=>x.Id!=d.Id&&x.QuoteId==d.QuoteId&&x.Options.BaselineId==d.Options.BaselineId&&x.Template.Language==d.Template.Language&&x.State!=DocumentState.VOID)
                .SelectMany(x=>x.Options.EnglishLines??[]).Where(x=>x.Line==i&&x.SourceHash==hash&&x.Reviewed).Distinct().ToArray();
                return d.Options.EnglishLines?.SingleOrDefault(x=>x.Line==i&&x.SourceHash==hash)??(reused.Length==1?reused[0]:null)??
                (new DocumentEnglishLine(i,hash,l.GetValueOrDefault("PRODUCT.NAME",""),l.GetValueOrDefault("PRODUCT.SPECIFICATION",""),
                    l.GetValueOrDefault("PRODUCT.MODEL",""),l.GetValueOrDefault("PRODUCT.MATERIAL",""),l.GetValueOrDefault("PRODUCT.DIMENSIONS",""),false));}).ToArray();
        }
    }
    /// <summary>
    /// Overlays reviewed English text onto a copy of the lines. No English lines means the source
    /// is returned unchanged.
    /// </summary>
    private DocumentSnapshot ApplyEnglish(DocumentSnapshot source,DocumentTemplate template,DocumentOptions options)
    {
        if(options.EnglishLines==null)return source;
        if(options.EnglishLines.Length!=source.Lines.Length||options.EnglishLines.Select(x=>x.Line).Distinct().Count()!=source.Lines.Length)
            throw new ArgumentException("请分别核对每个成交产品的对外描述。");
        var lines=source.Lines.Select(l=>new Dictionary<string,string>(l)).ToArray();
        foreach(var item in options.EnglishLines)
        {
            // An entry whose hash no longer matches its source line is rejected, which forces
            // another review after any source change.
            if(item.Line<0||item.Line>=lines.Length||item.SourceHash!=EnglishSource(source,item.Line))
                throw new ArgumentException("产品来源已变化，请重新核对该产品的英文描述。");
            foreach(var text in new[]{item.Name,item.Specification,item.Model,item.Material,item.Dimensions})if(text.Length>16000)throw new ArgumentException("产品描述过长，请使用附件。");
            // Chinese templates still validate the entries but keep the source text.
            if(template.Language=="zh")continue;
            foreach(var(key,value)in new[]{("PRODUCT.NAME",item.Name),("PRODUCT.SPECIFICATION",item.Specification),("PRODUCT.MODEL",item.Model),("PRODUCT.MATERIAL",item.Material),("PRODUCT.DIMENSIONS",item.Dimensions)})
                lines[item.Line][key]=template.Language=="zh-en"?source.Lines[item.Line].GetValueOrDefault(key,"")+"\n"+value:value;
        }
        return source with{Lines=lines};
    }
    /// <summary>
    /// Managed contract types are refused. EnglishConfirmed becomes true only when at least one
    /// line exists and every line is reviewed with a name and a specification. Save then rebuilds
    /// the snapshot and resets the record to DRAFT.
    /// </summary>
    public DocumentRecord SaveEnglishDescriptions(string id,int revision,DocumentEnglishLine[] lines)
    {
        lock(S.Gate){var old=Get(id);if(ContractBusinessService.Managed(old.Type))throw new InvalidOperationException("请通过对应合同资料建立新版本。");
            return Save(id,revision,old.Options with{EnglishLines=lines,EnglishConfirmed=lines.Length>0&&lines.All(l=>l.Reviewed&&!string.IsNullOrWhiteSpace(l.Name)&&!string.IsNullOrWhiteSpace(l.Specification))});}
    }
    /// <summary>
    /// Creates a new record on the newest ACTIVE template of the same type and language and links
    /// the old record as previous. Create then runs all its guards again, including the
    /// EffectiveFrom date.
    /// </summary>
    public DocumentRecord UseCurrentTemplate(string id,int revision)
    {
        lock(S.Gate){var d=Get(id);if(d.Revision!=revision)throw new InvalidOperationException("文件已变化，请重新打开。");
            var template=Templates().Where(t=>t.DocumentType==d.Type&&t.Language==d.Template.Language&&t.Status=="ACTIVE").OrderByDescending(t=>t.Version).First();
            return Create(d.QuoteId,template.TemplateId,template.Version,d.Options,d.Id);}
    }
    /// <summary>
    /// Only DRAFT or REVIEWED records at the given revision can be saved. The snapshot is rebuilt,
    /// the state drops to DRAFT and the preview token is cleared, so a reviewed record must be
    /// previewed and reviewed again.
    /// </summary>
    public DocumentRecord Save(string id,int revision,DocumentOptions options)
    {
        lock(S.Gate){var actor=Actor();var old=Get(id);if(ContractBusinessService.Managed(old.Type))throw new InvalidOperationException("请从合同资料建立新版本，不直接覆盖快照。");
            if(old.State is not(DocumentState.DRAFT or DocumentState.REVIEWED)||old.Revision!=revision)throw new InvalidOperationException("文件已正式保存或已变化，请建立新版本。");
            var next=old with{Options=options,Snapshot=Build(old.QuoteId,old.Template,options,old.Number),State=DocumentState.DRAFT,Revision=revision+1,PreviewToken=null};
            return S.Db.Write(()=>{Write(next);S.Audit.Append(actor,"保存文档草稿",id,old,next);return next;});}
    }
    /// <summary>
    /// Renders preview files and returns validation issues without throwing on them. The token
    /// hashes the snapshot, template, exporter version and file bytes. Storing it bumps the
    /// revision and returns a REVIEWED record to DRAFT.
    /// </summary>
    public DocumentPreview Preview(string id,IDocumentExporter exporter)
    {
        lock(S.Gate){var actor=Actor();var d=Get(id);if(d.State is not(DocumentState.DRAFT or DocumentState.REVIEWED))throw new InvalidOperationException("正式文件请打开已保存的原文件。");
            var issues=Validate(id);var files=exporter.Render(d.Snapshot,d.Template,true);CheckOutputs(files,d.Type);
            var token=Hash(new{d.Snapshot,d.Template,exporter.Version,Hashes=files.Select(f=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(f.Bytes))).ToArray()});
            S.Db.Write(()=>{Write(d with{PreviewToken=token,PreviewEngineVersion=exporter.Version,Revision=d.Revision+1,State=DocumentState.DRAFT});S.Audit.Append(actor,"生成文档草稿预览",id,null,token);return 0;});
            return new DocumentPreview(token,files,issues);}
    }
    /// <summary>
    /// Needs exactly two non-empty files. Contract-type documents need docx and pdf, the rest pdf
    /// and xlsx. Sorting the extensions makes their order irrelevant.
    /// </summary>
    private static void CheckOutputs(DocumentOutput[] files,DocumentType type)
    {
        if(files.Length!=2||!files.Select(f=>f.Extension).Order().SequenceEqual(type is DocumentType.Contract or DocumentType.PurchaseContract or DocumentType.ContractAmendment?new[]{"docx","pdf"}:new[]{"pdf","xlsx"})||files.Any(f=>f.Bytes.Length==0))
            throw new InvalidDataException("必须完整生成PDF和XLSX。");
    }
    /// <summary>
    /// Needs a DRAFT whose stored token equals the one from the last Preview. Any later Save or
    /// Preview changes or clears the token. Blocking issues throw with their messages joined.
    /// </summary>
    public DocumentRecord Review(string id,string token){lock(S.Gate){var actor=Actor();var d=Get(id);if(d.State is not DocumentState.DRAFT||token!=d.PreviewToken||string.IsNullOrWhiteSpace(token))throw new InvalidOperationException("请先预览当前草稿。");
        var blockers=Validate(id).Where(i=>!i.Warning).ToArray();if(blockers.Length>0)throw new InvalidOperationException(string.Join("\n",blockers.Select(x=>x.Message)));
        var next=d with{State=DocumentState.REVIEWED,Revision=d.Revision+1};return S.Db.Write(()=>{Write(next);S.Audit.Append(actor,"用户核对文档",id,null,token);return next;});}}
    public DocumentFinal FinalizeDocument(string id,IDocumentExporter exporter)
    {
        // For a record that is already FINAL or SENT, it verifies the stored files and returns the
        // existing final, so repeated calls create no new files.
        lock(S.Gate){var actor=Actor();var d=Get(id);if(d.State is DocumentState.FINAL or DocumentState.SENT){Verify(id);return Final(id);}
        // The exporter must be the version recorded at preview time, so the final render matches
        // what was reviewed.
        if(d.PreviewEngineVersion!=exporter.Version)throw new InvalidOperationException("文档引擎已升级，请重新预览核对。");
        if(d.State!=DocumentState.REVIEWED)throw new InvalidOperationException("请先预览并确认关键交易资料。");
        var blockers=Validate(id).Where(i=>!i.Warning).ToArray();if(blockers.Length>0)throw new InvalidOperationException(string.Join("\n",blockers.Select(i=>i.Message)));
        var rendered=exporter.Render(d.Snapshot,d.Template,false);CheckOutputs(rendered,d.Type);
        // Each finalization writes to a new GUID directory under the store, so earlier final files
        // are never overwritten.
        var dir="file-versions/documents/"+Guid.NewGuid().ToString("N");Directory.CreateDirectory(Path.Combine(S.Paths.Store,dir));var files=new List<ManagedDocumentFile>();
        // CreateNew throws if the file exists, and WriteThrough with Flush(true) pushes the bytes
        // to disk before the path, SHA-256 and length are recorded.
        foreach(var file in rendered){var rel=$"{dir}/{d.Number}.{file.Extension}";using(var o=new FileStream(Path.Combine(S.Paths.Store,rel),FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){o.Write(file.Bytes);o.Flush(true);}files.Add(new(file.Extension,rel,Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(file.Bytes)),file.Bytes.LongLength));}
        // CI and PL carry no baseline option, so the baseline id falls back to the
        // SHIPMENT.BASELINE field of the snapshot.
        var final=new DocumentFinal(id,d.OrderId,d.QuoteId,d.Options.BaselineId??d.Snapshot.Fields.GetValueOrDefault("SHIPMENT.BASELINE"),d.Version,d.Template.TemplateId,d.Template.Version,EngineVersion,d.Snapshot,files.ToArray(),actor.Id,Now);
        return S.Db.Write(()=>{S.Db.Execute("INSERT INTO document_finals VALUES($i,$j)",("$i",id),("$j",Json(final)));Write(d with{State=DocumentState.FINAL,Revision=d.Revision+1});S.Audit.Append(actor,"生成正式文档",id,null,final);return final;});}
    }
    /// <summary>
    /// Throws when the document was never finalized.
    /// </summary>
    public DocumentFinal Final(string id){lock(S.Gate){S.Auth.Require(Permission.ReadEnterprise);return S.Db.Query("SELECT data_json FROM document_finals WHERE document_id=$i",r=>OrderService.Decode<DocumentFinal>(r.GetString(0)),("$i",id)).SingleOrDefault()??throw new InvalidOperationException("尚无正式文件。");}}
    /// <summary>
    /// Any missing file, length difference or SHA-256 mismatch against the recorded values throws.
    /// </summary>
    public void Verify(string id){lock(S.Gate)foreach(var file in Final(id).Files){var p=Path.Combine(S.Paths.Store,file.RelativePath);if(!File.Exists(p)||new FileInfo(p).Length!=file.Length||Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(p)))!=file.Sha256)throw new InvalidDataException("正式文件缺失或被外部修改，已阻止使用。请从已验证备份恢复。");}}
    /// <summary>
    /// Reads only after Verify passes. Single throws if no final file has that extension.
    /// </summary>
    public byte[] ReadFile(string id,string extension){lock(S.Gate){Verify(id);var f=Final(id).Files.Single(x=>x.Extension==extension);return File.ReadAllBytes(Path.Combine(S.Paths.Store,f.RelativePath));}}
    /// <summary>
    /// Exports FINAL or SENT records only. Targets inside the managed root or the application
    /// directory are refused by a case-insensitive prefix test, and CreateNew refuses an existing
    /// target file.
    /// </summary>
    public void Export(string id,string extension,string target){lock(S.Gate){var actor=Actor();if(Get(id).State is not(DocumentState.FINAL or DocumentState.SENT))throw new InvalidOperationException("只能导出未作废的正式文件。");var targetFull=Path.GetFullPath(target);var managedRoot=Path.GetFullPath(S.Paths.Root)+Path.DirectorySeparatorChar;if(targetFull.StartsWith(managedRoot,StringComparison.OrdinalIgnoreCase)||targetFull.StartsWith(Path.GetFullPath(AppContext.BaseDirectory),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("请导出到独立文件夹，不要覆盖软件或业务管理目录。");
            using(var f=new FileStream(targetFull,FileMode.CreateNew))f.Write(ReadFile(id,extension));S.Audit.Append(actor,"导出正式文档副本",id,null,new{extension});}}
    /// <summary>
    /// Based on SENT events, so it stays true after a later VOID.
    /// </summary>
    public bool WasSent(string id)
    {
        lock(S.Gate){S.Auth.Require(Permission.ReadEnterprise);return Convert.ToInt32(S.Db.Scalar("SELECT COUNT(*) FROM document_events WHERE document_id=$i AND kind='SENT'",("$i",id)))>0;}
    }
    public void MarkSent(string id,string recipient)=>Transition(id,DocumentState.SENT,recipient);
    public void Void(string id,string reason)=>Transition(id,DocumentState.VOID,reason);
    /// <summary>
    /// The text must be non-blank and at most 2000 characters. Only FINAL or SENT records move, so
    /// SENT can be recorded again for another recipient, and either state can be voided. The event,
    /// state change and audit entry share one write.
    /// </summary>
    private void Transition(string id,DocumentState state,string text)
    {
        lock(S.Gate){var actor=Actor();var d=Get(id);if(string.IsNullOrWhiteSpace(text)||text.Length>2000)throw new ArgumentException(state==DocumentState.SENT?"请填写接收方。":"请填写作废原因。");
            if(d.State is not(DocumentState.FINAL or DocumentState.SENT))throw new InvalidOperationException("当前状态不能执行此操作。");
            // Marking as sent first verifies the stored files.
            if(state==DocumentState.SENT)Verify(id);
            S.Db.Write(()=>{S.Db.Execute("INSERT INTO document_events VALUES($i,$d,$k,$v,$a,$u)",("$i",Guid.NewGuid().ToString("N")),("$d",id),("$k",state.ToString()),("$v",text),("$a",actor.Id),("$u",Now));
                Write(d with{State=state,Revision=d.Revision+1});S.Audit.Append(actor,state==DocumentState.SENT?"标记文档已发送":"作废正式文档",id,d.State,new{state,text});return 0;});}
    }
    /// <summary>
    /// Supplies shipment data for CI and PL. While it is null, those documents cannot be built.
    /// </summary>
    public IShipmentDocumentSource? ShipmentSource { get; set; }
    /// <summary>
    /// Rebuilds the snapshot from current sources but keeps the old fingerprint, so only content
    /// differences count. Equal hashes give no issue. A failed build or a difference gives a
    /// warning issue, with a resend note when the document was sent.
    /// </summary>
    public DocumentIssue[] ShipmentWarnings(string id) { lock(S.Gate){var d=Get(id); if(d.Options.ShipmentId==null||d.State==DocumentState.VOID)return[];
        try{var latest=Build(d.QuoteId,d.Template,d.Options,d.Number)with{SourceFingerprint=d.Snapshot.SourceFingerprint}; if(Hash(latest)==Hash(d.Snapshot))return Array.Empty<DocumentIssue>();}
        catch(Exception e)when(e is InvalidOperationException or ArgumentException or InvalidDataException or IOException){return[new("SHIPMENT","本批来源需要重新核对："+e.Message+(WasSent(id)?"旧文件曾对外发送，请确认相关方收到新版本。":""),"SHIPMENT",true)];}
        return[new("SHIPMENT","当前文件基于旧的实际货物资料，需要检查是否另建新版本。"+(WasSent(id)?"旧文件曾对外发送，请确认相关方收到新版本。":""),"SHIPMENT",true)];}}
    private void InitializeExtended(){foreach(var m in ExtendedDocumentRules.SeedModules())InsertModule(m);}
    /// <summary>
    /// A module must have a version of at least 1, a source reference, a verified date, a content
    /// version and English text. Its optional flag and titles must match the seed module with the
    /// same id. Stored versions cannot change.
    /// </summary>
    private void InsertModule(ContractModule m)
    {
        if(m.Version<1||string.IsNullOrWhiteSpace(m.SourceReference)||m.VerifiedDate==default||string.IsNullOrWhiteSpace(m.ContentVersion)||string.IsNullOrWhiteSpace(m.EnglishText))throw new ArgumentException("条款版本与核验依据不完整。");
        var required=ExtendedDocumentRules.SeedModules().SingleOrDefault(x=>x.Id==m.Id)??throw new ArgumentException("未登记条款模块。");
        if(required.Optional!=m.Optional||required.English!=m.English||required.Chinese!=m.Chinese)throw new ArgumentException("模块身份不能混用，Force Majeure与Hardship分别保存。");
        var old=(string?)S.Db.Scalar("SELECT data_json FROM contract_modules WHERE id=$i AND version=$v",("$i",m.Id),("$v",m.Version));
        if(old!=null){if(old!=Json(m))throw new InvalidOperationException("条款历史版本不可覆盖。");return;}
        S.Db.Execute("INSERT INTO contract_modules VALUES($i,$v,$j)",("$i",m.Id),("$v",m.Version),("$j",Json(m)));
    }
    /// <summary>
    /// Returns every module version, newest first.
    /// </summary>
    public ContractModule[] Modules(){lock(S.Gate){S.Auth.Require(Permission.ReadEnterprise);return S.Db.Query("SELECT data_json FROM contract_modules ORDER BY version DESC",r=>OrderService.Decode<ContractModule>(r.GetString(0))).ToArray();}}
    public void AddModule(ContractModule m){lock(S.Gate){var a=S.Auth.Require(Permission.EditEnterprise);S.Db.Write(()=>{InsertModule(m);S.Audit.Append(a,"登记审核条款版本",m.Id,null,m);return 0;});}}
    public string SaveLegalDefault(Dictionary<string,LegalChoice> choices,string evidence)
    {
        // Every legal key must be present, defined, not Pending and have a value and evidence.
        // Extra keys are stored too.
        lock(S.Gate){var a=S.Auth.Require(Permission.EditEnterprise);if(string.IsNullOrWhiteSpace(evidence)||ExtendedDocumentRules.LegalKeys.Any(k=>!choices.ContainsKey(k)||choices[k].State==LegalChoiceState.Pending||!Enum.IsDefined(choices[k].State)||string.IsNullOrWhiteSpace(choices[k].Evidence)||string.IsNullOrWhiteSpace(choices[k].Value)))throw new ArgumentException("企业方案需要完整选择及审核依据。");
            // Each stored choice is marked EnterpriseDefault with its Evidence set to the new row
            // id. ValidateExtended later looks that row up to confirm the choice was not altered.
            var id=Guid.NewGuid().ToString("N");var values=choices.ToDictionary(x=>x.Key,x=>x.Value with{State=LegalChoiceState.EnterpriseDefault,Evidence=id});
            S.Db.Write(()=>{S.Db.Execute("INSERT INTO contract_defaults VALUES($i,$j,$a,$u)",("$i",id),("$j",Json(values)),("$a",a.Id),("$u",Now));S.Audit.Append(a,"登记企业法律审核方案",id,null,new{values,evidence});return 0;});return id;}
    }
    /// <summary>
    /// Round-trip UTC strings sort as text in time order, so the last saved default comes first.
    /// </summary>
    public Dictionary<string,LegalChoice>? LatestLegalDefault(){lock(S.Gate){S.Auth.Require(Permission.ReadEnterprise);var j=(string?)S.Db.Scalar("SELECT data_json FROM contract_defaults ORDER BY utc DESC LIMIT 1");return j==null?null:OrderService.Decode<Dictionary<string,LegalChoice>>(j);}}
    /// <summary>
    /// Resolves each requested module by id and version. Single throws when one is not registered.
    /// </summary>
    private ContractModule[] Selected(ContractDetails c)=>c.Modules.Select(m=>Modules().Single(x=>x.Id==m.Id&&x.Version==m.Version)).ToArray();
    /// <summary>
    /// Adds data by type in independent steps: contract clauses, shipment data for CI and PL,
    /// internal details, then inspection data. Each step may replace fields, lines, logo and
    /// fingerprint.
    /// </summary>
    private DocumentSnapshot ExtendSnapshot(DocumentSnapshot s,DocumentTemplate t,DocumentOptions o,string quoteId)
    {
        var f=s.Fields;var lines=s.Lines;var source=s.SourceFingerprint;var logo=s.Logo;
        if(t.DocumentType==DocumentType.Contract)
        {
            // Contract values come from the options, and missing options fall back to empty
            // details.
            var c=o.Contract??new ContractDetails();var modules=Selected(c);f["CONTRACT.SOURCE"]="Order "+f["ORDER.NUMBER"]+" / Quote V"+s.QuoteVersion;
            f["CONTRACT.QUALITY"]=c.QualityBasis;f["CONTRACT.INSPECTION"]=string.Join("\n",new[]{c.Inspector,c.InspectionWhen,c.InspectionWhere,c.NoticeMethod,c.Evidence}.Where(x=>x.Length>0));
            // Each payment becomes one line. Deposit at 30 with amount 3000 and trigger "On
            // signing" prints "Deposit: 30% / 3000 USD / On signing".
            f["CONTRACT.DOCUMENTS"]=c.RequiredDocuments;f["CONTRACT.MARKS"]=c.Marks;f["CONTRACT.SPECIAL"]=c.SpecialConditions;f["PAYMENT.SCHEDULE"]=string.Join("\n",c.Payments.Select(p=>$"{p.Name}: {D(p.Percent)}% / {D(p.Amount)} {f["QUOTE.CURRENCY"]} / {p.Trigger}"));
            // One line per legal key. Non-English templates add the Chinese label, and a missing
            // or Pending choice prints "PENDING / 待确认".
            f["PAYMENT.CHARGES"]=c.BankCharges;f["CONTRACT.LEGAL"]=string.Join("\n",ExtendedDocumentRules.LegalKeys.Select((k,i)=>k+" / "+(t.Language=="en"?"":ExtendedDocumentRules.LegalLabels[i]+": ")+(c.Choices.TryGetValue(k,out var w)&&w.State!=LegalChoiceState.Pending?w.Value:"PENDING / 待确认")));
            // Each clause ends with its id, version and content version, and non-English templates
            // put the Chinese text above the English text.
            foreach(var m in modules)f["CLAUSE."+m.Id]=(t.Language=="en"?m.EnglishText:m.ChineseText+"\n"+m.EnglishText)+$"\n[{m.Id} V{m.Version}; {m.ContentVersion}]";
            // The fingerprint now also covers the chosen modules, so a different module selection
            // changes it.
            source=Hash(new{s.SourceFingerprint,modules});
        }
        if(t.DocumentType is DocumentType.CI or DocumentType.PL)
        {
            // CI and PL need a shipment source and a shipment id, so order totals cannot stand in
            // for the shipment.
            if(ShipmentSource==null||string.IsNullOrWhiteSpace(o.ShipmentId))throw new InvalidOperationException("实际出货数据尚未接入。不能用总订单数量伪造商业发票或装箱单。");
            // The concrete ShipmentService is asked for the template language. Other sources are
            // read without one.
            var shipment=(ShipmentSource is ShipmentService concrete?concrete.Read(o.ShipmentId,t.Language):ShipmentSource.Read(o.ShipmentId));
            var q=S.Pricing.Get(quoteId);
            // The shipment must belong to the same order and quote, name a baseline and have
            // confirmed actual data.
            if(shipment.OrderId!=q.Version.OrderId||shipment.QuoteId!=quoteId||string.IsNullOrWhiteSpace(shipment.BaselineId)||!shipment.ActualConfirmed)
                throw new ArgumentException("需要同一业务已确认的成交及本批实际出货数据。");
            var deal=KnownShipmentBaseline(shipment);
            var baseline=shipment.BaselineSnapshot??throw new ArgumentException("缺少冻结成交快照，不能使用当前主数据代替。");
            DocumentDictionary.ValidateSnapshot(baseline,DocumentType.Quotation);
            // With a known baseline, the frozen snapshot must hash-equal a fresh BaselineSnapshot
            // in this language, which also needs EditOrders.
            if(deal!=null&&Hash(baseline)!=Hash(BaselineSnapshot(deal.Id,t.Language)))throw new ArgumentException("实际出货必须引用真实冻结成交快照。");
            // Without a known baseline, the frozen snapshot must have as many lines as the quote.
            if(baseline.QuoteId!=quoteId||deal==null&&baseline.Lines.Length!=q.Version.Customer.Lines.Length)throw new ArgumentException("成交快照报价引用不匹配。");
                var number=f["DOCUMENT.NUMBER"];var date=f["DOCUMENT.DATE"];
            // Header fields come from the frozen snapshot. Only the number, date and notes of this
            // document are kept.
            f=new Dictionary<string,string>(baseline.Fields){["DOCUMENT.NUMBER"]=number,["DOCUMENT.DATE"]=date,["DOCUMENT.NOTES"]=o.Notes};
            f["SHIPMENT.REFERENCE"]=shipment.Id;f["SHIPMENT.BASELINE"]=shipment.BaselineId;f["SHIPMENT.CONSIGNEE"]=shipment.Consignee;f["SHIPMENT.ADDRESS"]=shipment.ConsigneeAddress;
            // Each shipment line copies its frozen source line. Without a known baseline, the
            // price and currency must still equal the quote.
            lines=shipment.Lines.Select(l=>{if(l.QuoteLine<0||l.QuoteLine>=baseline.Lines.Length)throw new ArgumentException("出货产品引用无效。");var line=new Dictionary<string,string>(baseline.Lines[l.QuoteLine]);if(deal==null&&(line.GetValueOrDefault("PRODUCT.PRICE")!=D(q.Version.Customer.Lines[l.QuoteLine].UnitPrice)||f.GetValueOrDefault("QUOTE.CURRENCY")!=q.Version.Customer.Currency))throw new ArgumentException("成交价格与引用报价不一致，需要明确新成交来源。");
                // The amount is rounded from quantity times price: 3 × 1.255 gives 3.765, which
                // becomes 3.77 with 2 digits and AwayFromZero. A CI line with an exact shipment
                // price takes that amount and derives the unit price from it.
                line["PRODUCT.QUANTITY"]=D(l.Quantity);line["PRODUCT.UNIT"]=l.Unit;line["PRODUCT.ORIGIN"]=l.OriginConfirmed?l.Origin:"";line["PRODUCT.ITEM_ID"]=l.ItemId;line["PRODUCT.SOURCE_LINE"]=l.QuoteLine.ToString(System.Globalization.CultureInfo.InvariantCulture);line["PRODUCT.AMOUNT"]=D(decimal.Round(l.Quantity*decimal.Parse(line["PRODUCT.PRICE"],System.Globalization.CultureInfo.InvariantCulture),deal?.CurrencyDigits??q.Version.Internal.Result.CurrencyDigits,deal?.Terms.Precision?.Rounding.Mode??q.Version.Internal.Input.Precision?.Rounding.Mode??MidpointRounding.AwayFromZero));if(t.DocumentType==DocumentType.CI&&deal?.Terms.Precision?.Profiles.Any(p=>p.ItemId==l.ItemId&&p.Experience!=null)==true&&S.PricingExperience.ShipmentPrice(shipment.Id,l.ItemId)is{} exact){line["PRODUCT.PRICE"]=D(exact.ExactAmount/l.Quantity);line["PRODUCT.AMOUNT"]=D(exact.ExactAmount);PricingDocumentFields.Apply(line,exact,deal.Terms.Currency);}return line;}).ToArray();
            // The total is the sum of the line amounts, so it matches the lines by construction.
            f["QUOTE.TOTAL"]=D(lines.Sum(l=>decimal.Parse(l["PRODUCT.AMOUNT"],System.Globalization.CultureInfo.InvariantCulture)));
            // The BIZ-OUT-1.1 format shows package numbers and product names instead of internal
            // ids. With a known baseline it also swaps the shipment reference for the shipment
            // number.
            var publicFormat=t.ContentVersion=="BIZ-OUT-1.1";
            if(publicFormat&&deal!=null)f["SHIPMENT.REFERENCE"]=S.Shipments.Get(shipment.Id).Number;
            // Single throws when an item appears on more than one shipment line or on none.
            string Name(string item)=>baseline.Lines[shipment.Lines.Single(l=>l.ItemId==item).QuoteLine].GetValueOrDefault("PRODUCT.NAME","");
                // A package prints as "<label>: <type>; <count> packages; NW …; GW …; L x W x H m;
                // <cbm> m³; <marks>", followed by its contents.
                f["PACKING.PACKAGES"]=string.Join("\n",shipment.Packages.Select((p,index)=>(publicFormat?"Package "+(index+1):p.Id)+$": {p.Type}; {p.Count} packages; NW {D(p.NetKg)} kg; GW {D(p.GrossKg)} kg; {D(p.LengthM)} x {D(p.WidthM)} x {D(p.HeightM)} m; {D(p.Cbm)} m³; {p.Marks}\n"+string.Join("; ",p.Contents.Select(x=>(publicFormat?Name(x.ItemId):x.ItemId)+": "+D(x.Quantity)))));
            // Quantities are summed per unit, for example "120 pcs; 40 sets".
            f["PACKING.TOTALS"]=$"Packages {shipment.Packages.Sum(p=>p.Count)}; NW {D(shipment.Packages.Sum(p=>p.NetKg))} kg; GW {D(shipment.Packages.Sum(p=>p.GrossKg))} kg; {D(shipment.Packages.Sum(p=>p.Cbm))} m³\n"+
                string.Join("; ",shipment.Lines.GroupBy(l=>l.Unit).Select(g=>D(g.Sum(l=>l.Quantity))+" "+g.Key));
            // Packing lists drop prices, amounts, pricing fields, the total and the currency.
            if(t.DocumentType==DocumentType.PL)
            {foreach(var l in lines){l.Remove("PRODUCT.PRICE");l.Remove("PRODUCT.AMOUNT");foreach(var f0 in PricingDocumentFields.Fields)l.Remove(f0.Key);}f.Remove("QUOTE.TOTAL");f.Remove("QUOTE.CURRENCY");}
            // The fingerprint becomes the shipment hash, so ShipmentWarnings reacts to any change
            // in shipment data.
            source=Hash(shipment);logo=baseline.Logo;
        }
        if(ExtendedDocumentRules.Internal(t.DocumentType))
        {
            // Missing internal details print empty parts and no date.
            var q=S.Pricing.Get(quoteId);var details=o.Internal??new("","","","","",null,false);
            f["INTERNAL.DETAILS"]=$"Purpose: {details.Purpose}\nResponsible: {details.Responsible}\nStandard: {details.Standard}\nObservations: {details.Observations}\nEvidence: {details.Evidence}\nDate: {details.Date:yyyy-MM-dd}";
            if(t.DocumentType==DocumentType.CostSheet)
            {
                // Cost sheets list every quote cost line and the calculated cost, profit and
                // formula version.
                f["INTERNAL.COSTS"]=string.Join("\n",q.Version.Internal.Input.Costs.Select(c=>$"{c.Category}: {c.Amount} {c.Currency}; {c.Basis}; {c.Certainty}; Source: {c.Source}; Date: {c.Date:yyyy-MM-dd}; {c.Notes}"));
                f["INTERNAL.RESULT"]=$"Cost: {D(q.Version.Internal.Result.TotalCost)} {q.Version.Customer.Currency}\nExpected profit: {D(q.Version.Internal.Result.Profit)} {q.Version.Customer.Currency}\nCalculation: {q.Version.Internal.FormulaVersion}";
            }
            // Internal types other than the cost sheet lose all prices, amounts and the total.
            if(t.DocumentType!=DocumentType.CostSheet)
                foreach(var l in lines){l.Remove("PRODUCT.PRICE");l.Remove("PRODUCT.AMOUNT");foreach(var f0 in PricingDocumentFields.Fields)l.Remove(f0.Key);}
                    if(t.DocumentType!=DocumentType.CostSheet)f.Remove("QUOTE.TOTAL");
        }if(o.InspectionId!=null)
        {
            // Inspection data may only enter InspectionRecord documents.
            if(t.DocumentType!=DocumentType.InspectionRecord)throw new ArgumentException("验货内部资料不能进入其他客户文件。");
            var order=S.Pricing.Get(quoteId).Version.OrderId;var inspection=S.Inspection.Inspections(order).SingleOrDefault(i=>i.Id==o.InspectionId)??throw new ArgumentException("验货版本不存在。");
            // The inspection must use the same baseline the options name, and that baseline must
            // come from this quote.
            if(o.BaselineId!=inspection.Baseline.Id)throw new ArgumentException("验货记录必须引用自身冻结成交版本。");
            if(inspection.Baseline.SourceQuoteId!=quoteId)throw new ArgumentException("验货成交来源与引用报价不同。");
            // Each evidence attachment is read again and its SHA-256 is compared with the recorded
            // value.
            foreach(var e in inspection.Evidence)if(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(S.Masters.ReadAttachment(e.AttachmentId).Item2))!=e.Sha256)throw new InvalidDataException("验货附件缺失或已改变。");
            // Header fields come from the baseline PI snapshot, keeping this document's number,
            // date and notes.
            var snapshot=BaselineSnapshot(inspection.Baseline.Id,t.Language);var number=f["DOCUMENT.NUMBER"];var date=f["DOCUMENT.DATE"];
            f=new Dictionary<string,string>(snapshot.Fields){["DOCUMENT.NUMBER"]=number,["DOCUMENT.DATE"]=date,["DOCUMENT.NOTES"]=o.Notes};logo=snapshot.Logo;
            f["INTERNAL.DETAILS"]=$"INTERNAL / 内部验货记录 V{inspection.Version} · {inspection.Status}\nBaseline: {inspection.Baseline.Id}\nQuality: {inspection.Baseline.Terms.Quality}\nApproved Sample: {inspection.Baseline.Terms.Samples}\nActor: {inspection.Actor} / {inspection.Utc}\n{inspection.Note}\n"+
                string.Join("\n",inspection.Quantities.Select(q=>$"{inspection.Baseline.Terms.Lines.Single(l=>l.Id==q.ProductId).Name}: produced {q.Produced}; qualified {q.Qualified}; rejected {q.Rejected}; pending {q.Pending}; {q.DifferenceReason}"))+"\n"+
                string.Join("\n",inspection.Checks.Select(c=>$"{inspection.Baseline.Terms.Lines.Single(l=>l.Id==c.ProductId).Name}: {c.Name} / {c.Result} / {c.Note}"))+
                "\nEvidence: "+string.Join("; ",inspection.Evidence.Select(e=>e.AttachmentId+" SHA256 "+e.Sha256));
            // Line quantities become the qualified count of the baseline line at the same index,
            // and prices are removed.
            lines=snapshot.Lines.Select((l,index)=>{var line=new Dictionary<string,string>(l){["PRODUCT.QUANTITY"]=D(inspection.Quantities.Single(q=>q.ProductId==inspection.Baseline.Terms.Lines[index].Id).Qualified)};line.Remove("PRODUCT.PRICE");line.Remove("PRODUCT.AMOUNT");return line;}).ToArray();
            // The fingerprint becomes the inspection hash.
            f.Remove("QUOTE.TOTAL");source=Hash(inspection);
        }return s with{Fields=f,Lines=lines,Logo=logo,SourceFingerprint=source};
    }
    /// <summary>
    /// CI and PL take the rounding mode from the known shipment baseline, then from the quote.
    /// Other documents use the baseline when one is set, otherwise the quote. AwayFromZero is the
    /// default when neither defines one.
    /// </summary>
    private System.MidpointRounding DocumentRounding(DocumentRecord d)
        =>d.Type is DocumentType.CI or DocumentType.PL?KnownShipmentBaseline(ShipmentSource!.Read(d.Options.ShipmentId!))?.Terms.Precision?.Rounding.Mode??S.Pricing.Get(d.QuoteId).Version.Internal.Input.Precision?.Rounding.Mode??MidpointRounding.AwayFromZero:
            d.Options.BaselineId==null?S.Pricing.Get(d.QuoteId).Version.Internal.Input.Precision?.Rounding.Mode??MidpointRounding.AwayFromZero:S.Baselines.Get(d.Options.BaselineId).Data.Terms.Precision?.Rounding.Mode??MidpointRounding.AwayFromZero;
    private void ValidateExtended(DocumentRecord d,List<DocumentIssue> issues)
    {
        void Error(string key,string msg)=>issues.Add(new(key,msg,"EXTENDED",false));
        // Line arithmetic is checked for every type except PL and internal types. Inside this
        // block, the CI or PL test can only match CI.
        if(d.Type!=DocumentType.PL&&!ExtendedDocumentRules.Internal(d.Type))
        {
            var currencyDigits=d.Options.BaselineId==null?S.Pricing.Get(d.QuoteId).Version.Internal.Result.CurrencyDigits:S.Baselines.Get(d.Options.BaselineId).Data.CurrencyDigits;
            if(d.Type is DocumentType.CI or DocumentType.PL)currencyDigits=KnownShipmentBaseline(ShipmentSource!.Read(d.Options.ShipmentId!))?.CurrencyDigits??currencyDigits;
            decimal lineTotal=0;
            foreach(var l in d.Snapshot.Lines)
            {
                // Each line needs quantity and price above zero, and the amount must equal their
                // rounded product. 3 × 1.255 with 2 digits must read 3.77 under AwayFromZero and
                // 3.76 under ToEven.
                if(!decimal.TryParse(l.GetValueOrDefault("PRODUCT.QUANTITY"),System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.InvariantCulture,out var q)||!decimal.TryParse(l.GetValueOrDefault("PRODUCT.PRICE"),System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.InvariantCulture,out var p)||
                    !decimal.TryParse(l.GetValueOrDefault("PRODUCT.AMOUNT"),System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.InvariantCulture,out var a)||q<=0||p<=0||decimal.Round(q*p,currencyDigits,DocumentRounding(d))!=a)Error("DOCUMENT.MATH","数量、单价、金额关系错误。");
                else {if(!PricingDocumentFields.MathValid(l,a,currencyDigits,DocumentRounding(d)))Error("DOCUMENT.PRICE_BASIS","计价基数与金额不一致。");lineTotal+=a;}
            }
            // QUOTE.TOTAL must equal the sum of the valid line amounts exactly. A missing or
            // unparsable total fails too.
            if(!decimal.TryParse(d.Snapshot.Fields.GetValueOrDefault("QUOTE.TOTAL"),System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.InvariantCulture,out var total)||lineTotal!=total)Error("DOCUMENT.TOTAL","文档总额与明细合计不一致。");
        }
        if(d.Type==DocumentType.Contract)
        {
            var c=d.Options.Contract??new ContractDetails();
            // Each legal key needs a defined, non-Pending choice with a value and evidence. An
            // EnterpriseDefault choice must still equal the one stored under its evidence id.
            foreach(var(k,i)in ExtendedDocumentRules.LegalKeys.Select((k,i)=>(k,i)))if(!c.Choices.TryGetValue(k,out var v)||v.State==LegalChoiceState.Pending||!Enum.IsDefined(v.State)||string.IsNullOrWhiteSpace(v.Value)||string.IsNullOrWhiteSpace(v.Evidence))Error(k,"请明确确认："+ExtendedDocumentRules.LegalLabels[i]);
            else if(v.State==LegalChoiceState.EnterpriseDefault&&(S.Db.Scalar("SELECT data_json FROM contract_defaults WHERE id=$i",("$i",v.Evidence))is not string d0||OrderService.Decode<Dictionary<string,LegalChoice>>(d0).GetValueOrDefault(k)!=v))Error(k,"企业法律方案不存在或已被修改。");
            if(!c.TextReviewed||string.IsNullOrWhiteSpace(c.ReviewReference))Error("CONTRACT.REVIEW","请使用企业审核方案或专业确认，并登记条款审核依据。");
            // Module ids must not repeat, and every non-optional seed module must be selected.
            // Selected throws before this check when a requested version is missing.
            var modules=Selected(c);if(c.Modules.Select(m=>m.Id).Distinct().Count()!=c.Modules.Length||ExtendedDocumentRules.SeedModules().Where(m=>!m.Optional).Any(m=>!modules.Any(x=>x.Id==m.Id)))Error("CONTRACT.MODULES","合同必需模块缺失或重复。");
            // Percentages must sum to exactly 100, no percent or amount may be negative, and each
            // payment needs a trigger.
            if(c.Payments.Length==0||c.Payments.Sum(p=>p.Percent)!=100||c.Payments.Any(p=>p.Percent<0||p.Amount<0||string.IsNullOrWhiteSpace(p.Trigger)))Error("PAYMENT.SCHEDULE","付款比例合计必须为100%，金额非负，触发条件必须明确。");
            var q=S.Pricing.Get(d.QuoteId);var dealBaseline=d.Options.BaselineId==null?null:S.Baselines.Get(d.Options.BaselineId).Data;
            var dealTotal=dealBaseline?.Terms.Total??q.Version.Customer.Total;var dealDigits=dealBaseline?.CurrencyDigits??q.Version.Internal.Result.CurrencyDigits;
            if(dealBaseline!=null)
            {
                // With a baseline, the payment plan must serialize identically to the baseline's
                // non-empty schedule.
                if(dealBaseline.Terms.PaymentSchedule.Length==0||Json(c.Payments)!=Json(dealBaseline.Terms.PaymentSchedule))
                    Error("PAYMENT.BASELINE","付款计划必须引用成交条件，请先补齐或通过订单变更修改。 ");
            }
            // Amounts must sum to the deal total. Without a baseline, each amount must also equal
            // its rounded share: total 10000 at 30% must be 3000.
            if(c.Payments.Sum(p=>p.Amount)!=dealTotal||dealBaseline==null&&c.Payments.Any(p=>decimal.Round(dealTotal*p.Percent/100,dealDigits,MidpointRounding.AwayFromZero)!=p.Amount))Error("PAYMENT.AMOUNT","付款金额、比例与合同总额不一致。");
            // Lists every missing text as one error. The literal "Good Quality", trimmed and
            // compared case-insensitively, does not count as a quality basis.
            if((dealBaseline==null?new[]{c.QualityBasis,c.Inspector,c.InspectionWhen,c.InspectionWhere,c.NoticeMethod,c.Evidence,c.RequiredDocuments,c.BankCharges}.Any(string.IsNullOrWhiteSpace):
                new[]{dealBaseline.Terms.Quality,dealBaseline.Terms.Inspection,c.RequiredDocuments,c.BankCharges}.Any(string.IsNullOrWhiteSpace))||(dealBaseline?.Terms.Quality??c.QualityBasis).Trim().Equals("Good Quality",StringComparison.OrdinalIgnoreCase))
            {
                var fields=(dealBaseline==null?new(string Name,string Value)[]{("质量依据",c.QualityBasis),("验货人员",c.Inspector),("验货时间",c.InspectionWhen),
                    ("验货地点",c.InspectionWhere),("问题通知方式",c.NoticeMethod),("验货证据",c.Evidence),("所需文件",c.RequiredDocuments),("银行费用约定",c.BankCharges)}:new(string Name,string Value)[]
                {("质量依据",dealBaseline.Terms.Quality),("验货约定",dealBaseline.Terms.Inspection),("所需文件",c.RequiredDocuments),("银行费用约定",c.BankCharges)})
                .Where(x=>string.IsNullOrWhiteSpace(x.Value)).Select(x=>x.Name).ToList();
                if((dealBaseline?.Terms.Quality??c.QualityBasis).Trim().Equals("Good Quality",StringComparison.OrdinalIgnoreCase))fields.Add("明确的质量依据");
                Error("CONTRACT.QUALITY","请补齐："+string.Join("、",fields)+"。");
            }
        }
        if(d.Type is DocumentType.CI or DocumentType.PL)
        {
            var s=ShipmentSource!.Read(d.Options.ShipmentId!);var quote=S.Pricing.Get(d.QuoteId).Version.Customer;
            // Without a known baseline, the quote's customer lines serve as the source lines.
            var deal=KnownShipmentBaseline(s);var sourceLines=deal?.Terms.Lines.Select(l=>new CustomerQuoteLine(l.Name,l.EnglishName,l.Specification,l.Quantity,l.Unit,l.UnitPrice,l.Amount)).ToArray()??quote.Lines;
            // Shipment lines must be non-empty with unique items, a positive quantity, a valid
            // source index, the same unit, and the baseline item when known. Quantities per source
            // line may not exceed the source: 60 plus 50 against 100 fails.
            if(s.Lines.Length==0||s.Lines.Select(l=>l.ItemId).Distinct().Count()!=s.Lines.Length||s.Lines.Any(l=>l.Quantity<=0||l.QuoteLine<0||l.QuoteLine>=sourceLines.Length||l.Unit!=sourceLines[l.QuoteLine].Unit||l.Quantity>sourceLines[l.QuoteLine].Quantity||(deal!=null&&l.ItemId!=deal.Terms.Lines[l.QuoteLine].Id))||
                s.Lines.GroupBy(l=>l.QuoteLine).Any(g=>g.Sum(l=>l.Quantity)>sourceLines[g.Key].Quantity))Error("SHIPMENT.QUANTITY","本批产品、数量、单位或成交引用不正确。");
            if(string.IsNullOrWhiteSpace(s.Consignee)||string.IsNullOrWhiteSpace(s.ConsigneeAddress))Error("SHIPMENT.CONSIGNEE","请补齐本批收货人和地址。");
            if(d.Type==DocumentType.CI&&s.Lines.Any(l=>!l.OriginConfirmed||string.IsNullOrWhiteSpace(l.Origin)))Error("PRODUCT.ORIGIN","原产地尚未确认，不能自动推断。");
            if(d.Type==DocumentType.PL)
            {
                // Packages need unique ids, a positive count, gross weight at or above net, and
                // positive dimensions. Cbm must equal L×W×H×count within 0.000001, so
                // 0.5×0.4×0.3×10 must be 0.6, and every content must be a shipped item.
                if(s.Packages.Length==0||s.Packages.Select(p=>p.Id).Distinct().Count()!=s.Packages.Length||s.Packages.Any(p=>p.Count<=0||p.NetKg<0||p.GrossKg<p.NetKg||p.LengthM<=0||p.WidthM<=0||p.HeightM<=0||Math.Abs(p.Cbm-p.LengthM*p.WidthM*p.HeightM*p.Count)>.000001m||string.IsNullOrWhiteSpace(p.Type)||p.Contents.Any(x=>x.Quantity<=0||!s.Lines.Any(l=>l.ItemId==x.ItemId))))Error("PACKING","箱数、净毛重或米制尺寸/总体积不正确。");
                // Package contents for each shipped item must sum to exactly its shipped quantity.
                foreach(var l in s.Lines)if(s.Packages.SelectMany(p=>p.Contents).Where(x=>x.ItemId==l.ItemId).Sum(x=>x.Quantity)!=l.Quantity)Error("PACKING.QUANTITY","包装内产品数量合计与本批出货不符。");
            }
        }
        if(d.Type is DocumentType.CostSheet or DocumentType.InspectionRecord)
        {
            var details=d.Options.Internal??new("", "","","","",null,false);
            // Cost sheets and inspection records need confirmed details with a purpose and a
            // responsible person. Inspection records also need a date, a standard, observations
            // and evidence.
            if(!details.Confirmed||string.IsNullOrWhiteSpace(details.Purpose)||string.IsNullOrWhiteSpace(details.Responsible))Error("INTERNAL","请确认内部任务用途和负责人。文件不代表已开展生产业务。");
            if(d.Type==DocumentType.InspectionRecord&&(details.Date is null||new[]{details.Standard,details.Observations,details.Evidence}.Any(string.IsNullOrWhiteSpace)))Error("INTERNAL.INSPECTION","验货记录必须有实际日期、标准、观察结果及证据，不得预填合格。");
        }
    }
    public ConsistencyCheck[] Compare(string first,string second)
    {
        // Compares two records of the same order field by field and classifies each difference by
        // the relation the two documents should have.
        lock(S.Gate){var a=Get(first);var b=Get(second);if(a.OrderId!=b.OrderId)throw new ArgumentException("只能检查同一业务。");
            var checks=new List<ConsistencyCheck>();bool IsShipment(DocumentRecord db)=>db.Type is DocumentType.CI or DocumentType.PL;var shipmentComparison=IsShipment(a)||IsShipment(b);
            foreach(var key in new[]{"SELLER.NAME","BUYER.NAME","QUOTE.CURRENCY","QUOTE.TOTAL","TRADE.TERM","PAYMENT.TERMS","BANK.ACCOUNT","PACKING.DESCRIPTION","PACKING.TOTALS"})
            {
                var av=Strip(a.Snapshot.Fields.GetValueOrDefault(key),a,key);var bv=Strip(b.Snapshot.Fields.GetValueOrDefault(key),b,key);
                // A value missing on either side is an allowed difference. The shipment total
                // counts as consistent when both documents validate. Payment, bank and packing
                // differences need confirmation, and every other header field must be equal.
                var required=av==null||bv==null?ConsistencyKind.ALLOWED_DIFFERENCE:(shipmentComparison&&key=="QUOTE.TOTAL")?ConsistencyKind.LOGICALLY_CONSISTENT:key is "PAYMENT.TERMS" or "BANK.ACCOUNT" or "PACKING.DESCRIPTION"?ConsistencyKind.DIFFERENCE_REQUIRES_CONFIRMATION:ConsistencyKind.MUST_EQUAL;
                var ok=required==ConsistencyKind.ALLOWED_DIFFERENCE||av==bv;if(required==ConsistencyKind.LOGICALLY_CONSISTENT)ok=!Validate(first).Concat(Validate(second)).Any(i=>!i.Warning);
                // When the records use different baselines, a failed must-equal becomes a
                // difference that needs confirmation.
                if(a.Options.BaselineId!=b.Options.BaselineId&&required==ConsistencyKind.MUST_EQUAL&&!ok)required=ConsistencyKind.DIFFERENCE_REQUIRES_CONFIRMATION;checks.Add(new(key,required,ok,ok?"一致或符合来源关系":"请按成交版本和实际出货来源核对"));
            }
            foreach(var key in new[]{"PRODUCT.PRICE_BASIS","PRODUCT.PRICING_UNIT","PRODUCT.PRICING_PER","PRODUCT.SETTLEMENT"})
            {
                var left=a.Snapshot.Lines.Select(l=>l.GetValueOrDefault(key)).ToArray();var right=b.Snapshot.Lines.Select(l=>l.GetValueOrDefault(key)).ToArray();
                // A pricing key missing from every line of both records is skipped.
                if(left.All(v=>v==null)&&right.All(v=>v==null))continue;bool ok=left.SequenceEqual(right);
                // Differing pricing fields are accepted as a conversion only for non-shipment
                // records of the same quote with identical line amounts, where every line with
                // PRICING_PER passes the math check. Settlement differences always need
                // confirmation.
                bool converted=!shipmentComparison&&a.QuoteId==b.QuoteId&&a.Snapshot.Lines.Select(l=>l.GetValueOrDefault("PRODUCT.AMOUNT")).SequenceEqual(b.Snapshot.Lines.Select(l=>l.GetValueOrDefault("PRODUCT.AMOUNT")))
                    &&a.Snapshot.Lines.Concat(b.Snapshot.Lines).All(l=>!l.ContainsKey("PRODUCT.PRICING_PER")||PricingDocumentFields.MathValid(l,decimal.Parse(l["PRODUCT.AMOUNT"],System.Globalization.CultureInfo.InvariantCulture),S.Pricing.Get(a.QuoteId).Version.Internal.Result.CurrencyDigits,DocumentRounding(a)));
                checks.Add(new(key,ok?ConsistencyKind.MUST_EQUAL:converted&&key!="PRODUCT.SETTLEMENT"?ConsistencyKind.ALLOWED_DIFFERENCE:ConsistencyKind.DIFFERENCE_REQUIRES_CONFIRMATION,ok||(converted&&key!="PRODUCT.SETTLEMENT"),"比较计价单位/基数、等价金额与结算约定；差异需核对来源。"));
            }
            var al=a.Snapshot.Lines;var bl=b.Snapshot.Lines;
            if(IsShipment(a)&&!IsShipment(b))bl=al.Select(l=>b.Snapshot.Lines[int.Parse(l["PRODUCT.SOURCE_LINE"],System.Globalization.CultureInfo.InvariantCulture)]).ToArray();
            if(IsShipment(b)&&!IsShipment(a))al=bl.Select(l=>a.Snapshot.Lines[int.Parse(l["PRODUCT.SOURCE_LINE"],System.Globalization.CultureInfo.InvariantCulture)]).ToArray();
            foreach(var key in new[]{"PRODUCT.NAME","PRODUCT.MODEL","PRODUCT.SPECIFICATION","PRODUCT.QUANTITY","PRODUCT.UNIT","PRODUCT.PRICE","PRODUCT.AMOUNT"})
            {
                // Bilingual names are stripped to English. For shipment comparisons, quantity and
                // amount are judged by both records validating, not by equality.
                var left=al.Select(l=>Strip(l.GetValueOrDefault(key),a,key)).ToArray();var right=bl.Select(l=>Strip(l.GetValueOrDefault(key),b,key)).ToArray();bool required=shipmentComparison&&key is "PRODUCT.QUANTITY" or "PRODUCT.AMOUNT";
                var kind=required?ConsistencyKind.LOGICALLY_CONSISTENT:ConsistencyKind.MUST_EQUAL;var ok=left.SequenceEqual(right);
                if(kind==ConsistencyKind.LOGICALLY_CONSISTENT)ok=!Validate(first).Concat(Validate(second)).Any(i=>!i.Warning);
                // A key absent from every line on either side is an allowed difference.
                if(left.All(v=>v==null)||right.All(v=>v==null)){kind=ConsistencyKind.ALLOWED_DIFFERENCE;ok=true;}
                if(a.QuoteId!=b.QuoteId||a.Options.BaselineId!=b.Options.BaselineId)if(kind==ConsistencyKind.MUST_EQUAL&&!ok)kind=ConsistencyKind.DIFFERENCE_REQUIRES_CONFIRMATION;checks.Add(new(key,kind,ok,shipmentComparison?"出货数量以本批为准；逐项检查成交引用":"按引用的报价/成交版本检查"));
            }
            return checks.ToArray();}
    }
    /// <summary>
    /// Adds presentation fields only for lines whose profile has Experience data. A non-null guard
    /// message throws, which stops the whole build. Duplicate profiles for an item make
    /// SingleOrDefault throw.
    /// </summary>
    private void AddPricingFields(Dictionary<string,string>[] lines,PrecisionContext? context,decimal[] quantities,decimal[] prices,decimal[] amounts,string currency,int digits,string[] itemIds)
    {
        if(context==null)return;for(var i=0;i<lines.Length;i++){var profile=context.Profiles.SingleOrDefault(p=>p.ItemId==itemIds[i]);
            if(profile?.Experience!=null){var pres=PricingExperienceEngine.Present(quantities[i],prices[i],amounts[i],profile,context.Registry,currency,digits,context.Rounding);var guard=PricingExperienceEngine.Guard(pres,profile.Experience);if(guard!=null)throw new ArgumentException(guard);PricingDocumentFields.Apply(lines[i],pres,currency);}}
    }
    /// <summary>
    /// Bilingual names drop their first line, so "X\nY" becomes "Y" and a value without a newline
    /// becomes "".
    /// </summary>
    internal static string? Strip(string? value,DocumentRecord d,string key)
        => value!=null&&d.Template.Language=="zh-en"&&key is "SELLER.NAME" or "BUYER.NAME" or "PRODUCT.NAME"?string.Join("\n",value.Split('\n').Skip(1)):value;
}
