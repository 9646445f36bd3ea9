/*
 * Declares the workspace layout kinds and the evidence tiers used to classify workspace content.
 */
namespace TradeAssistant.Desktop;

using System.Drawing.Drawing2D;
using TradeAssistant.Core;

public enum WorkspaceLayoutKind { Single, SideBySide, MessageAnalysis, Comparison, FormPreview,
    ParametersResult, TimelineDetail }
public enum WorkspaceEvidenceTier { OrdinaryRecord, EvidenceCandidate, ImportantInformation, FormalAction }
