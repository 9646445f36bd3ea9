/*
 * Defines the fixed value sets used across the core, a permission list, and a static class of
 * version constants. Every enum except ImpactLevel takes implicit values from zero in declared
 * order. The first member of each is therefore its default value, and inserting or reordering
 * members shifts the numbers of every member after it. None carries the Flags attribute, so
 * members are single values rather than bitwise combinations.
 */
namespace TradeAssistant.Core;

/// <summary>
/// Draft is 0, so an uninitialized OrderStatus field reads as Draft.
/// </summary>
public enum OrderStatus { Draft, Active, Waiting, Paused, Cancelled, Completed, Archived }
public enum CommunicationStatus { Clear, Pending, Waiting, Resolved, Void, Confirmed }
public enum MessageRole { Customer, Supplier, Logistics, Customs, Other }
public enum TodoStatus { Now, Later, Waiting, Complete, Cancelled }
public enum WaitingKind { Customer, Supplier, Internal, Official, Other }
/// <summary>
/// L1 is pinned to 1, so L2 through L5 are 2 through 5 and casting gives the level directly, for
/// example L3 is 3; default(ImpactLevel) is 0, which matches no named member.
/// </summary>
public enum ImpactLevel { L1=1, L2, L3, L4, L5 }
public enum CandidateCertainty { OriginalFact, Recognized, Possible, Pending, UserConfirmed, ProfessionalConfirmed, OfficialVerified }
public enum FutureState { Pending, Estimated, Confirmed, Conflict, NotApplicable, Waiting }
/// <summary>
/// Members here are upper case, so ToString yields upper-case text and the default case-sensitive
/// Enum.Parse accepts only that exact spelling.
/// </summary>
public enum InformationStatus { CONFIRMED, UNKNOWN, CUSTOMER_PENDING, SUPPLIER_PENDING, OFFICIAL_CHECK, INTERNAL_PENDING }
public enum SupplyMode { Produce, Purchase, Stock, Mixed }
public enum SupplyStatus { NotStarted, InProgress, Waiting, Delayed, Complete, Problem, Superseded }
public enum SpecStage { Now, BeforeQuote, BeforeDeal, BeforeProduction, BeforeShipping }
public enum RequirementClass { MustDetermine, StandardProposal, Optional }
public enum MatchStatus { Equal, Proposed, Difference, Conflict, NotApplicable }
public enum ContractCoverage { MUST_MATCH, LOGICALLY_COVERED, ALLOWED_DIFFERENCE, REQUIRES_CONFIRMATION }
/// <summary>
/// Shares member names with CandidateCertainty but not numbers: UserConfirmed is 1 here and 4
/// there, so converting by cast gives a different member than converting by name.
/// </summary>
public enum HsConfirmation { Candidate, UserConfirmed, ProfessionalConfirmed, OfficialVerified }
public enum BaselineStatus { DRAFT, CURRENT, SUPERSEDED, CANCELLED }
public enum NodeStatus { NOT_STARTED, AVAILABLE, IN_PROGRESS, WAITING, COMPLETE, SKIPPED, BLOCKED, NEEDS_RECHECK }
public enum ConsistencyKind { MUST_EQUAL, LOGICALLY_CONSISTENT, ALLOWED_DIFFERENCE, DIFFERENCE_REQUIRES_CONFIRMATION, LOGICALLY_EQUIVALENT }
public enum RevisionStatus { DRAFT, REVIEWING, CONFIRMED, CANCELLED }
public enum SolutionOrigin { Original, Alternative, SupplierChange, PackingChange, QuantityChange, TradeChange, Other }
public enum UserRole { Admin, User }

/// <summary>
/// Eight permissions numbered 0 to 7 in this order; ReadEnterprise is 0 and is the default value.
/// </summary>
public enum Permission
{
    ReadEnterprise,
    EditMasterData,
    EditOrders,
    EditEnterprise,
    ManageUsers,
    ManageBank,
    BackupRestore,
    DeleteFormalRecord
}

/// <summary>
/// Const values are copied into each assembly that reads them when it is compiled, so a change here
/// reaches other assemblies only after they are rebuilt.
/// </summary>
public static class Versions
{
    public const string Software = "0.18.12-ui.preview.2.public.1";
    public const int Database = 31;
    public const int Backup = 1;
    public const int Config = 1;
}

