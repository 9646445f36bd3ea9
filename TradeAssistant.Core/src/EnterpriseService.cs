/*
 * Stores one enterprise profile (row id 1), its file attachments, its qualifications and
 * master-data snapshots in SQLite. Most public methods take session.Gate, check a permission,
 * validate input, and then write inside session.Db.Write together with a session.Audit entry.
 * Saves use optimistic concurrency: the caller passes the revision it read, a mismatch rejects the
 * save, and an accepted save stores revision+1 plus a version row. Attachment bytes go to disk
 * under the store's attachments folder before their database row, and every read re-checks the
 * path, size and SHA-256.
 */
using System.Data;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace TradeAssistant.Core;

public sealed class EnterpriseService(AppSession session)
{
    /// <summary>
    /// Supplies the database, permission checks, audit log, store paths, bank service and the Gate
    /// lock that the guarded methods use.
    /// </summary>
    private AppSession session = session;
    /// <summary>
    /// Uses default System.Text.Json options, so stored property names are the record's own
    /// PascalCase names. Every data_json and payload_json value written here goes through this
    /// method.
    /// </summary>
    internal static string Json<T>(T value) => JsonSerializer.Serialize(value);
    /// <summary>
    /// Takes no lock and checks no permission, so callers must already hold session.Gate. Returns
    /// null before the first save.
    /// </summary>
    private EnterpriseRecord? ReadProfile()
        => session.Db.Query("SELECT data_json,revision,version_id FROM enterprise_profiles WHERE id=1", r => new EnterpriseRecord(JsonSerializer.Deserialize<EnterpriseProfile>(r.GetString(0))!, r.GetInt32(1), r.GetString(2))).SingleOrDefault();
    public EnterpriseRecord? GetProfile() { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); return ReadProfile(); } }
    public EnterpriseRecord SaveProfile(EnterpriseProfile data,int expectedRevision) { lock(session.Gate){var actor=session.Auth.Require(Permission.EditEnterprise);data=data with{ChineseName=data.ChineseName.Trim(),EnglishName=data.EnglishName.Trim(),Email=data.Email.Trim(),Website=data.Website.Trim()};if(string.IsNullOrWhiteSpace(data.ChineseName))throw new ArgumentException("请先填写公司中文名称，其余资料可以稍后补充。");foreach(string x in new[]{data.ChineseName,data.EnglishName,data.CreditCode,data.LegalRepresentative,data.Phone,data.Email,data.Website})Limit(x,500);foreach(string x in new[]{data.RegisteredAddress,data.EnglishAddress,data.BusinessScope,data.Notes})Limit(x,8000);if(data.Email.Length>0&&(!MailAddress.TryCreate(data.Email,out var m)||m.Address!=data.Email))throw new ArgumentException("Email 格式不正确。");if(data.Website.Length>0&&(!Uri.TryCreate(data.Website,UriKind.Absolute,out var u)||u.Scheme is not("https"or"http")))throw new ArgumentException("网站请填写以 https:// 或 http:// 开头的完整地址。");if(data.BusinessTerm is not "未知" and not "长期" and not "截止日期")throw new ArgumentException("营业期限选项不正确。");if(data.BusinessTerm=="截止日期"){if(data.TermEnd is not {} term)throw new ArgumentException("请选择营业期限截止日期。");}else data=data with{TermEnd=null};if(data.EstablishedDate is {} established&&data.TermEnd is {} end&&end<established)throw new ArgumentException("营业期限不能早于成立日期。");RequireAttachment(data.LogoAttachmentId,"logo");RequireAttachment(data.LicenseAttachmentId,"license");var before=ReadProfile();if((before?.Revision ?? 0)!=expectedRevision)throw new InvalidOperationException("企业资料已变化，请重新打开后再保存。");return session.Db.Write(()=>{string id=Guid.NewGuid().ToString("N");int rev=expectedRevision+1;string now=DateTime.UtcNow.ToString("O");string d=Json(data);
 // Inserts a new version row first, then upserts row 1 to point at it. The audit entry records
 // before and after in the same Db.Write, so all three writes succeed or fail together. Example:
 // expectedRevision 3 stores revision 4.
 session.Db.Execute("INSERT INTO enterprise_profile_versions VALUES($id,$r,$data,$t,$u)",("$id",id),("$r",rev),("$data",d),("$t",now),("$u",actor.Id));session.Db.Execute("INSERT INTO enterprise_profiles VALUES(1,$r,$v,$data,$t,$u) ON CONFLICT(id) DO UPDATE SET revision=excluded.revision,version_id=excluded.version_id,data_json=excluded.data_json,modified_utc=excluded.modified_utc,modified_by=excluded.modified_by",("$r",rev),("$v",id),("$data",d),("$t",now),("$u",actor.Id));session.Audit.Append(actor,before is null?"新增企业资料":"修改企业资料","enterprise:1",before,new EnterpriseRecord(data,rev,id));return new EnterpriseRecord(data,rev,id);});}}
    /// <summary>
    /// Counts UTF-16 code units (string.Length), not visible characters.
    /// </summary>
    internal static void Limit(string value,int maximum){if(value.Length>maximum)throw new ArgumentException($"内容过长，最多 {maximum} 个字符。");}
    /// <summary>
    /// Returns null for an unknown id. Like ReadProfile, it takes no lock.
    /// </summary>
    private AttachmentInfo? FindAttachment(string id)=>session.Db.Query("SELECT id,original_name,relative_path,sha256,size,purpose,created_utc,created_by FROM enterprise_attachments WHERE id=$id",r=>new AttachmentInfo(r.GetString(0),r.GetString(1),r.GetString(2),r.GetString(3),r.GetInt64(4),r.GetString(5),r.GetString(6),r.GetString(7)),("$id",id)).SingleOrDefault();
    /// <summary>
    /// A null id means no attachment and passes. Reading the bytes confirms the file still exists
    /// and matches its recorded size and hash, and throws otherwise.
    /// </summary>
    private void RequireAttachment(string? id,string purpose)
    {
        if (id is null)
            return;

        var item = FindAttachment(id) ?? throw new ArgumentException("附件不存在。");
        if (item.Purpose != purpose)
            throw new ArgumentException("附件用途不匹配。");

        ReadAttachmentBytes(item);
    }
    /// <summary>
    /// Checks the size on disk before loading the whole file into memory: 5 × 1024 × 1024 =
    /// 5,242,880 bytes for a logo, four times that otherwise. The purpose itself is validated by
    /// the byte overload, and only the file name is kept.
    /// </summary>
    public AttachmentInfo ImportAttachment(string file,string purpose){lock(session.Gate){session.Auth.Require(Permission.EditEnterprise);var info=new FileInfo(file);if(info.Length>(purpose=="logo"?5:20)*1024*1024)throw new ArgumentException("Logo 最大 5 MB，其他附件最大 20 MB。");return ImportAttachment(Path.GetFileName(file),File.ReadAllBytes(file),purpose);}}
    /// <summary>
    /// The extension, lowercased, must agree with the leading bytes: the PNG signature, FF D8 FF
    /// for JPEG, or "%PDF-" (not allowed for logos). Example: "scan.PDF" with a %PDF- header passes
    /// for a license, but "a.jpg" holding PNG bytes fails. A random GUID names the stored file, and
    /// CreateNew with WriteThrough and Flush(true) gets it onto disk before the database row and
    /// audit entry are written. The hash is stored as uppercase hex.
    /// </summary>
    public AttachmentInfo ImportAttachment(string name,byte[] content,string purpose){lock(session.Gate){var actor=session.Auth.Require(Permission.EditEnterprise);if(purpose is not("logo"or"license"or"qualification"))throw new ArgumentException("附件用途无效。");if(content.Length==0||content.Length>(purpose=="logo"?5:20)*1024*1024)throw new ArgumentException("附件为空或过大。");name=Path.GetFileName(name);Limit(name,180);string extension=Path.GetExtension(name).ToLowerInvariant();bool png=content.Length>=8&&content.AsSpan(0,8).SequenceEqual(new byte[]{137,80,78,71,13,10,26,10});bool jpeg=content.Length>=3&&content[0]==0xff&&content[1]==0xd8&&content[2]==0xff;bool pdf=content.Length>=5&&content.AsSpan(0,5).SequenceEqual("%PDF-"u8);bool valid=(extension==".png"&&png)||((extension is ".jpg" or ".jpeg")&&jpeg)||(extension==".pdf"&&pdf&&purpose!="logo");if(!valid)throw new ArgumentException("附件格式不匹配。Logo 支持 PNG/JPEG，其他附件支持 PNG/JPEG/PDF。");string id=Guid.NewGuid().ToString("N"),relative="attachments/"+id+extension;using(var stream=new FileStream(Path.Combine(session.Paths.Store,relative),FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){stream.Write(content);stream.Flush(true);}var attachment=new AttachmentInfo(id,name,relative,Convert.ToHexString(SHA256.HashData(content)),content.Length,purpose,DateTime.UtcNow.ToString("O"),actor.Id);return session.Db.Write(()=>{session.Db.Execute("INSERT INTO enterprise_attachments VALUES($id,$n,$p,$h,$s,$purpose,$t,$u)",("$id",id),("$n",name),("$p",relative),("$h",attachment.Sha256),("$s",attachment.Size),("$purpose",purpose),("$t",attachment.CreatedUtc),("$u",actor.Id));session.Audit.Append(actor,"新增企业附件",id,null,attachment);return attachment;});}}
    /// <summary>
    /// Returns metadata only and does not touch the file.
    /// </summary>
    public AttachmentInfo GetAttachment(string id){lock(session.Gate){session.Auth.Require(Permission.ReadEnterprise);return FindAttachment(id)??throw new ArgumentException("附件不存在。");}}
    public byte[] ReadAttachment(string id){lock(session.Gate){session.Auth.Require(Permission.ReadEnterprise);var a=FindAttachment(id)??throw new ArgumentException("附件不存在。");return ReadAttachmentBytes(a);}}
    private byte[] ReadAttachmentBytes(AttachmentInfo attachment)
    {
        // The trailing separator stops a sibling folder such as "attachments2" from passing the
        // prefix test.
        string root = Path.GetFullPath(Path.Combine(session.Paths.Store, "attachments")) + Path.DirectorySeparatorChar;
        string path = Path.GetFullPath(Path.Combine(session.Paths.Store, attachment.RelativePath));
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("附件路径不安全。");
        byte[] content = File.ReadAllBytes(path);
        // Compares uppercase hex, the same form ImportAttachment stores.
        if (content.Length != attachment.Size || Convert.ToHexString(SHA256.HashData(content)) != attachment.Sha256)
            throw new InvalidDataException("附件完整性检查失败。");
        return content;
    }
    /// <summary>
    /// Reads the whole table, newest modification first.
    /// </summary>
    public IReadOnlyList<Qualification> ListQualifications(){lock(session.Gate){session.Auth.Require(Permission.ReadEnterprise);return session.Db.Query("SELECT data_json FROM enterprise_qualifications ORDER BY modified_utc DESC",r=>JsonSerializer.Deserialize<Qualification>(r.GetString(0))!);}}
    /// <summary>
    /// An empty Id creates a record and requires Revision 0, and an unknown non-empty Id is
    /// rejected. The 20-attachment limit is checked before duplicates are removed. The
    /// qualification row is upserted and a separate version row is appended in one Db.Write.
    /// Example: a new record sent with revision 0 is saved as revision 1 with a fresh GUID.
    /// </summary>
    public Qualification SaveQualification(Qualification value){lock(session.Gate){var actor=session.Auth.Require(Permission.EditEnterprise);if(string.IsNullOrWhiteSpace(value.Name))throw new ArgumentException("请填写资质名称。");foreach(string x in new[]{value.Name,value.Number,value.Issuer})Limit(x,500);Limit(value.Notes,8000);if(value.Status is not("待核实"or"有效"or"已到期"or"停用"))throw new ArgumentException("资质状态无效。");if(value.ExpiryDate is {}e&&value.EffectiveDate is {}eff&&e<eff)throw new ArgumentException("到期日期不能早于生效日期。");if(value.AttachmentIds.Length>20)throw new ArgumentException("每项资质最多 20 个附件。");foreach(string id in value.AttachmentIds)RequireAttachment(id,"qualification");var before=value.Id.Length==0?null:ListQualifications().SingleOrDefault(q=>q.Id==value.Id)??throw new ArgumentException("资质记录不存在。");if((before?.Revision ?? 0)!=value.Revision)throw new InvalidOperationException("资质已变化，请重新打开。");value=value with{Id=before?.Id??Guid.NewGuid().ToString("N"),Revision=value.Revision+1,AttachmentIds=value.AttachmentIds.Distinct().ToArray()};return session.Db.Write(()=>{string now=DateTime.UtcNow.ToString("O");string d=Json(value);session.Db.Execute("INSERT INTO enterprise_qualifications VALUES($id,$r,$d,$t,$u) ON CONFLICT(id) DO UPDATE SET revision=excluded.revision,data_json=excluded.data_json,modified_utc=excluded.modified_utc,modified_by=excluded.modified_by",("$id",value.Id),("$r",value.Revision),("$d",d),("$t",now),("$u",actor.Id));session.Db.Execute("INSERT INTO qualification_versions VALUES($v,$id,$r,$d,$t,$u)",("$v",Guid.NewGuid().ToString("N")),("$id",value.Id),("$r",value.Revision),("$d",d),("$t",now),("$u",actor.Id));session.Audit.Append(actor,before is null?"新增企业资质":"修改企业资质",value.Id,before,value);return value;});}}
    /// <summary>
    /// Includes every qualification not marked 停用 whose expiry falls on or before asOf + daysAhead,
    /// including ones already past. An expiry one day before asOf gets the expired text, and an
    /// expiry equal to asOf gets the upcoming text. This method takes no lock itself;
    /// ListQualifications does.
    /// </summary>
    public IReadOnlyList<QualificationNotice> GetExpiryNotices(DateOnly asOf,int daysAhead=30){if(daysAhead is < 0 or > 366)throw new ArgumentOutOfRangeException(nameof(daysAhead));return ListQualifications().Where(q=>q.Status!="停用"&&q.ExpiryDate is {}d&&d<=asOf.AddDays(daysAhead)).Select(q=>new QualificationNotice(q.Id,q.ExpiryDate!.Value<asOf?"记录日期已到期，请核实更新；不代表经营或出口资格判断。":"记录日期即将到期，请核实。",q.ExpiryDate!.Value)).ToArray();}
    /// <summary>
    /// The bank account must appear in session.Banks.ListApproved. Its version id is looked up by
    /// id and current revision and is stored as NULL if absent. The payload freezes the profile
    /// data and bank object as JSON, and the returned snapshot id refers to it. Only ReadEnterprise
    /// permission is required.
    /// </summary>
    public string CaptureMasterDataSnapshot(string? bankAccountId=null){lock(session.Gate){var actor=session.Auth.Require(Permission.ReadEnterprise);var profile=ReadProfile()??throw new InvalidOperationException("请先建立企业资料。");var bank=bankAccountId is null?null:session.Banks.ListApproved().SingleOrDefault(b=>b.Id==bankAccountId)??throw new ArgumentException("只能使用已批准且启用的银行账户。");string? bankVersion=bank is null?null:(string?)session.Db.Scalar("SELECT id FROM bank_account_versions WHERE bank_account_id=$id AND revision=$r",("$id",bank.Id),("$r",bank.Revision));return session.Db.Write(()=>{string id=Guid.NewGuid().ToString("N");session.Db.Execute("INSERT INTO master_data_snapshots VALUES($id,$e,$b,$data,$t,$u)",("$id",id),("$e",profile.VersionId),("$b",(object?)bankVersion??DBNull.Value),("$data",Json(new{enterprise=profile.Data,bank})),("$t",DateTime.UtcNow.ToString("O")),("$u",actor.Id));session.Audit.Append(actor,"建立主数据快照",id,null,new{enterpriseVersionId=profile.VersionId,bankVersionId=bankVersion});return id;});}}
    /// <summary>
    /// Returns the stored JSON text unchanged, and throws when the row is missing or the value is
    /// not a string.
    /// </summary>
    public string ReadSnapshot(string id){lock(session.Gate){session.Auth.Require(Permission.ReadEnterprise);return session.Db.Scalar("SELECT payload_json FROM master_data_snapshots WHERE id=$id",("$id",id))as string??throw new ArgumentException("快照不存在。");}}
}
