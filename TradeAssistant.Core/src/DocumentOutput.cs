/*
 * Declares three contracts: two read data by a string identifier, and one renders a snapshot
 * through a template into outputs and reports a version string.
 */
namespace TradeAssistant.Core;

public interface IShipmentDocumentSource
{
    ShipmentDocumentData Read(string shipmentId);
}

public interface IExportTaxAmountSource
{
    IReadOnlyList<ExportTaxAmountReference> ReadAmounts(string orderId);
}

public interface IDocumentExporter
{
    string Version { get; }
    DocumentOutput[] Render(DocumentSnapshot snapshot, DocumentTemplate template, bool draft);
}