public enum RequirementSourceKind { CustomerMessage, CustomerPO, Attachment, Manual, SmartAssist, OrderMapping }
public enum OriginalDocumentKind { CustomerPO, SupplierQuotation, SupplierPI, Confirmation }
public enum DocumentType { Quotation, PI, Contract, CI, PL, CostSheet, PurchaseProduction, InspectionRecord, CustomsPreparation, PurchaseContract, OrderConfirmation, ContractAmendment }

public enum MaterialAudience { CUSTOMER, SUPPLIER, LOGISTICS, CUSTOMS, INTERNAL }

public enum MaterialConfidence { Confirmed, Estimated, Pending, Conflict }
/// <summary>
/// Same names as MaterialConfidence in a different order: MaterialConfidence.Confirmed is 0, and
/// casting it to this type gives Unverified, so convert by name rather than by cast.
/// </summary>
public enum EvidenceConfidence { Unverified, Estimated, Confirmed, Conflict }
public enum DocumentState { DRAFT, REVIEWED, FINAL, SENT, VOID }

public enum LegalChoiceState { Pending, EnterpriseDefault, UserConfirmed }
public enum TemporaryMode { None, ReliableDefault, Estimate, Customer, Supplier, Forwarder, Professional, Official, HighRiskBlock, Deferred }
public enum FeeScope { Included, Excluded, Unspecified }
public enum RegulatoryCheckStatus { Pending, Checked, Problem }
public enum NegotiationStatus { Draft, Sent, Feedback, Negotiating, Accepted, Rejected, Paused, WaitingCustomer, Expired, Abandoned }
public enum QuoteStatus { DRAFT, READY, SENT, ACCEPTED, REJECTED, REVISED, EXPIRED }
public enum PriceMethod { Markup, GrossMargin, PerUnitAddition, TargetUnitPrice, TargetTotal }
public enum SettlementMode { ConfirmedQuantity, ActualWeight, AgreedPackage, FixedTotal }
public enum CostCertainty { Actual, Estimated, Unknown }
public enum CostBasis { Total, PerInputUnit, NotApplicable }
public enum AllocationMethod { None, Equal, ManualWeights, DirectCost, RevenueProportion }
public enum TailPackageRule { Pending, Proportional, FullPackageConfirmed }
public enum SpecDataType { Text, Decimal, Choice, Boolean }
public enum SpecConfidence { Unknown, Candidate, Temporary, Confirmed, Conflict }
public enum CatalogChange { New, Updated, Unchanged, Ambiguous, Invalid }

public enum UnitRole { BaseQuantity, PurchasePricing, SalesPricing, Settlement, Packaging, Weight, Volume, Logistics }
/// <summary>
/// Same names and order as MaterialConfidence, so a numeric cast between the two maps each member
/// to its namesake only while both orders stay identical.
/// </summary>
public enum UnitTrust { Confirmed, Estimated, Pending, Conflict }
public enum LoadingTrust { SupplierEstimated, SupplierConfirmed, ActualCargo }
public enum PackingEvidence { SupplierEstimated, SupplierConfirmed }
public enum LoadingOrientation { Upright, Any, Specified }

public enum LoadingState { SoftwareEstimate, ForwarderConfirmed, ActualFeedback }
public enum TransportMode { Sea, Air, Courier, Rail, Road, Multimodal }
public enum SeaMode { Unknown, FCL, LCL }
public enum ShipmentStatus { Draft, Planned, Booked, Ready, Loaded, Departed, Arrived, Completed, Cancelled, Delayed }
/// <summary>
/// Upper-case members, so textual parsing must match case exactly unless a case-insensitive
/// overload is used.
/// </summary>
public enum ClearanceStatus { PREPARING, READY_FOR_REVIEW, CONFIRMED, DECLARED, INSPECTION, RELEASED, EXPORTED, EXCEPTION, CANCELLED }
public enum InspectionStatus { Preparing, Inspecting, Pass, Conditional, Fail, Rectifying, Reinspection }
public enum TransferStatus { CustomerReported, EvidenceReceived, BankConfirmed, Reversed }
public enum ExportTaxAmountKind { Estimated, BankReceived }

public enum QuantityCorrespondence { Identical, Convertible, Possible, Unknown }

public enum MoneyDirection { Receivable, Payable }
public enum SampleStatus { Preparing, Sent, WaitingCustomer, Approved, ChangesRequired, Resend, Cancelled }
/// <summary>
/// SoftwareGenerated is 0, so a default-initialized ContractSource reads as software generated.
/// </summary>
public enum ContractSource { SoftwareGenerated, CustomerProvided, SupplierProvided, ExternalAgency, UserUploaded }
