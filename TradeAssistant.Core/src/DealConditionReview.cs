namespace TradeAssistant.Core;

/// <summary>A recorded review of an order's confirmation conditions, with the reviewed source version
/// and the review's own version.</summary>
public sealed record DealConditionReview(
    string Id,
    string OrderId,
    string QuoteId,
    string SolutionId,
    int SourceVersion,
    int Version,
    string Evidence,
    string Actor,
    string Utc);

/// <summary>The customer's and the supplier's separate confirmation of one condition field.</summary>
public sealed record DealFieldConfirmation(
    string Field,
    string Customer,
    string Supplier,
    bool CustomerConfirmed,  // the customer's answer
    bool SupplierConfirmed); // the supplier's answer

/// <summary>A supplier offer matched to a solution item and the requirement it answers.</summary>
public sealed record SolutionOffer(
    string ItemId,
    string OfferId,
    int Version,
    string RequirementId);

/// <summary>An open uncertainty on a solution, with its latest stage and its source.</summary>
public sealed record SolutionUncertainty(
    string Field,
    string Description,
    bool Critical,
    SpecStage Latest,
    string Source);
