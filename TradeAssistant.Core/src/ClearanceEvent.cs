/*
 * Immutable positional record of one clearance step: status, date, confirmation, attachments and
 * actor.
 */
using System;

namespace TradeAssistant.Core;
public sealed record ClearanceEvent(string Id,ClearanceStatus Status,
    DateOnly Date,string ConfirmedBy,string Reference,string Notice,
    string Result,string NextAction,string[] Attachments,string Actor,string Utc);
