/*
 * Manages per-order product specifications on top of versioned category schemas. Schemas live in
 * product_schemas. Variants, model specification versions, common packings and order bindings are
 * stored as versioned JSON rows in spec_records through Records, Read and Insert. An order line is
 * bound once to a schema version, and SaveBinding then validates new values; when an order
 * baseline exists, it routes confirmed, impact-bearing changes into a baseline revision. Check
 * turns a binding into a per-stage completeness report that Blocks and EnsureReady use to gate
 * workflow steps, while Candidates and MapMessage only propose Candidate-level values. Most public
 * methods hold session.Gate and compare the caller's expected version before writing.
 */
#pragma warning disable CA1307,CA1310,CA1861
using System.Globalization;
using System.Text.RegularExpressions;
namespace TradeAssistant.Core;
public sealed partial class ProductSpecService
{
 /// <summary>
 /// Both version strings are fixed identifiers; CompletenessVersion is stamped into every report
 /// returned by Check.
 /// </summary>
 AppSession session;public const string Version="PS-1.0";public const string CompletenessVersion="COMP-1.0";
 /// <summary>
 /// Maps the ids listed in ImpactTypes to Chinese labels for messages; any other id is returned
 /// unchanged.
 /// </summary>
 public static string ImpactLabel(string id)=>id switch{"Identification"=>"产品识别","SupplierPrice"=>"厂家采购价","Quote"=>"客户报价","Sample"=>"样品","Production"=>"生产","Packing"=>"包装","WeightCbm"=>"重量 / 体积","Logistics"=>"物流","Customs"=>"合规 / 报关","Documents"=>"文件",_=>id};
 /// <summary>
 /// Every stage not matched explicitly, BeforeShipping included, falls to "shipping_ready".
 /// </summary>
 public static string NodeFor(SpecStage stage)=>stage switch{SpecStage.Now=>"needs",SpecStage.BeforeQuote=>"pricing_ready",SpecStage.BeforeDeal=>"confirmation_ready",SpecStage.BeforeProduction=>"goods_ready",_=>"shipping_ready"};
 /// <summary>
 /// This is not an exact inverse of NodeFor: "contact" and "requirements" also map to Now, and any
 /// unknown node counts as BeforeShipping. For example, NodeFor(StageForNode("contact")) gives
 /// "needs".
 /// </summary>
 public static SpecStage StageForNode(string node)=>node switch{"needs" or "contact" or "requirements"=>SpecStage.Now,"pricing_ready"=>SpecStage.BeforeQuote,"confirmation_ready"=>SpecStage.BeforeDeal,"goods_ready"=>SpecStage.BeforeProduction,_=>SpecStage.BeforeShipping};
 /// <summary>
 /// The whole evaluation runs under session.Gate, so the binding, baseline and revision reads all
 /// come from one consistent moment.
 /// </summary>
 public CompletenessReport Check(string bindingId,SpecStage stage){lock(session.Gate){
   // The baseline counts as stale when the binding recorded a baseline that is no longer current,
   // unless the binding's own revision produced the current baseline. For example, a binding on
   // baseline B1 with current B2 is stale unless its revision's NewBaselineId is B2. A binding
   // with no recorded baseline is never stale.
   var b=Binding(bindingId);var issues=new List<CompletenessIssue>();var schema=Schema(b.SchemaId,b.SchemaVersion);string? currentId=session.Baselines.Current(b.OrderId)?.Data.Id;bool baselineStale=b.BaselineId!=null && b.BaselineId!=currentId && (b.RevisionId==null || session.Baselines.Revision(b.RevisionId).NewBaselineId!=currentId);
   foreach(var f0 in schema.Fields){
    var value=b.Values.GetValueOrDefault(f0.Id);var c=value?.Confidence??SpecConfidence.Unknown;var due=f0.Due;bool critical=f0.Critical;
    // An empty, unknown model field stops being critical only before any baseline exists, and only
    // when neither the product snapshot nor the current matching result carries a Model value.
    if(f0.Id.Equals("model",StringComparison.OrdinalIgnoreCase)&&string.IsNullOrWhiteSpace(value?.Value)&&c==SpecConfidence.Unknown&&currentId==null){
      var order=session.Orders.Get(b.OrderId);var item=order.Items.Single(i=>i.Id==b.ItemId);
      if(string.IsNullOrWhiteSpace(item.ProductSnapshot?.Value("Model"))&&session.Matching.Current(b.OrderId,b.ItemId)?.Fields.ContainsKey("Model")!=true)critical=false;
    }
    // ColorAffectsPrice works as a three-way switch. True makes color critical and due before
    // quoting. False makes it non-critical. Null keeps the schema's own settings.
    if(f0.Id=="color"&&b.Scenario.ColorAffectsPrice==true){due=SpecStage.BeforeQuote;critical=true;}
    if(f0.Id=="color"&&b.Scenario.ColorAffectsPrice==false)critical=false;
    // A binding whose linked revision is not yet CONFIRMED counts as having a changed source for
    // every field.
    bool changedSource=b.RevisionId!=null&&session.Baselines.Revision(b.RevisionId).Status!=RevisionStatus.CONFIRMED;
    // A confirmed value on a field with impacts is treated as Conflict while its source is changed
    // or stale. Fields without impacts keep their confirmation.
    if((changedSource||baselineStale)&&c==SpecConfidence.Confirmed&&f0.Impacts.Length>0)c=SpecConfidence.Conflict;
    if(c!=SpecConfidence.Confirmed){
      // Temporary always comes from a stored value, because a missing value yields Unknown, so
      // value is non-null here. Its own Latest stage replaces the schema's due stage.
      SpecStage trigger=c==SpecConfidence.Temporary?(value!.Latest):due;
      // Stages are compared by their enum values. For example, a non-critical Unknown field due
      // BeforeQuote does not block even at BeforeDeal, but a Temporary or Conflict value blocks
      // once the checked stage reaches its trigger.
      bool block = stage>=trigger && (critical || c==SpecConfidence.Temporary || c==SpecConfidence.Conflict);
      // The first matching condition wins. A stale baseline overrides every other explanation,
      // including the Temporary and color messages.
      string reason = baselineStale ? "成交来源已变化，请使用重新核对成交来源后逐项确认。"
        : c==SpecConfidence.Temporary ? "已有临时值，最晚阶段前须确认；不代表实际货物。"
        : f0.Id=="color" && b.Scenario.ColorAffectsPrice==null ? "颜色是否影响价格尚无依据，不无条件阻断报价。"
        : f0.Id=="color" && b.Scenario.ColorAffectsPrice==false ? "已有同价依据，报价阶段不因颜色未定而阻断。"
        : stage<due ? "此项在后续阶段使用，现在可继续准备。"
        : !changedSource ? "可能影响"+string.Join("、",f0.Impacts.Select(ProductSpecService.ImpactLabel))+"，请先核对现有资料。"
        : "关联规格变更尚未完成，旧成交条件仍有效。";
      // One issue is produced for each field that is not Confirmed, whether or not it blocks.
      issues.Add(new(f0.Id,f0.Chinese,c,trigger,block,reason,f0.Who,"请确认"+f0.Chinese+"的具体值、单位、适用产品和依据。",f0.Impacts));
    }
   }
   // The primary field is the first blocking issue with the earliest due stage, because true sorts
   // first under OrderByDescending. It is null when there are no issues.
   return new(b.Id,b.Version,stage,issues.ToArray(),issues.OrderByDescending(i=>i.Blocking).ThenBy(i=>i.Due).FirstOrDefault()?.FieldId,CompletenessVersion);
 }}
 /// <summary>
 /// The nested lock inside Check is re-entrant for the same thread. Each line is formatted as
 /// "field name：reason". A null itemIds means every bound item is included.
 /// </summary>
 public string[] Blocks(string order,SpecStage stage,string[]? itemIds=null){lock(session.Gate)return Bindings(order).Where(b=>itemIds==null||itemIds.Contains(b.ItemId)).SelectMany(b=>Check(b.Id,stage).Issues).Where(i=>i.Blocking).Select(i=>i.Name+"："+i.Reason).ToArray();}
 /// <summary>
 /// Throws a single exception that joins all blocking reasons across the selected items, so callers
 /// see every gap at once.
 /// </summary>
 public void EnsureReady(string order,SpecStage stage,string[]? itemIds=null){var miss=Blocks(order,stage,itemIds);if(miss.Length>0)throw new InvalidOperationException("请先核实动态规格："+string.Join("；",miss));}
 /// <summary>
 /// The discarded Single call makes a field id that is absent from the binding's schema throw
 /// before any lookup happens.
 /// </summary>
 public SpecCandidate[] Candidates(string bindingId,string fieldId){lock(session.Gate){var b=Binding(bindingId);Schema(b.SchemaId,b.SchemaVersion).Fields.Single(f=>f.Id==fieldId);
   var order=session.Orders.Get(b.OrderId);var item=order.Items.Single(i=>i.Id==b.ItemId);var result=new List<SpecCandidate>();
   void Add(string? value,string unit,string source,string note){if(!string.IsNullOrWhiteSpace(value))result.Add(new(fieldId,value,unit,source,note,SpecConfidence.Candidate,null));}
   // Older product and communication records use capitalised field names. Only these six ids are
   // translated; others are looked up as given.
   string legacy=fieldId switch{"model"=>"Model","material"=>"Material","usage"=>"Usage","weight"=>"Weight","packing"=>"Packaging","color"=>"Color",_=>fieldId};
   // Sources are added in a fixed order: current binding, snapshot, product history, model spec,
   // approved samples, supplier tasks, price notes, other orders, then communication. Add skips
   // blank values.
   if(b.Values.TryGetValue(fieldId,out var current))Add(current.Value,current.Unit,$"当前订单规格V{b.Version}","核对当前适用性。");
   if(item.ProductSnapshot!=null)Add(item.ProductSnapshot.Value(legacy),"","订单产品快照:"+item.ProductVersionId,"冻结资料仅作为候选，不自动确认。");
   if(item.ProductId!=null)foreach(var v in session.Masters.Versions(item.ProductId))Add(v.Data.Value(legacy),"","产品历史版本:"+v.Id,"不同版本不能自动沿用。");
   if(b.SpecificationVersionId!=null){var s=Read<SpecificationVersion>("spec",b.SpecificationVersionId);if(s.Values.TryGetValue(fieldId,out var sv))Add(sv.Value,sv.Unit,"当前型号规格:"+s.Id,"须确认适用本订单。");}
   // Only customer-approved samples for this order item are offered, and their full specification
   // text is offered as-is rather than split into fields.
   foreach(var s in session.Fulfillment.Samples(b.OrderId).Where(s=>s.Status==SampleStatus.Approved&&s.Product.Id==item.Id))Add(s.Specification,"","客户确认样品:"+s.Id,"完整样品规格，仅作为查证依据，不能猜测拆分字段。");
   // For the packing field the task's packing text is offered; for any other field, the task
   // product's whole specification is offered.
   foreach(var t in session.Fulfillment.Tasks(b.OrderId).Where(t=>t.Product.Id==item.Id))Add(fieldId=="packing"?t.Packing:t.Product.Specification,"","厂家任务:"+t.Id,"核对是否来自同一产品及厂家。");
   // Filtering before grouping keeps, for each other order's binding, its latest version in which
   // this field was confirmed, because Records returns rows in version order.
   if(item.ProductId!=null){foreach(var p in session.Masters.Prices(item.ProductId))Add(p.Notes,"","厂家历史报价备注:"+p.Id,"仅作为查证资料，不直接解释成当前字段值或价格。");foreach(var h in Records<OrderSpecification>("binding",item.ProductId).Where(x=>x.OrderId!=b.OrderId&&x.Values.GetValueOrDefault(fieldId)?.Confidence==SpecConfidence.Confirmed).GroupBy(x=>x.Id).Select(g=>g.Last()))Add(h.Values[fieldId].Value,h.Values[fieldId].Unit,"历史订单规格:"+h.OrderId+":V"+h.Version,"历史确认不等于本次确认。");}
   // Communication field names are lower-cased to match schema ids. Only confirmed values for this
   // item whose communication is not Void are used, and each keeps its source message id.
   foreach(var v in session.Communication.Values(b.OrderId).Where(v=>v.ProductItemId==item.Id&&v.Confirmed&&session.Communication.Get(v.ItemId).Status!=CommunicationStatus.Void)){string control=v.Field switch{"Color"=>"color","Weight"=>"weight","Packing"=>"packing",_=>v.Field.ToLowerInvariant()};if(control==fieldId)result.Add(new(fieldId,v.Value,v.Unit,"沟通确认:"+v.Id,"重新核实本次适用范围。",SpecConfidence.Candidate,v.SourceMessage));}
   // When the same source reports the same value and unit twice, only the first entry is kept.
   return result.DistinctBy(x=>(x.Source,x.Value,x.Unit)).ToArray();}}
 /// <summary>
 /// A message from another order is rejected, so candidates never cross orders.
 /// </summary>
 public SpecCandidate[] MapMessage(string bindingId,string messageId){lock(session.Gate){var b=Binding(bindingId);var msg=session.SmartAssist.Message(messageId);if(msg.OrderId!=b.OrderId)throw new ArgumentException("消息不属于当前业务。");var schema=Schema(b.SchemaId,b.SchemaVersion);var result=new List<SpecCandidate>();
   // Matches three numbers separated by x, X or ×, followed by one unit. For example, "50 x 30 x
   // 2.5 mm" gives a=50, b=30, c=2.5 and u=mm. A run longer than 300 ms throws
   // RegexMatchTimeoutException.
   var dims=Regex.Match(msg.Original,@"(?<a>\d+(?:\.\d+)?)\s*[xX×]\s*(?<b>\d+(?:\.\d+)?)\s*[xX×]\s*(?<c>\d+(?:\.\d+)?)\s*(?<u>mm|cm|m)\b",RegexOptions.IgnoreCase,TimeSpan.FromMilliseconds(300));
   // When the schema has both od and id fields, the numbers are read as outer diameter, inner
   // diameter and thickness; otherwise as length, width and thickness. Add drops any name the
   // schema lacks, so a schema without thickness receives only two candidates.
   if(dims.Success){var names=schema.Fields.Any(f=>f.Id=="od")&&schema.Fields.Any(f=>f.Id=="id")?new[]{"od","id","thickness"}:new[]{"length","width","thickness"};for(int i=0;i<3;i++)Add(names[i],dims.Groups[new[]{"a","b","c"}[i]].Value,dims.Groups["u"].Value.ToLowerInvariant(),"尺寸顺序仅为候选，必须确认每个数字的含义；近似值不得直接写正式资料。");}
   // Each option of the material and color fields is matched as a whole word, case-insensitively,
   // with regex metacharacters in the option escaped.
   foreach(var f0 in schema.Fields.Where(f=>f.Id is "material" or "color"))foreach(var o in f0.Options)if(Regex.IsMatch(msg.Original,@"\b"+Regex.Escape(o)+@"\b",RegexOptions.IgnoreCase,TimeSpan.FromMilliseconds(300)))Add(f0.Id,o,"","原文识别，仍需确认适用产品、色号/材质等级。");
   // Declared after its first use, which C# local functions allow. Every candidate is tagged with
   // the message id as both source and evidence.
   void Add(string id,string value,string unit,string note){if(schema.Fields.Any(f=>f.Id==id))result.Add(new(id,value,unit,"原文消息:"+messageId,note,SpecConfidence.Candidate,messageId));}
   return result.ToArray();}}
 public OrderSpecification UpgradeBinding(string id,int version,int targetVersion,string reason){lock(session.Gate){var actor=session.Auth.Require(Permission.EditOrders);var b=Binding(id);Editable(b.OrderId);if(b.Version!=version||targetVersion<=b.SchemaVersion||string.IsNullOrWhiteSpace(reason)||(b.RevisionId!=null&&session.Baselines.Revision(b.RevisionId).Status!=RevisionStatus.CONFIRMED))throw new ArgumentException("请刷新，处理未结束变更，并明确增量补检理由。");var old=Schema(b.SchemaId,b.SchemaVersion);var nextSchema=Schema(b.SchemaId,targetVersion);if(old.Fields.Any(f=>!nextSchema.Fields.Any(n=>n.Id==f.Id&&OrderService.Json(n)==OrderService.Json(f))))throw new ArgumentException("此升级改变既有字段定义，需建立新规格资料明确复核，不能当作仅增量新增。");var next=b with{Version=version+1,SchemaVersion=targetVersion,Actor=actor.Id,Utc=Now,Reason=reason};return session.Db.Write(()=>{Insert("binding",id,next.Version,session.Orders.Get(b.OrderId).Items.Single(i=>i.Id==b.ItemId).ProductId,b.OrderId,next,actor,b);foreach(var f in nextSchema.Fields.Where(f=>!old.Fields.Any(o=>o.Id==f.Id)))session.Orders.AssistTodo(b.OrderId,NodeFor(f.Due),"spec-upgrade:"+id+":"+targetVersion+":"+f.Id,"补充规格："+f.Chinese,f.Help,MessageRole.Supplier,false,NodeFor(f.Due),actor);return next;});}}
 /// <summary>
 /// Keeps the newest version of each packing. Entries without a variant apply to every variant of
 /// the product.
 /// </summary>
 public CommonPacking[] Packings(string product,string? variant=null){lock(session.Gate){session.Auth.Require(Permission.ReadEnterprise);return Records<CommonPacking>("packing",product).GroupBy(p=>p.Id).Select(g=>g.Last()).Where(p=>variant==null||p.VariantId==null||p.VariantId==variant).ToArray();}}
 /// <summary>
 /// An empty Id means a new packing, for which expected must be 0. Lifted comparisons let null
 /// measurements through, so only supplied values must be positive. Net weight is compared with
 /// gross weight only when both are given. Unit checks are case-sensitive, with weight accepting
 /// only "g" or "KG". Supplier confirmation or price inclusion requires a supplier record and
 /// evidence.
 /// </summary>
 public CommonPacking SavePacking(CommonPacking input,int expected){lock(session.Gate){var actor=session.Auth.Require(Permission.EditMasterData);var old=input.Id.Length==0?null:Read<CommonPacking>("packing",input.Id);if((old?.Version??0)!=expected||session.Masters.Get(input.ProductId)?.Kind!="product"||string.IsNullOrWhiteSpace(input.Name)||string.IsNullOrWhiteSpace(input.Type))throw new ArgumentException("包装版本已变或产品/名称/类型不完整。");if(old!=null&&(old.ProductId!=input.ProductId||old.VariantId!=input.VariantId))throw new ArgumentException("包装版本不能换到另一产品或型号。");if(input.VariantId!=null&&Read<ProductVariant>("variant",input.VariantId).ProductId!=input.ProductId)throw new ArgumentException("型号与产品不符。");if(new decimal?[]{input.PerBag,input.PerCase,input.Length,input.Width,input.Height,input.NetWeight,input.GrossWeight}.Any(v=>v<=0)||input.NetWeight>input.GrossWeight)throw new ArgumentException("包装数值须为正，毛重不能小于净重。");if(((input.PerBag!=null||input.PerCase!=null)&&string.IsNullOrWhiteSpace(input.QuantityUnit))||((input.Length!=null||input.Width!=null||input.Height!=null)&&input.DimensionUnit is not("mm"or"cm"or"m"))||((input.NetWeight!=null||input.GrossWeight!=null)&&input.WeightUnit is not("g"or"KG")))throw new ArgumentException("请明确数量、尺寸、重量的原始单位。");if((input.SupplierConfirmed||input.IncludedInPrice)&&(session.Masters.Get(input.SupplierId)?.Kind!="supplier"||string.IsNullOrWhiteSpace(input.Evidence)))throw new ArgumentException("厂家确认和报价包含须有真实供应商及依据。");var next=input with{Id=old?.Id??Id(),Version=expected+1,Actor=actor.Id,Utc=Now};return session.Db.Write(()=>{Insert("packing",next.Id,next.Version,next.ProductId,null,next,actor,old);return next;});}}
 /// <summary>
 /// The packing becomes a Temporary value due BeforeDeal. Its text joins name, type, per-bag and
 /// per-case counts and quantity unit, for example "Carton; Box; 10 / bag; 100 / case; pcs". Saving
 /// goes through SaveBinding with explicit confirmation, so every SaveBinding rule still applies.
 /// </summary>
 public OrderSpecification UsePacking(string bindingId,int version,string packingId,int packingVersion,string reason){lock(session.Gate){var b=Binding(bindingId);var pack=Read<CommonPacking>("packing",packingId,packingVersion);var item=session.Orders.Get(b.OrderId).Items.Single(i=>i.Id==b.ItemId);if(pack.ProductId!=item.ProductId||(pack.VariantId!=null&&pack.VariantId!=b.VariantId||!pack.SupplierConfirmed||!pack.IncludedInPrice))throw new InvalidOperationException("只有适用且厂家确认、报价包含的常用包装可作为临时建议。");var values=new Dictionary<string,SpecValue>(b.Values){["packing"]=new($"{pack.Name}; {pack.Type}; {pack.PerBag} / bag; {pack.PerCase} / case; {pack.QuantityUnit}","",SpecConfidence.Temporary,"厂家常用包装:"+pack.Id+":V"+pack.Version+" / "+pack.Evidence,SpecStage.BeforeDeal,null,reason)};return SaveBinding(bindingId,version,values,b.Scenario,reason,true);}}
 /// <summary>
 /// Ids are 32 hex digits without hyphens. Timestamps use the round-trip ISO 8601 "O" format in
 /// UTC.
 /// </summary>
 static string Id()=>Guid.NewGuid().ToString("N");static string Now=>DateTime.UtcNow.ToString("O");
 /// <summary>
 /// The closed set of impact ids a schema field may declare. It matches the keys labelled by
 /// ImpactLabel.
 /// </summary>
 public static readonly string[] ImpactTypes={"Identification","SupplierPrice","Quote","Sample","Production","Packing","WeightCbm","Logistics","Customs","Documents"};
 public ProductSpecService(AppSession session){this.session=session;}
 /// <summary>
 /// Loads the schemas embedded in the assembly. SQLite's INSERT OR IGNORE skips any row that would
 /// break a table constraint instead of failing the write.
 /// </summary>
 internal void Initialize(){using Stream stream=typeof(ProductSpecService).Assembly.GetManifestResourceStream("TradeAssistant.Core.ProductSpecs.schemas-v1.json")!;using StreamReader reader=new(stream);var schemas=OrderService.Decode<ProductSchema[]>(reader.ReadToEnd());session.Db.Write(()=>{foreach(var s in schemas)session.Db.Execute("INSERT OR IGNORE INTO product_schemas VALUES($i,$v,$p,$j)",("$i",s.Id),("$v",s.Version),("$p",(object?)s.ProductId??DBNull.Value),("$j",OrderService.Json(s)));return 0;});}
 /// <summary>
 /// Returns every version of every schema, ordered by version, and requires ReadEnterprise.
 /// </summary>
 public ProductSchema[] Schemas(){lock(session.Gate){session.Auth.Require(Permission.ReadEnterprise);return session.Db.Query("SELECT data_json FROM product_schemas ORDER BY version",r=>OrderService.Decode<ProductSchema>(r.GetString(0))).ToArray();}}
 /// <summary>
 /// Goes through Schemas, so every caller of Schema, including Check and SaveBinding, also needs
 /// ReadEnterprise.
 /// </summary>
 public ProductSchema Schema(string id,int version)=>Schemas().SingleOrDefault(s=>s.Id==id&&s.Version==version)??throw new ArgumentException("规格模板版本不存在。");
 /// <summary>
 /// Ids must be 2 to 80 characters from lowercase letters, digits, "_", "." and "-", starting with
 /// a letter. A schema needs 1 to 100 fields whose ids differ case-insensitively. Versions must be
 /// consecutive, starting at 1, and the owning product may never change between versions.
 /// </summary>
 public ProductSchema RegisterSchema(ProductSchema schema){lock(session.Gate){var actor=session.Auth.Require(Permission.EditEnterprise);if(!Regex.IsMatch(schema.Id,"^[a-z][a-z0-9_.-]{1,79}$")||schema.Fields.Length<1||schema.Fields.Length>100||string.IsNullOrWhiteSpace(schema.Chinese)||string.IsNullOrWhiteSpace(schema.Source)||string.IsNullOrWhiteSpace(schema.ContentVersion)||schema.Fields.Select(f=>f.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=schema.Fields.Length)throw new ArgumentException("模板标识、来源或字段不完整，字段ID不能冲突。");if(schema.ProductId!=null&&session.Masters.Get(schema.ProductId)?.Kind!="product")throw new ArgumentException("企业产品模板须关联真实产品。");foreach(var f in schema.Fields)if(!Regex.IsMatch(f.Id,"^[a-z][a-z0-9_.-]{1,79}$")||string.IsNullOrWhiteSpace(f.Chinese)||string.IsNullOrWhiteSpace(f.English)||string.IsNullOrWhiteSpace(f.Source)||!Enum.IsDefined(typeof(SpecDataType),f.Type)||!Enum.IsDefined(typeof(SpecStage),f.Due)||f.Impacts.Any(x=>!ImpactTypes.Contains(x))||f.Version<1)throw new ArgumentException("字段名称、类型、阶段、影响或版本不完整。");var previous=Schemas().Where(s=>s.Id==schema.Id).OrderByDescending(s=>s.Version).FirstOrDefault();if(schema.Version!=(previous?.Version??0)+1||(previous!=null&&previous.ProductId!=schema.ProductId))throw new ArgumentException("模板必须新增连续版本，不能更改所属产品。");return session.Db.Write(()=>{session.Db.Execute("INSERT INTO product_schemas VALUES($i,$v,$p,$j)",("$i",schema.Id),("$v",schema.Version),("$p",(object?)schema.ProductId??DBNull.Value),("$j",OrderService.Json(schema)));session.Audit.Append(actor,"新增规格模板版本",schema.Id,previous,schema);return schema;});}}
 /// <summary>
 /// When productId names a different product than the base schema, the base is copied under the id
 /// "company.&lt;productId&gt;" at version 0. For example, adding to base "pipe" v3 for product p1
 /// yields "company.p1" v1 with all pipe fields plus the new one. RegisterSchema accepts this only
 /// while that id has no versions yet.
 /// </summary>
 public ProductSchema AddField(string schemaId,int version,SpecField field,string? productId=null){lock(session.Gate){session.Auth.Require(Permission.EditEnterprise);var baseSchema=Schema(schemaId,version);if(!field.Id.StartsWith("company.")||baseSchema.Fields.Any(f=>f.Id.Equals(field.Id,StringComparison.OrdinalIgnoreCase)))throw new ArgumentException("企业字段须使用company.前缀且不能与已有ID冲突。");if(productId!=null&&baseSchema.ProductId!=productId)baseSchema=baseSchema with{Id="company."+productId,Version=0,ProductId=productId};var next=baseSchema with{Version=baseSchema.Version+1,Fields=[..baseSchema.Fields,field],ContentVersion="企业自定义V"+(baseSchema.Version+1)};return RegisterSchema(next);}}
 /// <summary>
 /// A null product or order filter is passed as DBNull, so the "IS NULL" branch matches all rows.
 /// Ordering by version, then rowid, lets callers take Last() as the newest row.
 /// </summary>
 T[] Records<T>(string kind,string? product=null,string? order=null)=>session.Db.Query("SELECT data_json FROM spec_records WHERE kind=$k AND ($p IS NULL OR product_id=$p) AND ($o IS NULL OR order_id=$o) ORDER BY version,rowid",r=>OrderService.Decode<T>(r.GetString(0)),("$k",kind),("$p",(object?)product??DBNull.Value),("$o",(object?)order??DBNull.Value)).ToArray();
 /// <summary>
 /// Without a version, the highest stored version is returned. A missing record throws
 /// ArgumentException.
 /// </summary>
 T Read<T>(string kind,string id,int? version=null){var found=session.Db.Query("SELECT data_json FROM spec_records WHERE kind=$k AND id=$i AND ($v IS NULL OR version=$v) ORDER BY version DESC LIMIT 1",r=>OrderService.Decode<T>(r.GetString(0)),("$k",kind),("$i",id),("$v",(object?)version??DBNull.Value)).SingleOrDefault();if(found is null)throw new ArgumentException("规格资料不存在。");return found;}
 /// <summary>
 /// Every stored record is paired with an audit entry holding the previous and new data.
 /// </summary>
 void Insert<T>(string kind,string id,int version,string? product,string? order,T data,UserInfo actor,object? previous=null){session.Db.Execute("INSERT INTO spec_records VALUES($k,$i,$v,$p,$o,$j)",("$k",kind),("$i",id),("$v",version),("$p",(object?)product??DBNull.Value),("$o",(object?)order??DBNull.Value),("$j",OrderService.Json(data)));session.Audit.Append(actor,"保存"+kind+"版本",id,previous,data);}
 /// <summary>
 /// Completed, cancelled and archived orders reject every spec change.
 /// </summary>
 void Editable(string order){if(session.Orders.Get(order).Status is OrderStatus.Completed or OrderStatus.Cancelled or OrderStatus.Archived)throw new InvalidOperationException("当前业务只读，保留历史资料。");}
 public ProductVariant[] Variants(string product){lock(session.Gate){session.Auth.Require(Permission.ReadEnterprise);return Records<ProductVariant>("variant",product);}}
 /// <summary>
 /// The length check runs on the untrimmed name. Duplicate detection compares trimmed names
 /// case-insensitively within the product.
 /// </summary>
 public ProductVariant CreateVariant(string product,string name){lock(session.Gate){var actor=session.Auth.Require(Permission.EditMasterData);if(session.Masters.Get(product)?.Kind!="product"||string.IsNullOrWhiteSpace(name)||name.Length>200||Variants(product).Any(a=>a.Name.Equals(name.Trim(),StringComparison.OrdinalIgnoreCase)))throw new ArgumentException("请选择产品并填写不重复的型号名称。");var v=new ProductVariant(Id(),product,name.Trim(),actor.Id,Now);return session.Db.Write(()=>{Insert("variant",v.Id,1,product,null,v,actor);return v;});}}
 public SpecificationVersion[] Versions(string variant){lock(session.Gate){session.Auth.Require(Permission.ReadEnterprise);return Records<SpecificationVersion>("spec").Where(v=>v.VariantId==variant).ToArray();}}
 /// <summary>
 /// Unknown entries need only a valid field and lengths. Candidate values need content and a
 /// source. Confirmed and Temporary values must also fit the field type, unit and options. Decimals
 /// are parsed invariantly, allowing only a decimal point, so "12.5" passes while "1,000" and "-3"
 /// fail; values must be above 0 and at most 1,000,000,000. A referenced message id is looked up
 /// before the values are accepted.
 /// </summary>
 Dictionary<string,SpecValue> Validate(ProductSchema schema,Dictionary<string,SpecValue> values){if(values.Count>100)throw new ArgumentException("规格字段过多。");foreach(var (key,c) in values){var field=schema.Fields.SingleOrDefault(f=>f.Id==key)??throw new ArgumentException("字段不属于当前类别模板："+key);if(!Enum.IsDefined(typeof(SpecConfidence),c.Confidence)||!Enum.IsDefined(typeof(SpecStage),c.Latest)||c.Value.Length>4000||c.Source.Length>2000||c.Note.Length>4000)throw new ArgumentException("请检查字段状态、长度及最晚阶段。");if(c.Confidence!=SpecConfidence.Unknown){if(string.IsNullOrWhiteSpace(c.Value)||string.IsNullOrWhiteSpace(c.Source))throw new ArgumentException("候选、临时或已确认值都需要内容及来源。");if(c.Confidence is SpecConfidence.Confirmed or SpecConfidence.Temporary){if(field.Type==SpecDataType.Decimal&&(!decimal.TryParse(c.Value,NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var d)||d<=0||d>1000000000m))throw new ArgumentException(field.Chinese+"需要明确的正十进制数值。");if(field.Units.Length>0&&!field.Units.Contains(c.Unit))throw new ArgumentException(field.Chinese+"的单位不适用。");if(field.Type==SpecDataType.Boolean&&c.Value is not("是"or"否"or"true"or"false"))throw new ArgumentException("请选择是或否。");if(!field.AllowCustom&&field.Options.Length>0&&!field.Options.Contains(c.Value))throw new ArgumentException("请从可选值中选择。");}if(c.MessageId!=null)session.SmartAssist.Message(c.MessageId);}}return values.ToDictionary(x=>x.Key,x=>x.Value);}
 /// <summary>
 /// Each model spec version gets a fresh id, stored as row version 1. Its logical Version is
 /// expected+1, and the latest comes from rowid order in Versions.
 /// </summary>
 public SpecificationVersion SaveVersion(string variant,int expected,string schemaId,int schemaVersion,Dictionary<string,SpecValue> values){lock(session.Gate){var actor=session.Auth.Require(Permission.EditMasterData);var v=Read<ProductVariant>("variant",variant);var prior=Versions(variant).LastOrDefault();if((prior?.Version??0)!=expected)throw new InvalidOperationException("型号规格已经变化，请刷新。");var schema=Schema(schemaId,schemaVersion);if(schema.ProductId!=null&&schema.ProductId!=v.ProductId)throw new ArgumentException("模板不属于这个产品。");var next=new SpecificationVersion(Id(),variant,v.ProductId,expected+1,schemaId,schemaVersion,Validate(schema,values),actor.Id,Now);return session.Db.Write(()=>{Insert("spec",next.Id,1,v.ProductId,null,next,actor,prior);return next;});}}
 /// <summary>
 /// Keeps the newest version of each binding and drops bindings whose item has left the order.
 /// </summary>
 public OrderSpecification[] Bindings(string order){lock(session.Gate){var items=session.Orders.Get(order).Items.Select(i=>i.Id).ToHashSet();return Records<OrderSpecification>("binding",null,order).GroupBy(b=>b.Id).Select(g=>g.Last()).Where(b=>items.Contains(b.ItemId)).ToArray();}}
 public OrderSpecification Binding(string id,int? version=null){lock(session.Gate){session.Auth.Require(Permission.ReadEnterprise);return Read<OrderSpecification>("binding",id,version);}}
 /// <summary>
 /// Only one binding is allowed per order item. The current baseline id is recorded, so later
 /// baseline changes make the binding stale in Check and SaveBinding.
 /// </summary>
 public OrderSpecification Bind(string order,string item,string schemaId,int schemaVersion,string? specId=null){lock(session.Gate){var actor=session.Auth.Require(Permission.EditOrders);Editable(order);var line=session.Orders.Get(order).Items.Single(x=>x.Id==item);if(Bindings(order).Any(a=>a.ItemId==item))throw new InvalidOperationException("该产品已选择规格模板，请在原资料中补充或明确升级。");var schema=Schema(schemaId,schemaVersion);if(schema.ProductId!=null&&schema.ProductId!=line.ProductId)throw new ArgumentException("模板不属于这个产品。");var spec=specId==null?null:Read<SpecificationVersion>("spec",specId);if(spec!=null&&(spec.ProductId!=line.ProductId||spec.SchemaId!=schemaId||spec.SchemaVersion!=schemaVersion))throw new ArgumentException("型号、模板或产品不匹配。");var b=new OrderSpecification{Id=Id(),OrderId=order,ItemId=item,SchemaId=schemaId,SchemaVersion=schemaVersion,VariantId=spec?.VariantId,SpecificationVersionId=spec?.Id,BaselineId=session.Baselines.Current(order)?.Data.Id,Actor=actor.Id,Utc=Now};return session.Db.Write(()=>{Insert("binding",b.Id,1,line.ProductId,order,b,actor);return b;});}}
 public OrderSpecification SaveBinding(string id,int version,Dictionary<string,SpecValue> values,SpecScenario scenario,string reason,bool explicitlyConfirmed){lock(session.Gate){
   var actor=session.Auth.Require(Permission.EditOrders);var old=Binding(id);Editable(old.OrderId);
   // The expected version, a reason and explicit confirmation are all required before anything
   // else is checked.
   if(old.Version!=version||string.IsNullOrWhiteSpace(reason)||!explicitlyConfirmed)throw new InvalidOperationException("请刷新并明确确认保存，填写依据。");
   // A revision still in draft or review must be finished before further edits; a confirmed
   // revision does not block.
   if(old.RevisionId!=null&&session.Baselines.Revision(old.RevisionId).Status is RevisionStatus.DRAFT or RevisionStatus.REVIEWING)throw new InvalidOperationException("请先处理已生成的订单变更。");
   // Any yes or no on color affecting price must carry evidence; leaving it unknown needs none.
   if(scenario.ColorAffectsPrice.HasValue&&string.IsNullOrWhiteSpace(scenario.ColorEvidence))throw new ArgumentException("同价或差价结论需要实际依据。");
   // Any supplier id other than the empty string must name a master record of kind supplier.
   if(scenario.SupplierId!=""&&session.Masters.Get(scenario.SupplierId)?.Kind!="supplier")throw new ArgumentException("供应商引用无效。");
   // Changed fields are found by comparing the serialized old and new value of each schema field.
   // A stale baseline, judged as in Check, must first be cleared through RecheckSource.
   var schema=Schema(old.SchemaId,old.SchemaVersion);values=Validate(schema,values);foreach(var v in values.Values.Where(v=>v.MessageId!=null))if(session.SmartAssist.Message(v.MessageId!).OrderId!=old.OrderId)throw new ArgumentException("沟通证据不属于该订单。");var changed=schema.Fields.Where(f=>OrderService.Json(old.Values.GetValueOrDefault(f.Id))!=OrderService.Json(values.GetValueOrDefault(f.Id))).ToArray();var b=session.Baselines.Current(old.OrderId)?.Data;if(old.BaselineId!=null&&old.BaselineId!=b?.Id&&(old.RevisionId==null||session.Baselines.Revision(old.RevisionId).NewBaselineId!=b?.Id))throw new InvalidOperationException("成交来源已经变化，请先明确重新核对规格来源。");
   // Saving adopts the current baseline and clears the revision link; the block below may set a
   // new revision.
   var next=old with{Version=version+1,Values=values,Scenario=scenario,Reason=reason,Actor=actor.Id,Utc=Now,RevisionId=null,BaselineId=b?.Id};
   // With a baseline present, a changed impact field that was or becomes Confirmed rewrites the
   // order line's text. The old summary suffix is stripped and the new one appended, so "Pipe;
   // OD=50 mm" becomes "Pipe; OD=60 mm". That text goes into a new baseline revision instead of
   // the terms. Without a baseline, the affected impacts are reported to the order directly.
   return session.Db.Write(()=>{if(b!=null&&changed.Any(f=>(values.GetValueOrDefault(f.Id)?.Confidence==SpecConfidence.Confirmed||old.Values.GetValueOrDefault(f.Id)?.Confidence==SpecConfidence.Confirmed)&&f.Impacts.Length>0)){var line=b.Terms.Lines.Single(l=>l.Id==old.ItemId);var oldText=Summary(old);var desired=line.Specification;if(oldText.Length>0&&desired.EndsWith("; "+oldText,StringComparison.Ordinal))desired=desired[..^(2+oldText.Length)];var nextText=Summary(next);desired+=nextText.Length==0?"":"; "+nextText;var candidate=new AssistCandidate(Id(),"Specification","产品规格",reason,desired,"","",CandidateCertainty.UserConfirmed,[],"用户明确确认规格","客户 / 厂家","请审核订单变更","confirmation_ready",false,false,"",null,old.ItemId);next=next with{RevisionId=session.Baselines.CreateAssistRevision(b,candidate,new(desired,"","",reason,old.ItemId,true),"产品规格:"+id+":V"+next.Version,actor).Id};}Insert("binding",next.Id,next.Version,session.Orders.Get(old.OrderId).Items.Single(i=>i.Id==old.ItemId).ProductId,old.OrderId,next,actor,old);if(b==null&&changed.Any(f=>f.Impacts.Length>0))session.Orders.SpecificationChanged(old.OrderId,changed.SelectMany(f=>f.Impacts).Distinct().ToArray(),actor);return next;});}}
 /// <summary>
 /// Only allowed once the baseline has actually moved. Every value is demoted to Candidate with a
 /// note appended, so Check treats all fields as needing confirmation again.
 /// </summary>
 public OrderSpecification RecheckSource(string id,int version,string reason){lock(session.Gate){var actor=session.Auth.Require(Permission.EditOrders);var b=Binding(id);Editable(b.OrderId);if(b.Version!=version||string.IsNullOrWhiteSpace(reason))throw new ArgumentException("请刷新并说明重新核对原因。");var current=session.Baselines.Current(b.OrderId)?.Data;if(current?.Id==b.BaselineId)throw new ArgumentException("当前成交来源未变化。");if(b.RevisionId!=null&&session.Baselines.Revision(b.RevisionId).Status is RevisionStatus.DRAFT or RevisionStatus.REVIEWING)throw new InvalidOperationException("请先处理未结束的规格变更。");var next=b with{Version=version+1,BaselineId=current?.Id,RevisionId=null,Values=b.Values.ToDictionary(x=>x.Key,x=>x.Value with{Confidence=SpecConfidence.Candidate,Note=x.Value.Note+"；成交来源变化，待重新核对"}),Actor=actor.Id,Utc=Now,Reason=reason};return session.Db.Write(()=>{Insert("binding",id,next.Version,session.Orders.Get(b.OrderId).Items.Single(i=>i.Id==b.ItemId).ProductId,b.OrderId,next,actor,b);return next;});}}
 /// <summary>
 /// Includes only confirmed, customer-visible fields that have impacts, each written as
 /// "English=Value Unit". An empty unit leaves a trailing space.
 /// </summary>
 public string Summary(OrderSpecification binding){return string.Join("; ",Schema(binding.SchemaId,binding.SchemaVersion).Fields.Where(f=>binding.Values.GetValueOrDefault(f.Id)?.Confidence==SpecConfidence.Confirmed&&f.CustomerVisible&&f.Impacts.Length>0).Select(f=>f.English+"="+binding.Values[f.Id].Value+" "+binding.Values[f.Id].Unit));}
 /// <summary>
 /// The summary is appended only before any baseline exists. After that, spec changes reach the
 /// terms through revisions, and the original text is returned unchanged.
 /// </summary>
 public string QuotationSpecification(string order,string item,string original){lock(session.Gate){OrderSpecification? binding=Bindings(order).SingleOrDefault(b=>b.ItemId==item);if(binding==null||session.Baselines.Current(order)!=null)return original;string spec=Summary(binding);return spec.Length==0?original:original+"; "+spec;}}
}
