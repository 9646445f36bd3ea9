/*
 * Keeps the customs query sources and customs agencies as append-only JSON versions in
 * customs_registry, with rows keyed by kind, id and version. A save never updates a row: it checks
 * that the caller edited the latest version, then inserts that version plus one and an audit entry
 * inside one Db.Write. A read decodes every row of a kind in version order and keeps the last one
 * for each id. Public calls take s.Gate and check permissions first, and Initialize seeds sources
 * from an embedded JSON resource.
 */
namespace TradeAssistant.Core;
public sealed class SourceRegistryService
{
    public const string Version = "SRC-1.0";
    private readonly AppSession s;
    public SourceRegistryService(AppSession session) { s = session; }

    internal void Initialize()
    {
        lock (s.Gate) s.Db.Write(() =>
        {
            using var r = new StreamReader(typeof(SourceRegistryService).Assembly.GetManifestResourceStream("TradeAssistant.Core.Customs.sources-v1.json")!);
            var rows = OrderService.Decode<SourceEntry[]>(r.ReadToEnd());
            for (var i = 0; i < rows.Length; i++)
            {
                var x = rows[i];
                // Only ids with no stored history are seeded, so re-running keeps versions that
                // users have since saved.
                if (!History(x.Id).Any()) Insert("source", x.Id, x.Version, x);
            }
            return 0;
        });
    }
    /// <summary>
    /// The version ordering is what makes GroupBy(...).Last() in the callers pick the highest
    /// version for each id.
    /// </summary>
    internal T[] Read<T>(string kind) => s.Db.Query("SELECT data_json FROM customs_registry WHERE kind=$k ORDER BY version", r => OrderService.Decode<T>(r.GetString(0)), ("$k", kind)).ToArray();
    /// <summary>
    /// Values bind by position, so they must follow the table's column order of kind, id, version
    /// and JSON.
    /// </summary>
    internal void Insert<T>(string kind, string id, int version, T value) => s.Db.Execute("INSERT INTO customs_registry VALUES($k,$i,$v,$j)", ("$k", kind), ("$i", id), ("$v", version), ("$j", OrderService.Json(value)));
    internal SourceEntry[] History(string id) => Read<SourceEntry>("source").Where(s => s.Id == id).ToArray();
    public SourceEntry[] List() { lock (s.Gate) { s.Auth.Require(Permission.ReadEnterprise); return Read<SourceEntry>("source").GroupBy(s => s.Id).Select(g => g.Last()).ToArray(); } }
    public SourceEntry Get(string id, int version) { lock (s.Gate) { s.Auth.Require(Permission.ReadEnterprise); return History(id).SingleOrDefault(s => s.Version == version) ?? throw new ArgumentException("查询来源版本不存在。"); } }
    public SourceEntry Save(SourceEntry value)
    {
        UserInfo actor;
        lock (s.Gate)
        {
            actor = s.Auth.Require(Permission.EditEnterprise);
            // Institution, purpose and country must not be blank, the type must be Official or
            // Professional, the URL must be absolute https with no user info, and the verified
            // date must not be later than the local date today.
            if (string.IsNullOrWhiteSpace(value.Id + value.Institution) || string.IsNullOrWhiteSpace(value.Institution) || string.IsNullOrWhiteSpace(value.Purpose) || string.IsNullOrWhiteSpace(value.Country) || value.SourceType is not ("Official" or "Professional") || !Uri.TryCreate(value.Url, UriKind.Absolute, out var u) || u.Scheme != "https" || !string.IsNullOrEmpty(u.UserInfo) || value.VerifiedDate > DateOnly.FromDateTime(DateTime.Today)) throw new ArgumentException("请填写机构、地区、用途、来源类别与有效HTTPS入口；核验日期不能在未来。");
            // Optimistic check: a new entry must arrive as version 0, and an edit of version 2
            // fails if version 3 was saved in the meantime. A blank id gets a new GUID, and actor
            // and time are stamped.
            return s.Db.Write(() => { var old = History(value.Id).LastOrDefault(); if (value.Version != (old?.Version ?? 0)) throw new InvalidOperationException("来源版本已变化，请重新打开。"); var n = value with { Id = string.IsNullOrWhiteSpace(value.Id) ? Guid.NewGuid().ToString("N") : value.Id, Version = value.Version + 1, Actor = actor.Id, Utc = DateTime.UtcNow.ToString("O") }; Insert("source", n.Id, n.Version, n); s.Audit.Append(actor, "保存查询来源版本", n.Id, old, n); return n; });
        }
    }

    public CustomsAgency[] Agencies() { lock (s.Gate) { s.Auth.Require(Permission.ReadEnterprise); return Read<CustomsAgency>("agency").GroupBy(s => s.Id).Select(g => g.Last()).ToArray(); } }
    public CustomsAgency SaveAgency(CustomsAgency value)
    {
        lock (s.Gate)
        {
            // Saving an agency checks EditOrders, not the EditEnterprise permission that source
            // saves use.
            var actor = s.Auth.Require(Permission.EditOrders);
            if (string.IsNullOrWhiteSpace(value.Name) || value.Contacts.Any(c => string.IsNullOrWhiteSpace(c.Name))) throw new ArgumentException("请填写公司和联系人姓名。");
            // The current row comes from Agencies(), which takes the reentrant Gate lock again and
            // also runs its ReadEnterprise check; versioning then works as it does for sources.
            return s.Db.Write(() => { var old = Agencies().SingleOrDefault(s => s.Id == value.Id); if (value.Version != (old?.Version ?? 0)) throw new InvalidOperationException("代理资料已变化。"); var n = value with { Id = string.IsNullOrWhiteSpace(value.Id) ? Guid.NewGuid().ToString("N") : value.Id, Version = value.Version + 1 }; Insert("agency", n.Id, n.Version, n); s.Audit.Append(actor, "保存报关服务方", n.Id, old, n); return n; });
        }
    }
}
