namespace TradeAssistant.Core;
public sealed partial class DocumentService
{
    /// <summary>
    /// Checks the stored snapshot, not a rebuild. Issues with Warning=false block review and
    /// finalising. Target names where the user repairs the value: SELLER, BUYER (order parties),
    /// BANK, PRODUCT (reviewed English descriptions), QUOTE (quote lines and terms), BASELINE (frozen
    /// deal data, changed only by an order revision), SHIPMENT, CONTRACT, EXTENDED or DOCUMENT (the
    /// document's own options). Contract types managed by ContractBusinessService use its checks.
    /// </summary>
    public DocumentIssue[] Validate(string documentId)
    {
        lock(S.Gate){var d=Get(documentId);if(ContractBusinessService.Managed(d.Type))return S.Contracts.ValidateDocument(d);
            var issues=new List<DocumentIssue>();var shipment=d.Type is DocumentType.CI or DocumentType.PL;var frozen=d.Options.BaselineId!=null||shipment;
            string Target(string key){var area=key.Split('.')[0];return key switch{
                "PAYMENT.TERMS" or "PACKING.DESCRIPTION" or "SHIPMENT.TERMS"=>frozen?"BASELINE":"DOCUMENT",
                "PRODUCT.NAME" or "PRODUCT.SPECIFICATION" or "PRODUCT.MODEL" or "PRODUCT.MATERIAL" or "PRODUCT.DIMENSIONS"=>"PRODUCT",
                _=>area switch{"SELLER" or "BUYER"=>frozen?"BASELINE":area,"BANK"=>"BANK","PRODUCT"=>shipment?"SHIPMENT":frozen?"BASELINE":"QUOTE","QUOTE" or "TRADE"=>frozen?"BASELINE":"QUOTE",
                    "SHIPMENT" or "PACKING"=>"SHIPMENT","CONTRACT" or "CLAUSE" or "PAYMENT"=>"CONTRACT","INTERNAL"=>"EXTENDED",_=>"DOCUMENT"}};}
            // Packing lists and internal records other than the cost sheet drop prices on purpose,
            // so a template naming those keys is not reported for them.
            bool Dropped(string key)=>(d.Type==DocumentType.PL||ExtendedDocumentRules.Internal(d.Type)&&d.Type!=DocumentType.CostSheet)&&(key is "PRODUCT.PRICE" or "PRODUCT.AMOUNT" or "QUOTE.TOTAL"||d.Type==DocumentType.PL&&key=="QUOTE.CURRENCY"||PricingDocumentFields.Fields.Any(f=>f.Key==key));
            // zh-en names carry the Chinese text on the first line; the English part must be there.
            foreach(var key in d.Template.HeaderFields.Concat(d.Template.FooterFields).Where(k=>!Dropped(k)&&RequiredForDocument(d,k)))
                if(string.IsNullOrWhiteSpace(Strip(d.Snapshot.Fields.GetValueOrDefault(key),d,key)))issues.Add(new(key,"请补齐："+DocumentDictionary.Field(key).Chinese,Target(key)));
            if(d.Snapshot.Lines.Length==0)issues.Add(new("PRODUCT","文件没有产品明细。",shipment?"SHIPMENT":"QUOTE"));
            for(var i=0;i<d.Snapshot.Lines.Length;i++)foreach(var key in d.Template.ProductFields.Where(k=>!Dropped(k)&&RequiredForDocument(d,k)))
                if(string.IsNullOrWhiteSpace(Strip(d.Snapshot.Lines[i].GetValueOrDefault(key),d,key)))issues.Add(new(key,$"第{i+1}项产品缺少"+(key=="PRODUCT.NAME"&&d.Template.Language!="zh"?"英文名称":DocumentDictionary.Field(key).Chinese)+"。",Target(key)));
            if(!ExtendedDocumentRules.Internal(d.Type))
            {
                if(!d.Options.EnglishConfirmed&&d.Template.Language!="zh")issues.Add(new("PRODUCT.ENGLISH","请逐项核对产品英文描述；软件不自动翻译。","PRODUCT"));
                if(!d.Options.TransportConfirmed&&d.Template.HeaderFields.Concat(d.Template.FooterFields).Contains("TRADE.TERM"))issues.Add(new("TRADE.TERM","请核对贸易条件、运输方式与尺寸重量。","DOCUMENT",true));
            }
            // Live sources matter only while the draft can still be rebuilt: a bank picked for it
            // must still be approved at the printed revision (deal documents check the frozen bank
            // in ValidateBaseline), and its quote must not be waiting for recalculation.
            var editable=d.State is DocumentState.DRAFT or DocumentState.REVIEWED;
            if(editable&&d.Options.BaselineId==null&&d.Snapshot.BankId!=null&&S.Banks.ListApproved().SingleOrDefault(b=>b.Id==d.Snapshot.BankId)?.Revision!=d.Snapshot.BankRevision)
                issues.Add(new("BANK","收款账户已停用或已变化，请重新选择并保存文件。","BANK"));
            var bankCurrency=d.Snapshot.Fields.GetValueOrDefault("BANK.CURRENCY","");var currency=d.Snapshot.Fields.GetValueOrDefault("QUOTE.CURRENCY","");
            if(bankCurrency.Length>0&&currency.Length>0&&bankCurrency!=currency)issues.Add(new("BANK.CURRENCY",$"收款账户币种{bankCurrency}与文件币种{currency}不同，请确认。","BANK",true));
            if(editable&&!frozen&&d.QuoteId!=null){var q=S.Pricing.Get(d.QuoteId);if(q.NeedsRecheck)issues.Add(new("QUOTE","报价需要重新核对："+q.Reason,"QUOTE"));}
            if(d.Type==DocumentType.Quotation&&DateOnly.TryParseExact(d.Snapshot.Fields.GetValueOrDefault("QUOTE.VALIDITY",""),"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out var valid)&&valid<DateOnly.FromDateTime(DateTime.Today))
                issues.Add(new("QUOTE.VALIDITY","报价有效期已过，请确认是否重新报价。","QUOTE",true));
            if(d.Options.BaselineId!=null&&d.Type is DocumentType.PI or DocumentType.Contract)ValidateBaseline(d,issues);
            ValidateExtended(d,issues);return issues.ToArray();}
    }
}
