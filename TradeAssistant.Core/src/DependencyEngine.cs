using System.Reflection;
using System.Text.Json;

namespace TradeAssistant.Core;

public static class DependencyEngine
{
    public static readonly string[] RequiredFields = ["Quantity", "Specification", "Product", "Unit", "UnitPrice", "Currency", "TradeTerm", "NamedPlace", "Packing", "Delivery", "DeliveryDate", "Payment", "PaymentSchedule", "Quality", "Inspection", "Samples", "BankId", "BankVersion", "Other"];
    public static DependencyPack Seed()
    { using var s = typeof(DependencyEngine).Assembly.GetManifestResourceStream("TradeAssistant.Core.Baselines.dependency-v1.json")!; using var r = new StreamReader(s); return OrderService.Decode<DependencyPack>(r.ReadToEnd()); }
    public static void Validate(DependencyPack pack)
    {
        if (pack.Version < 1 || pack.Targets.Length == 0 || pack.Targets.Length > 200 || pack.Targets.Select(t => t.Id).Distinct().Count() != pack.Targets.Length || pack.Rules.Select(r => r.Field).Distinct().Count() != pack.Rules.Length || RequiredFields.Except(pack.Rules.Select(r => r.Field)).Any()) throw new ArgumentException("依赖规则缺失或重复。");
        var map = pack.Targets.ToDictionary(t => t.Id); var visited = new HashSet<string>(); var stack = new HashSet<string>();
        void Visit(string id)
        {
            if (!map.TryGetValue(id, out var t)) throw new ArgumentException("依赖目标不存在：" + id);
            if (stack.Contains(id)) throw new ArgumentException("依赖关系存在循环。"); if (!visited.Add(id)) return; stack.Add(id); foreach (var d in t.DependsOn ?? []) Visit(d); stack.Remove(id);
        }
        foreach (var t in pack.Targets) { if (string.IsNullOrWhiteSpace(t.Id) || string.IsNullOrWhiteSpace(t.Name)) throw new ArgumentException("依赖目标名称不完整。"); Visit(t.Id); }
        foreach (var r in pack.Rules) if (!Enum.IsDefined(r.Level) || r.Targets.Length == 0 || r.Targets.Any(id => !map.ContainsKey(id))) throw new ArgumentException("影响规则缺少有效目标。");
        if (pack.Rules.Where(r => r.Field is "BankId" or "BankVersion").Any(r => r.Level != ImpactLevel.L5)) throw new ArgumentException("银行账户必须保持L5。");
    }
    public static DealChange[] Changes(DealTerms old, DealTerms next)
    {
        var result = new List<DealChange>();
        void Add(string field, string? item, object? a, object? b)
        { var ja = OrderService.Json(a); var jb = OrderService.Json(b); if (ja != jb) result.Add(new(field, item, ja, jb)); }
        foreach (var id in old.Lines.Select(l => l.Id).Union(next.Lines.Select(l => l.Id)))
        {
            var a = old.Lines.SingleOrDefault(l => l.Id == id); var b = next.Lines.SingleOrDefault(l => l.Id == id);
            if (a is null || b is null) Add("Product", id, a, b);
            else { Add("Product", id, new { a.ProductId, a.ProductVersionId, a.ProductSnapshot, a.Name, a.EnglishName }, new { b.ProductId, b.ProductVersionId, b.ProductSnapshot, b.Name, b.EnglishName }); Add("Quantity", id, a.Quantity, b.Quantity); Add("UnitPrice", id, a.UnitPrice, b.UnitPrice); Add("Unit", id, a.Unit, b.Unit); Add("Specification", id, a.Specification, b.Specification); }
        }
        foreach (var p in typeof(DealTerms).GetProperties().Where(p => p.Name is not ("Lines" or "Total" or "Precision"))) Add(p.Name, null, p.GetValue(old), p.GetValue(next));
        Add("Unit", null, old.Precision, next.Precision);
        return [.. result];
    }
    public static RevisionImpact[] Analyze(string revision, string order, DealChange[] changes, DependencyPack pack)
    {
        Validate(pack);
        var levels = new Dictionary<string, List<(DealChange, ImpactLevel)>>();
        foreach (var c in changes)
        {
            var rule = pack.Rules.SingleOrDefault(r => r.Field == c.Field) ?? throw new ArgumentException("变化字段缺少依赖规则：" + c.Field); var set = rule.Targets.ToHashSet(); bool grew; do { grew = false; foreach (var t in pack.Targets) if ((t.DependsOn ?? []).Any(set.Contains) && set.Add(t.Id)) grew = true; } while (grew);
            foreach (var id in set) { if (!levels.TryGetValue(id, out var list)) levels[id] = list = []; list.Add((c, rule.Level)); }
        }
        return [.. levels.Select(p => { var t = pack.Targets.Single(t => t.Id == p.Key); return new RevisionImpact(Guid.NewGuid().ToString("N"), revision, order, pack.Version, t.Id, t.Name, t.FlowNode, p.Value.Max(x => x.Item2), [.. p.Value.Select(x => x.Item1).Distinct()], t.Priority); }).OrderByDescending(i => i.Level).ThenByDescending(i => i.Priority).ThenBy(i => i.Target)];
    }
}
