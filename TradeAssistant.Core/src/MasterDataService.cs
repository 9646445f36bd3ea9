/*
 * Stores and retrieves customer, product and supplier master records as JSON in the session
 * database, along with their revision history, snapshots, product definitions, supplier purchase
 * prices and file attachments. Each public method other than the constructor takes session.Gate
 * and checks a permission through session.Auth before touching data. Nested calls such as Save
 * into FindDuplicates into Search take the same lock again, which a C# lock allows on one thread.
 * Save validates the record, compares revisions, runs customer duplicate detection, then writes
 * the record, a revision row, contacts and an audit entry. Attachments go to disk with a SHA-256
 * hash that ReadAttachment checks again on every read.
 */
namespace TradeAssistant.Core;

public sealed class MasterDataService {
	AppSession session;
	public MasterDataService(AppSession session) => this.session = session;
	static string Json<T>(T data) => System.Text.Json.JsonSerializer.Serialize(data);
	/// <summary>
	/// Takes no lock and checks no permission, so callers must already hold session.Gate and have
	/// passed an Auth check; returns null when no row has the id.
	/// </summary>
	MasterRecord? Read(string id) => session.Db.Query("SELECT data_json FROM master_records WHERE id=$id", r => System.Text.Json.JsonSerializer.Deserialize<MasterRecord>(r.GetString(0))!,("$id", id)).SingleOrDefault();
	public MasterRecord? Get(string id) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); return Read(id); } }
	/// <summary>
	/// The filter also matches against every value in the serialized JSON, so any stored property can be
	/// found. An empty search matches every record of the kind.
	/// </summary>
	public System.Collections.Generic.IReadOnlyList<MasterRecord> Search(string kind, string search = "") { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); return session.Db.Query("SELECT data_json FROM master_records WHERE kind=$k ORDER BY name,id", r => System.Text.Json.JsonSerializer.Deserialize<MasterRecord>(r.GetString(0))!, ("$k", kind)).Where(x => ValueContains(System.Text.Json.JsonSerializer.SerializeToElement(x), search) || x.Name.Contains(search, StringComparison.OrdinalIgnoreCase) || x.Fields.Values.Any(v => v.Contains(search, StringComparison.OrdinalIgnoreCase)) || x.Contacts.Any(c => new[] { c.Name, c.Email, c.Phone, c.WhatsApp }.Any(v => v.Contains(search, StringComparison.OrdinalIgnoreCase)))).ToArray(); } }
	/// <summary>
	/// Walks the JSON tree recursively and tests only leaf values. Numbers and booleans are
	/// compared by their raw text, so a stored 42 matches the search "4".
	/// </summary>
	static bool ValueContains(System.Text.Json.JsonElement e, string search) => e.ValueKind switch {
		System.Text.Json.JsonValueKind.Object => e.EnumerateObject().Any(p => ValueContains(p.Value, search)),
		System.Text.Json.JsonValueKind.Array => e.EnumerateArray().Any(v => ValueContains(v, search)),
		System.Text.Json.JsonValueKind.String => e.GetString()!.Contains(search, StringComparison.OrdinalIgnoreCase),
		System.Text.Json.JsonValueKind.Null or System.Text.Json.JsonValueKind.Undefined => false,
		_ => e.GetRawText().Contains(search, StringComparison.OrdinalIgnoreCase) };
	/// <summary>
	/// Uppercases invariantly after Unicode normalization, then strips everything that is not a
	/// letter or digit, so "+86 138-00" becomes "8613800".
	/// </summary>
	static string Normalize(string value) => System.Text.RegularExpressions.Regex.Replace(value.Normalize().ToUpperInvariant(), "[^\\p{L}\\p{N}]", "");
	static string Host(string website) => System.Uri.TryCreate(website.Contains("://", StringComparison.Ordinal) ? website : "https://"+website, System.UriKind.Absolute, out var u) ? u.Host.ToUpperInvariant().Replace("WWW.", "") : Normalize(website);
	/// <summary>
	/// Treats names as similar when their normalized forms are equal, or when both have at least 5
	/// characters, differ in length by at most 2, and are within a small edit distance.
	/// </summary>
	static bool Similar(string a, string b) {
		a = Normalize(a); b = Normalize(b); if (a.Length == 0 || b.Length == 0) return false; if (a == b) return true; if (Math.Min(a.Length, b.Length) < 5 || Math.Abs(a.Length - b.Length) > 2) return false;
		// Computes Levenshtein distance with a single rolling row; diagonal keeps the previous
		// row's value from the column to the left before it is overwritten.
		var previous = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Range(0, b.Length + 1));
		for (var row = 1; row <= a.Length; row++) { var diagonal = previous[0]; previous[0] = row; for (var column = 1; column <= b.Length; column++) { var save = previous[column]; previous[column] = Math.Min(Math.Min(previous[column] + 1, previous[column - 1] + 1), diagonal + (a[row - 1] == b[column - 1] ? 0 : 1)); diagonal = save; } }
		// The allowed distance is one per 8 characters of the shorter name, with a minimum of 1.
		// "ACMETRADING" (11) against "ACMETRADNG" (10) gives distance 1 and limit max(1, 10/8) =
		// 1, so they match.
		return previous[b.Length] <= Math.Max(1, Math.Min(a.Length, b.Length) / 8);
	}
	public System.Collections.Generic.IReadOnlyList<MasterRecord> FindDuplicates(MasterRecord value) {
		// Compares against every customer, because Search with an empty filter returns all of
		// them, and excludes the record's own Id. Empty emails and normalized phones under 6
		// characters are left out of the sets, so blank or short values on other records never
		// produce a match.
		lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); var emails = value.Contacts.Select(x => x.Email.Trim().ToUpperInvariant()).Where(x => x.Length > 0).ToHashSet(); var phones = value.Contacts.SelectMany(x => new[] { x.Phone, x.WhatsApp }).Select(Normalize).Where(x => x.Length >= 6).ToHashSet(); return Search("customer").Where(x => x.Id != value.Id && (Similar(x.Name, value.Name) || (value.Value("Website").Length > 0 && Host(x.Value("Website")) == Host(value.Value("Website"))) || x.Contacts.Any(c => emails.Contains(c.Email.Trim().ToUpperInvariant()) || new[] { c.Phone, c.WhatsApp }.Select(Normalize).Any(phones.Contains)))).ToArray(); }
	}
	/// <summary>
	/// With duplicateReviewed false, a customer that resembles existing ones is rejected with
	/// DuplicateCustomerException listing them; the caller can save again with true after review.
	/// </summary>
	public MasterRecord Save(MasterRecord data, bool duplicateReviewed = false) {
		lock (session.Gate) { var actor = session.Auth.Require(Permission.EditMasterData);
		if (data.Kind is not("customer" or "product" or "supplier")) throw new ArgumentException("资料类型不正确。");
		if (string.IsNullOrWhiteSpace(data.Name) || data.Name.Length > 500) throw new ArgumentException("请填写名称（最多500字）。");
		// Caps each record at 100 fields, contacts and attachments, with field keys up to 150
		// characters and values up to 8000.
		if (data.Fields.Count > 100 || data.Fields.Any(x=>x.Key.Length>150||x.Value.Length>8000) || data.Contacts.Length > 100 || data.Attachments.Length > 100) throw new ArgumentException("资料超过单条记录支持范围。");
		foreach (var c in data.Contacts) { if (new[] { c.Name, c.Position, c.Phone, c.WhatsApp, c.Email, c.Language, c.Notes }.Any(v => v.Length > 8000)) throw new ArgumentException("联系人字段过长。"); if (string.IsNullOrWhiteSpace(c.Name)) throw new ArgumentException("请填写联系人姓名。"); if (c.Email.Length > 0 && !System.Net.Mail.MailAddress.TryCreate(c.Email, out _)) throw new ArgumentException("联系人 Email 格式不正确。"); }
		if (data.Kind == "supplier" && data.Value("Email").Length > 0 && !System.Net.Mail.MailAddress.TryCreate(data.Value("Email"), out _)) throw new ArgumentException("供应商 Email 格式不正确。"); if (data.Kind != "customer" && data.Contacts.Length != 0) throw new ArgumentException("独立联系人仅用于客户。");
		// Field keys starting with "Attribute:" must name an attribute definition after the
		// 10-character prefix, so "Attribute:Color" requires a definition called "Color".
		if (data.Kind == "product") { if (data.Value("Category").Length > 0 && !Definitions(false).Contains(data.Value("Category"))) throw new ArgumentException("请选择已有分类或先新增分类。"); foreach (var key in data.Fields.Keys.Where(x=>x.StartsWith("Attribute:"))) if (!Definitions(true).Contains(key[10..])) throw new ArgumentException("请先建立特殊属性定义。"); if (data.Value("Weight").Length > 0 && (!decimal.TryParse(data.Value("Weight"), out var value) || value < 0)) throw new ArgumentException("单件重量请填写非负数字。"); if (data.Value("EffectiveDate").Length > 0 && !DateOnly.TryParseExact(data.Value("EffectiveDate"), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _)) throw new ArgumentException("生效日期请使用 yyyy-MM-dd。"); }
		// Each entry is an attachment id; ReadAttachment throws if the row is missing or the
		// stored file fails its size or hash check, so no record can reference a broken
		// attachment.
		foreach (var path in data.Attachments) ReadAttachment(path);
		// An empty Id means a new record; a non-empty Id that is not stored is an error rather
		// than an insert.
		var before = data.Id.Length == 0 ? null : Read(data.Id) ?? throw new InvalidOperationException("资料不存在。");
		// Optimistic concurrency: a new record must carry revision 0, and an existing one must
		// carry the stored revision. If stored is 3 and two editors both open 3, the first saves 4
		// and the second fails here. A kind change is also refused.
		if ((before?.Revision ?? 0) != data.Revision || (before != null && before.Kind != data.Kind)) throw new InvalidOperationException("资料已改变，请重新打开后编辑。");
		if (data.Kind == "customer" && !duplicateReviewed) { var duplicates = FindDuplicates(data); if (duplicates.Count > 0) throw new DuplicateCustomerException(duplicates); }
		// Contacts without an Id get a fresh GUID, while existing ids are kept so contact identity
		// survives edits.
		var saved = data with { Id = before?.Id ?? Guid.NewGuid().ToString("N"), Name = data.Name.Trim(), Revision = data.Revision + 1, Contacts = data.Contacts.Select(c => c with { Id = c.Id.Length > 0 ? c.Id : Guid.NewGuid().ToString("N") }).ToArray() };
		// Runs after id assignment, so it catches two incoming contacts that share an existing Id.
		if (System.Linq.Enumerable.Count(System.Linq.Enumerable.Select(saved.Contacts, x => x.Id).Distinct()) != saved.Contacts.Length) throw new ArgumentException("联系人不能重复。");
		return session.Db.Write(() => { session.Db.Execute("INSERT INTO master_records VALUES($id,$k,$n,$e,$r,$j) ON CONFLICT(id) DO UPDATE SET name=excluded.name,enabled=excluded.enabled,revision=excluded.revision,data_json=excluded.data_json",("$id",saved.Id),("$k",saved.Kind),("$n",saved.Name),("$e",saved.Enabled?1:0),("$r",saved.Revision),("$j",Json(saved))); session.Db.Execute("INSERT INTO master_revisions VALUES($id,$entity,$r,$j,$t,$u)",("$id",Guid.NewGuid().ToString("N")),("$entity",saved.Id),("$r",saved.Revision),("$j",Json(saved)),("$t",DateTime.UtcNow.ToString("O")),("$u",actor.Id)); if (saved.Kind == "customer") { session.Db.Execute("DELETE FROM customer_contacts WHERE customer_id=$id",("$id",saved.Id)); foreach (var contact in saved.Contacts) session.Db.Execute("INSERT INTO customer_contacts VALUES($id,$owner,$j)",("$id",contact.Id),("$owner",saved.Id),("$j",Json(contact))); } session.Audit.Append(actor, saved.Kind == "product" ? "创建产品版本" : saved.Kind == "customer" ? "保存客户资料" : "保存供应商资料", saved.Id, before, saved); return saved; }); } }
	/// <summary>
	/// Orders newest first, so First or FirstOrDefault without a version number picks the latest
	/// revision.
	/// </summary>
	public System.Collections.Generic.IReadOnlyList<ProductVersion> Versions(string id) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); return session.Db.Query("SELECT id,entity_id,number,data_json,created_utc FROM master_revisions WHERE entity_id=$id ORDER BY number DESC", r=>new ProductVersion(r.GetString(0),r.GetString(1),r.GetInt32(2),System.Text.Json.JsonSerializer.Deserialize<MasterRecord>(r.GetString(3))!,r.GetString(4)), ("$id", id)); }
	}
	/// <summary>
	/// A null version copies the latest revision; the snapshot keeps that revision row's id and its
	/// JSON, so later edits do not change it. Attachments are verified first.
	/// </summary>
	public string CaptureSnapshot(string id, int? version = null) { lock (session.Gate) { var actor=session.Auth.Require(Permission.ReadEnterprise); var record = Versions(id).FirstOrDefault(x=>version==null||x.Number==version) ?? throw new ArgumentException("资料版本不存在。"); foreach (var path in record.Data.Attachments) ReadAttachment(path); return session.Db.Write(() => { var snapshotId=Guid.NewGuid().ToString("N"); session.Db.Execute("INSERT INTO master_snapshots VALUES($id,$r,$j,$t)", ("$id",snapshotId),("$r",record.Id),("$j",Json(record.Data)),("$t",DateTime.UtcNow.ToString("O"))); session.Audit.Append(actor, "建立主数据快照", id, null, new { snapshotId, record.Number }); return snapshotId; }); } }
	/// <summary>
	/// Single throws when no snapshot has the id.
	/// </summary>
	public MasterRecord ReadSnapshot(string id) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); return session.Db.Query("SELECT data_json FROM master_snapshots WHERE id=$id", r=>System.Text.Json.JsonSerializer.Deserialize<MasterRecord>(r.GetString(0))!, ("$id", id)).Single(); } }
	/// <summary>
	/// The flag only chooses between two fixed table names; the interpolation never inserts caller
	/// text into the SQL.
	/// </summary>
	public string[] Definitions(bool attributes) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); return session.Db.Query($"SELECT name FROM {(attributes?"product_attributes":"product_categories")} ORDER BY name", r=>r.GetString(0)).ToArray(); } }
	/// <summary>
	/// The name is trimmed before the 1–100 character check, so whitespace alone is rejected.
	/// </summary>
	public void AddDefinition(bool attributes, string name) { lock (session.Gate) { var actor=session.Auth.Require(Permission.EditMasterData); name=name.Trim(); if (name.Length is<1 or>100) throw new ArgumentException("名称请使用1～100字。"); session.Db.Write(() => { session.Db.Execute($"INSERT INTO {(attributes?"product_attributes":"product_categories")} VALUES($n)",("$n",name)); session.Audit.Append(actor, attributes?"新增产品属性":"新增产品分类", name, null, name); return 0; });} }
	public PurchasePrice AddPrice(string productId, string supplierId, decimal price, string currency, DateOnly date, decimal moq, string leadTime, string notes) {
		// Both ids must refer to enabled records of the right kind. The currency is trimmed and
		// uppercased before the three-letter check, so " usd" is stored as "USD"; the default date
		// 0001-01-01 counts as missing.
		lock (session.Gate) { var actor=session.Auth.Require(Permission.EditMasterData); if (Read(productId) is not { Kind:"product", Enabled:true } || Read(supplierId) is not { Kind:"supplier", Enabled:true }) throw new ArgumentException("请选择启用的产品和供应商。"); currency=currency.Trim().ToUpperInvariant(); if (price<0 || moq<0 || !System.Text.RegularExpressions.Regex.IsMatch(currency,"^[A-Z]{3}$") || date==default || leadTime.Length > 500 || notes.Length > 8000) throw new ArgumentException("请填写非负采购价、最低起订量、三位币种和报价日期。");
		// Ties the price to the product's latest revision row id, so the quote records which
		// product version it was given for.
		var record=Versions(productId).First(); var result=new PurchasePrice(Guid.NewGuid().ToString("N"),productId,supplierId,price,currency,date,moq,leadTime,notes,record.Id);
		// INSERT OR IGNORE keeps a single supplier_products link however many prices are added.
		// Amounts are stored as invariant-culture strings, which Prices parses back the same way.
		return session.Db.Write(() => { session.Db.Execute("INSERT OR IGNORE INTO supplier_products VALUES($s,$p)",("$s",supplierId),("$p",productId)); session.Db.Execute("INSERT INTO purchase_prices VALUES($id,$s,$p,$v,$c,$d,$m,$l,$n,$t,$u,$version)",("$id",result.Id),("$s",supplierId),("$p",productId),("$v",price.ToString(System.Globalization.CultureInfo.InvariantCulture)),("$c",currency),("$d",date.ToString("yyyy-MM-dd")),("$m",moq.ToString(System.Globalization.CultureInfo.InvariantCulture)),("$l",leadTime),("$n",notes),("$t",DateTime.UtcNow.ToString("O")),("$u",actor.Id),("$version",record.Id)); session.Audit.Append(actor, "新增供应商采购报价", result.Id, null, result); return result; });
	} }
	/// <summary>
	/// One id serves as either product or supplier id, newest quote date first and creation time
	/// breaking ties.
	/// </summary>
	public System.Collections.Generic.IReadOnlyList<PurchasePrice> Prices(string entityId) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); return session.Db.Query("SELECT id,product_id,supplier_id,price,currency,quote_date,moq,lead_time,notes,product_version_id FROM purchase_prices WHERE product_id=$id OR supplier_id=$id ORDER BY quote_date DESC,created_utc DESC", r=>new PurchasePrice(r.GetString(0),r.GetString(1),r.GetString(2),decimal.Parse(r.GetString(3),System.Globalization.CultureInfo.InvariantCulture),r.GetString(4),DateOnly.Parse(r.GetString(5),System.Globalization.CultureInfo.InvariantCulture),decimal.Parse(r.GetString(6),System.Globalization.CultureInfo.InvariantCulture),r.GetString(7),r.GetString(8),r.GetString(9)), ("$id",entityId)); }
	}
	public string ImportAttachment(string path) => ImportAttachmentCore(path, false);
	internal string ImportInspectionEvidence(string path) => ImportAttachmentCore(path, true);
	internal string ImportFreightEvidence(string path) => ImportAttachmentCore(path, false, true);
	/// <summary>
	/// Inspection evidence allows up to 100 MB and video formats; freight evidence also allows xlsx
	/// and docx. Empty files are always rejected.
	/// </summary>
	string ImportAttachmentCore(string path, bool inspectionEvidence, bool freightEvidence = false) {
		byte[] bytes; string id; string relative; UserInfo actor;
		lock (session.Gate) { actor = session.Auth.Require(Permission.EditMasterData);
		var info = new System.IO.FileInfo(path); if (info.Length > (inspectionEvidence ? 100 : 20) * 1024 * 1024 || info.Length == 0) throw new ArgumentException(inspectionEvidence ? "验货证据大小须为1字节～100 MB。" : "附件大小须为1字节～20 MB。");
		// Checks the leading signature bytes expected for the extension before storing. CreateNew
		// with a fresh GUID name never overwrites a file, and Flush(true) pushes the data to disk
		// before the database row that points to it is written.
		var extension=System.IO.Path.GetExtension(path).ToLowerInvariant(); if (!(extension is ".pdf" or ".png" or ".jpg" or ".jpeg" or ".txt") && !(inspectionEvidence && extension is ".mp4" or ".mov" or ".avi" or ".webm") && !(freightEvidence && extension is ".xlsx" or ".docx")) throw new ArgumentException(inspectionEvidence ? "验货证据支持 PDF、PNG、JPG、TXT、MP4、MOV、AVI、WebM。" : "支持 PDF、PNG、JPG、TXT 附件。"); bytes=System.IO.File.ReadAllBytes(path); if (freightEvidence && extension is ".xlsx" or ".docx" && (bytes.Length < 4 || bytes[0] != 0x50 || bytes[1] != 0x4B)) throw new System.IO.InvalidDataException("Office报价附件格式无效。"); if ((extension==".pdf"&&!bytes.AsSpan().StartsWith("%PDF-"u8))||(extension==".png"&&!bytes.AsSpan().StartsWith(new byte[]{137,80,78,71,13,10,26,10}))||(extension is ".jpg" or ".jpeg"&&!bytes.AsSpan().StartsWith(new byte[]{255,216,255}))) throw new System.IO.InvalidDataException("文件内容与扩展名不符。"); if ((extension is ".mp4" or ".mov" && (bytes.Length < 12 || !bytes.AsSpan(4,4).SequenceEqual("ftyp"u8))) || (extension==".avi" && (bytes.Length<12||!bytes.AsSpan(0,4).SequenceEqual("RIFF"u8)||!bytes.AsSpan(8,4).SequenceEqual("AVI "u8))) || (extension==".webm" && !bytes.AsSpan().StartsWith(new byte[]{0x1A,0x45,0xDF,0xA3}))) throw new System.IO.InvalidDataException("视频内容与扩展名不符。"); id=Guid.NewGuid().ToString("N"); relative="attachments/"+id+extension; using (var stream=new System.IO.FileStream(System.IO.Path.Combine(session.Paths.Store,relative),System.IO.FileMode.CreateNew,System.IO.FileAccess.Write,System.IO.FileShare.None)) { stream.Write(bytes); stream.Flush(true); } return session.Db.Write(() => { session.Db.Execute("INSERT INTO master_attachments VALUES($id,$n,$p,$h,$s,$u)",("$id",id),("$n",System.IO.Path.GetFileName(path)),("$p",relative),("$h",Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))),("$s",bytes.Length),("$u",actor.Id)); session.Audit.Append(actor,"保存主数据附件",id,null,new {name=System.IO.Path.GetFileName(path),size=bytes.Length}); return id; }); }
	}
	/// <summary>
	/// Rebuilds the full path and requires it to sit inside the store's attachments folder, then
	/// checks size and SHA-256 against the row written at import, so a changed or moved file raises
	/// InvalidDataException instead of returning data.
	/// </summary>
	public (string Name, byte[] Data) ReadAttachment(string id) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); var row=session.Db.Query("SELECT original_name,relative_path,sha256,size FROM master_attachments WHERE id=$id", r=>new { Name=r.GetString(0), Path=r.GetString(1), Hash=r.GetString(2), Size=r.GetInt64(3)},("$id",id)).SingleOrDefault()??throw new System.IO.InvalidDataException("附件记录不存在。"); var full=System.IO.Path.GetFullPath(System.IO.Path.Combine(session.Paths.Store,row.Path)); if(!full.StartsWith(System.IO.Path.GetFullPath(System.IO.Path.Combine(session.Paths.Store,"attachments"))+System.IO.Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new System.IO.InvalidDataException("附件路径无效。"); var data=System.IO.File.ReadAllBytes(full); if(data.Length!=row.Size||Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data))!=row.Hash)throw new System.IO.InvalidDataException("附件校验失败，请从备份恢复。"); return (row.Name,data); } }
}
