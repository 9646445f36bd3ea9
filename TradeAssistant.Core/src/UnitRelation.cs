namespace TradeAssistant.Core;

/// <summary>
/// En registrert forholdstall mellom to heltallsenheter, med påliteligheten til kilden
/// den kommer fra. Avledede forhold er først et forslag — de blir fasit når mennesket
/// godkjenner dem.
/// </summary>
public record UnitRelation(
    string Id,
    string From,
    string To,
    decimal Factor,
    UnitTrust Trust,
    string Source,
    DateOnly Date,
    string ConfirmedBy,
    string ProductId,
    string ProductVersionId,
    string? VariantId = null,
    string? PackagingVersionId = null);

/// <summary>
/// En måleenhet og hvor mange av den en pris gjelder for — «DAY 100 koster 12.00» kan
/// bety 12.00 per posjon, per sekk eller per 100 posjoner.
/// </summary>
public record PricingBasis(string Unit, decimal Per = 1m);

/// <summary>
/// Hvilke enheter en vare framstilles i: grunnmengden, prisgrunnlaget ved innkjøp, salg
/// og oppgjør, forpakningen, og enhetene for vekt, volum og logistikk («CARTON» som
/// standard).
/// </summary>
public record UnitRoles(
    string BaseQuantity,
    PricingBasis Purchase,
    PricingBasis Sales,
    PricingBasis Settlement,
    string Packaging,
    string Weight = "KG",
    string Volume = "M³",
    string Logistics = "CARTON");
