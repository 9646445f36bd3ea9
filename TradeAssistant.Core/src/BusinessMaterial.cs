using System.Text.Json;

namespace TradeAssistant.Core;

/// <summary>One family member. Every translation is a new version.</summary>
public sealed record BusinessMaterial(string Id, string FamilyId,
    int Version, MaterialRequest Request, string Purpose, string Node,
    string PolicyVersion, string TemplateVersion, MaterialRow[] Rows,
    string Fingerprint, string Actor, string Utc, string EngineVersion = "MAT-1.0");
