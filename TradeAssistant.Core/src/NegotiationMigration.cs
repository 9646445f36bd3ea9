namespace TradeAssistant.Core;

/// <summary>方案与谈判历史：历史包络只追加；报价方案绑定可首次写入，但稳定引用不可迁移或覆盖。</summary>
public static class NegotiationMigration
{
   /// <summary>第 27 版只新增方案/谈判历史与报价方案绑定。</summary>
   public static readonly Migration Schema=new(27,"CREATE TABLE negotiation_records(kind TEXT NOT NULL,id TEXT NOT NULL,version INTEGER NOT NULL,order_id TEXT NOT NULL,data_json TEXT NOT NULL,PRIMARY KEY(kind,id,version));\r\nCREATE INDEX negotiation_order ON negotiation_records(order_id,kind);\r\nCREATE TRIGGER negotiation_update BEFORE UPDATE ON negotiation_records BEGIN SELECT RAISE(ABORT,'方案与谈判历史不可覆盖'); END;\r\nCREATE TRIGGER negotiation_delete BEFORE DELETE ON negotiation_records BEGIN SELECT RAISE(ABORT,'方案与谈判历史不可删除'); END;\r\nCREATE TABLE solution_quote_links(quote_id TEXT PRIMARY KEY,solution_id TEXT NOT NULL,solution_version INTEGER NOT NULL,order_id TEXT NOT NULL,data_json TEXT NOT NULL);\r\nCREATE TRIGGER solution_quote_update BEFORE UPDATE ON solution_quote_links BEGIN SELECT RAISE(ABORT,'报价方案绑定不可覆盖'); END;\r\nCREATE TRIGGER solution_quote_delete BEFORE DELETE ON solution_quote_links BEGIN SELECT RAISE(ABORT,'报价方案绑定不可删除'); END;");
}

/// <summary>接受方案与正式报价之间的确认记录。</summary>
public sealed record AcceptedSolution(string Id,string OrderId,string SolutionId,int SolutionVersion,string QuoteId,string BaselineId,string Evidence,string Actor,string Utc);
