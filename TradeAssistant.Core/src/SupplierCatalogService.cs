namespace TradeAssistant.Core;
/// <summary>
/// One stored import (or undo of an import) with the version rows it wrote. PreviousVersion 0 means
/// the row added a new product.
/// </summary>
internal sealed record CatalogImportRecord(string Id,string SupplierId,string Source,string FileHash,CatalogImportEvidence? Evidence,string[]? ConfirmedSpecificationChanges,CatalogImportRow[] Rows,CatalogImportResult Result,string? UndoOf,string Reason,string Actor,string Utc);
internal sealed record CatalogImportRow(int Row,string Id,int Version,int PreviousVersion);
public sealed class SupplierCatalogService(AppSession s)
{
 static string Now=>DateTime.UtcNow.ToString("O");
 /// <summary>
 /// Uppercased with whitespace removed, so " ab 12" and "AB12" are the same SKU of one supplier.
 /// </summary>
 static string Key(string sku)=>new(sku.ToUpperInvariant().Where(c=>!char.IsWhiteSpace(c)).ToArray());
 SupplierCatalogVersion[] Current(string supplier,string key)=>s.Db.Query("SELECT data_json FROM supplier_catalog_current WHERE supplier_id=$s AND sku_key=$k",r=>OrderService.Decode<SupplierCatalogVersion>(r.GetString(0)),("$s",supplier),("$k",key)).ToArray();
 SupplierCatalogVersion? CurrentById(string id)=>s.Db.Query("SELECT data_json FROM supplier_catalog_current WHERE id=$i",r=>OrderService.Decode<SupplierCatalogVersion>(r.GetString(0)),("$i",id)).SingleOrDefault();
 CatalogImportRecord[] Imports(string sql,(string,object?) p)=>s.Db.Query("SELECT data_json FROM supplier_catalog_imports WHERE "+sql,r=>OrderService.Decode<CatalogImportRecord>(r.GetString(0)),p).ToArray();
 /// <summary>
 /// A version row is appended before the current row is replaced, so the current row always names a
 /// version that exists in the history.
 /// </summary>
 void Store(SupplierCatalogVersion v){s.Db.Execute("INSERT INTO supplier_catalog_versions VALUES($i,$v,$s,$b,$j)",("$i",v.Id),("$v",v.Version),("$s",v.SupplierId),("$b",v.BatchId),("$j",OrderService.Json(v)));s.Db.Execute("INSERT INTO supplier_catalog_current VALUES($i,$s,$k,$n,$p,$e,$v,$j) ON CONFLICT(id) DO UPDATE SET sku_key=excluded.sku_key,name=excluded.name,specification=excluded.specification,enabled=excluded.enabled,version=excluded.version,data_json=excluded.data_json",("$i",v.Id),("$s",v.SupplierId),("$k",Key(v.Product.Sku)),("$n",v.Product.Name),("$p",v.Product.Specification),("$e",v.Product.Enabled?1:0),("$v",v.Version),("$j",OrderService.Json(v)));}
 /// <summary>
 /// Supplier null searches every supplier. The text matches name, specification or SKU; an empty
 /// text matches everything. Disabled products are listed too, so they can be re-enabled.
 /// </summary>
 public SupplierCatalogVersion[] Search(string? supplierId,string text,int offset,int limit){lock(s.Gate){s.Auth.Require(Permission.ReadEnterprise);if(offset<0||limit is<1 or>200)throw new ArgumentException("分页参数无效。");text=(text??"").Trim();return s.Db.Query("SELECT data_json FROM supplier_catalog_current WHERE ($s IS NULL OR supplier_id=$s) AND (instr(lower(name),lower($t))>0 OR instr(lower(specification),lower($t))>0 OR instr(sku_key,$k)>0) ORDER BY name,sku_key,id LIMIT $l OFFSET $o",r=>OrderService.Decode<SupplierCatalogVersion>(r.GetString(0)),("$s",(object?)supplierId??DBNull.Value),("$t",text),("$k",Key(text)),("$l",limit),("$o",offset)).ToArray();}}
 public SupplierCatalogVersion[] History(string catalogId){lock(s.Gate){s.Auth.Require(Permission.ReadEnterprise);return s.Db.Query("SELECT data_json FROM supplier_catalog_versions WHERE id=$i ORDER BY version",r=>OrderService.Decode<SupplierCatalogVersion>(r.GetString(0)),("$i",catalogId)).ToArray();}}
 /// <summary>
 /// In the order they were made, so the last entry for an item is its current choice.
 /// </summary>
 public CatalogSelection[] Selections(string order){lock(s.Gate){s.Auth.Require(Permission.ReadEnterprise);return s.Db.Query("SELECT data_json FROM supplier_catalog_selections WHERE order_id=$o ORDER BY rowid",r=>OrderService.Decode<CatalogSelection>(r.GetString(0)),("$o",order)).ToArray();}}
 /// <summary>
 /// A choice names one exact catalogue version; a later catalogue change does not move it. Only
 /// enabled versions may be chosen for an item of the order.
 /// </summary>
 public CatalogSelection Select(string order,string itemId,string catalogId,int version){lock(s.Gate){var actor=s.Auth.Require(Permission.EditOrders);if(!s.Orders.Get(order).Items.Any(i=>i.Id==itemId))throw new ArgumentException("请选择当前业务中的产品。");var v=History(catalogId).SingleOrDefault(x=>x.Version==version)??throw new ArgumentException("厂家产品版本不存在。");if(!v.Product.Enabled)throw new ArgumentException("该厂家产品已停用，不能用于新的业务备选。");var selection=new CatalogSelection(Guid.NewGuid().ToString("N"),order,itemId,catalogId,version,actor.Id,Now);return s.Db.Write(()=>{s.Db.Execute("INSERT INTO supplier_catalog_selections VALUES($i,$o,$t,$c,$v,$j)",("$i",selection.Id),("$o",order),("$t",itemId),("$c",catalogId),("$v",version),("$j",OrderService.Json(selection)));s.Audit.Append(actor,"选择厂家资料库产品",selection.Id,null,selection);return selection;});}}
 /// <summary>
 /// Nothing is written. Each row is compared with the supplier's current product of the same SKU:
 /// New, Unchanged, Updated, or Ambiguous when the name, specification or material differ and the
 /// SKU is not among reviewCodes, or when the SKU repeats in the file. Rows with issues block the
 /// import. Row numbers follow the sheet when evidence is given.
 /// </summary>
 public CatalogImportPreview Preview(string supplierId,CatalogProduct[] products,string source,string fileHash="",string[]? reviewCodes=null,CatalogImportEvidence? evidence=null){lock(s.Gate){s.Auth.Require(Permission.EditMasterData);if(s.Masters.Get(supplierId) is not{Kind:"supplier",Enabled:true})throw new ArgumentException("请选择启用的厂家。");if(products.Length is<1 or>10000)throw new ArgumentException("每次请导入1～10000条产品。");if(string.IsNullOrWhiteSpace(source)||source.Length>2000)throw new ArgumentException("请记录资料来源。");
  var reviewed=(reviewCodes??[]).Select(Key).ToHashSet();var keys=products.GroupBy(p=>Key(p.Sku)).ToDictionary(g=>g.Key,g=>g.Count());
  var rows=products.Select((raw,i)=>{var p=raw with{Sku=raw.Sku.Trim(),Name=raw.Name.Trim()};var issues=new List<string>();var row=(evidence?.Sheet.HeaderRow??0)+i+1;
   if(p.Sku.Length==0)issues.Add("缺少厂家型号");if(p.Name.Length==0)issues.Add("缺少产品名称");if(p.Sku.Length>200||p.Name.Length>500||new[]{p.Specification,p.Material,p.Unit,p.Currency,p.Packing,p.LeadTime,p.Series,p.Notes}.Any(x=>x.Length>8000))issues.Add("资料过长");if(p.Price<0||p.Moq<0)issues.Add("价格和起订量不能为负数");if(p.Currency.Length>0&&!System.Text.RegularExpressions.Regex.IsMatch(p.Currency,"^[A-Z]{3}$"))issues.Add("币种请使用三位代码，例如USD、CNY");
   if(issues.Count>0)return new CatalogPreviewRow(row,p,CatalogChange.Invalid,null!,0,issues.ToArray());
   var key=Key(p.Sku);var existing=Current(supplierId,key);if(keys[key]>1)issues.Add("同一文件中型号重复，请核对后只保留一行");if(existing.Length>1)issues.Add("资料库中此型号有多条记录，请先核对");
   var old=existing.Length==1?existing[0]:null;if(issues.Count>0)return new CatalogPreviewRow(row,p,CatalogChange.Ambiguous,old?.Id!,old?.Version??0,issues.ToArray());
   if(old==null)return new CatalogPreviewRow(row,p,CatalogChange.New,null!,0,[]);if(old.Product==p)return new CatalogPreviewRow(row,p,CatalogChange.Unchanged,old.Id,old.Version,[]);
   if((old.Product.Name!=p.Name||old.Product.Specification!=p.Specification||old.Product.Material!=p.Material)&&!reviewed.Contains(key))return new CatalogPreviewRow(row,p,CatalogChange.Ambiguous,old.Id,old.Version,[$"名称、规格或材质与资料库V{old.Version}不同，请逐项核对后确认"]);
   return new CatalogPreviewRow(row,p,CatalogChange.Updated,old.Id,old.Version,[]);}).ToArray();
  return new(supplierId,source,fileHash??"",rows,reviewCodes,evidence);}}
 /// <summary>
 /// The preview is rebuilt from its own rows; if the catalogue moved since it was shown, or any row
 /// still has an issue, nothing is written. New and updated rows each append a version tagged with
 /// this import's id; unchanged rows are skipped. The import itself is kept as evidence.
 /// </summary>
 public CatalogImportResult Import(CatalogImportPreview preview,bool confirmed){lock(s.Gate){var actor=s.Auth.Require(Permission.EditMasterData);if(!confirmed)throw new ArgumentException("请先核对并确认导入预览。");
  var fresh=Preview(preview.SupplierId,preview.Rows.Select(r=>r.Product).ToArray(),preview.Source,preview.FileHash,preview.ConfirmedSpecificationChanges,preview.Evidence);
  if(fresh.Rows.Length!=preview.Rows.Length||fresh.Rows.Zip(preview.Rows,(a,b)=>a.Row==b.Row&&a.Change==b.Change&&a.ExistingId==b.ExistingId&&a.ExistingVersion==b.ExistingVersion).Any(x=>!x))throw new InvalidOperationException("厂家资料库已变化，请重新查看导入预览。");
  var blocked=fresh.Rows.Where(r=>r.Issues.Length>0).ToArray();if(blocked.Length>0)throw new ArgumentException("导入预览仍有需要核对的行："+string.Join("；",blocked.Take(3).Select(r=>$"第{r.Row}行 "+string.Join("、",r.Issues))));
  var id=Guid.NewGuid().ToString("N");var utc=Now;var written=new List<CatalogImportRow>();
  return s.Db.Write(()=>{foreach(var r in fresh.Rows.Where(r=>r.Change is CatalogChange.New or CatalogChange.Updated)){var v=new SupplierCatalogVersion(r.Change==CatalogChange.New?Guid.NewGuid().ToString("N"):r.ExistingId,r.ExistingVersion+1,fresh.SupplierId,r.Product,fresh.Source,id,actor.Id,utc);Store(v);written.Add(new(r.Row,v.Id,v.Version,r.ExistingVersion));}
   var result=new CatalogImportResult(id,fresh.Rows.Count(r=>r.Change==CatalogChange.New),fresh.Rows.Count(r=>r.Change==CatalogChange.Updated),fresh.Rows.Count(r=>r.Change==CatalogChange.Unchanged),fresh.Rows.Count(r=>r.Change==CatalogChange.Invalid),written.Select(w=>w.Id).ToArray());
   s.Db.Execute("INSERT INTO supplier_catalog_imports VALUES($i,$s,$j)",("$i",id),("$s",fresh.SupplierId),("$j",OrderService.Json(new CatalogImportRecord(id,fresh.SupplierId,fresh.Source,fresh.FileHash,fresh.Evidence,fresh.ConfirmedSpecificationChanges,written.ToArray(),result,null,"",actor.Id,utc))));
   s.Audit.Append(actor,"导入厂家产品目录",id,null,new{fresh.SupplierId,fresh.Source,fresh.FileHash,result});return result;});}}
 /// <summary>
 /// Products the import added leave the current catalogue; products it updated get a new version
 /// carrying their previous content. History, the import record and selections stay. An import is
 /// undone once, and only while none of its products has changed since.
 /// </summary>
 public void UndoImport(string id,string reason){lock(s.Gate){var actor=s.Auth.Require(Permission.EditMasterData);if(string.IsNullOrWhiteSpace(reason)||reason.Length>2000)throw new ArgumentException("请填写撤销原因。");
  var import=Imports("id=$i",("$i",id)).SingleOrDefault()??throw new ArgumentException("导入记录不存在。");if(import.UndoOf!=null)throw new InvalidOperationException("撤销记录不能再次撤销。");if(Imports("json_extract(data_json,'$.UndoOf')=$i",("$i",id)).Length>0)throw new InvalidOperationException("本次导入已经撤销。");
  foreach(var r in import.Rows)if(CurrentById(r.Id)?.Version!=r.Version)throw new InvalidOperationException($"第{r.Row}行的产品之后已有变化，不能撤销本次导入，请逐个更新。");
  var undo=Guid.NewGuid().ToString("N");var utc=Now;var written=new List<CatalogImportRow>();
  s.Db.Write(()=>{foreach(var r in import.Rows){if(r.PreviousVersion==0){s.Db.Execute("DELETE FROM supplier_catalog_current WHERE id=$i",("$i",r.Id));continue;}var previous=History(r.Id).Single(v=>v.Version==r.PreviousVersion);var v=previous with{Version=r.Version+1,Source="撤销导入 "+id+"："+reason,BatchId=undo,Actor=actor.Id,Utc=utc};Store(v);written.Add(new(r.Row,v.Id,v.Version,r.Version));}
   var result=new CatalogImportResult(undo,0,written.Count,0,0,written.Select(w=>w.Id).ToArray());s.Db.Execute("INSERT INTO supplier_catalog_imports VALUES($i,$s,$j)",("$i",undo),("$s",import.SupplierId),("$j",OrderService.Json(new CatalogImportRecord(undo,import.SupplierId,import.Source,import.FileHash,null,null,written.ToArray(),result,id,reason,actor.Id,utc))));
   s.Audit.Append(actor,"撤销厂家目录导入",id,import.Result,new{undo,reason,removed=import.Rows.Count(r=>r.PreviousVersion==0),restored=written.Count});return 0;});}}
}
