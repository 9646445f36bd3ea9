namespace TradeAssistant.Core;

using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

/// <summary>采购发票是法务验收和费用账本的外部票据证据。</summary>
public sealed record ProcurementInvoice(string Id, int Version, string OrderId, string Issuer, string Number,
    DateOnly? Date, decimal? Amount, string Currency, string SupplierId, string PurchaseId,
    string[] ProductIds, string ShipmentId, ContractEvidence[] Attachments, FutureState State, string Evidence, string Actor, string Utc);
