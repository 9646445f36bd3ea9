namespace TradeAssistant.Core;
public static partial class PricingCalculator
{
    /// <summary>
    /// CALC-1.0: quantities are converted into the quote unit with the pricing catalog, per-unit costs
    /// count per input unit, and rounding is away from zero without a trace.
    /// </summary>
    public static CalculationResult Calculate(PricingInput input,PricingCatalog catalog,PricingPolicy policy)=>Calculate(input,catalog,policy,Version,
        p=>{var q=ConvertQuantity(p.InputQuantity!.Value,p.InputUnit,p.QuoteUnit,catalog,p.ManualConversion,p.ConversionSource);return(q,p.QuoteUnit,q);},(c,p)=>p.InputQuantity!.Value,null);
    /// <summary>
    /// Shared by CALC-1.0 and CALC-1.1. quantity gives a product's line quantity, line unit and the
    /// number of pricing units its rule prices (the sales basis); costUnits gives how many of a
    /// per-unit cost's units the product holds. Both throw ArgumentException for a missing relation.
    /// With a rounding policy every rounding that changes a value is traced.
    /// </summary>
    internal static CalculationResult Calculate(PricingInput input,PricingCatalog catalog,PricingPolicy policy,string version,Func<PricingProduct,(decimal Quantity,string Unit,decimal Priced)> quantity,Func<CostItem,PricingProduct,decimal> costUnits,RoundingPolicy? rounding)
    {
        var errors=new List<string>();var warnings=new List<string>();var traces=new List<RoundingTrace>();var cur=input.Currency;
        var currency=catalog.Currencies.SingleOrDefault(c=>c.Code==cur);
        if(currency is null)return new(){CalculationVersion=version,Currency=cur,Errors=["报价币种不在标准库："+cur]};
        var digits=currency.Digits;
        decimal R(decimal value,int d,string node){var after=decimal.Round(value,d,rounding?.Mode??MidpointRounding.AwayFromZero);if(rounding is not null&&after!=value)traces.Add(UnitEngine.Round(value,d,rounding,node));return after;}
        if(input.Products.Length==0)errors.Add("请至少选择一个报价产品。");
        if(input.Products.Select(p=>p.ItemId).Distinct().Count()!=input.Products.Length)errors.Add("报价产品重复。");
        if(!catalog.Terms.Any(t=>t.Code==input.TradeTerm)||string.IsNullOrWhiteSpace(input.NamedPlace))errors.Add("请选择贸易条件并填写指定地点。");
        if(!input.ScopeConfirmed)errors.Add("请核对并确认本次报价纳入的费用范围。");
        var q=new Dictionary<string,(decimal Quantity,string Unit,decimal Priced)>();
        foreach(var p in input.Products.DistinctBy(p=>p.ItemId))
        {
            if(p.InputQuantity is not >0){errors.Add(p.Name+"：数量未填写或不大于0。");continue;}
            try{q[p.ItemId]=quantity(p);}catch(ArgumentException e){errors.Add(p.Name+"："+e.Message);}
        }
        // Costs are taken in two passes: costs of one product first, then shared costs, because
        // DirectCost splits by the products' direct costs and RevenueProportion by their revenue
        // before the revenue-split costs.
        var cost=q.Keys.ToDictionary(k=>k,_=>0m);var direct=q.Keys.ToDictionary(k=>k,_=>0m);var costed=new HashSet<string>();var allocations=new List<CostAllocation>();var estimated=new List<string>();var late=new List<(CostItem c,decimal converted,string formula)>();
        string Name(CostItem c)=>(catalog.Categories.FirstOrDefault(x=>x.Code==c.Category)?.Name??c.Category)+"·"+(input.Products.FirstOrDefault(p=>p.ItemId==c.ItemId)?.Name??"整笔业务");
        void Split(CostItem c,decimal converted,string formula,Dictionary<string,decimal> weights,string how)
        {
            var sum=weights.Values.Sum();
            if(weights.Values.Any(w=>w<0)||sum<=0){errors.Add(Name(c)+"：分摊依据"+how+"合计需大于0且不能为负。");return;}
            foreach(var w in weights.Where(w=>w.Value!=0)){var share=converted*w.Value/sum;cost[w.Key]+=share;costed.Add(w.Key);allocations.Add(new(c.Id,w.Key,converted,share,weights.Count==1?formula:$"{formula} × {w.Value}/{sum}（{how}）"));}
        }
        foreach(var c in input.Costs.OrderBy(c=>string.IsNullOrEmpty(c.ItemId)))
        {
            var shared=string.IsNullOrEmpty(c.ItemId);var product=shared?null:input.Products.FirstOrDefault(p=>p.ItemId==c.ItemId);
            if(!shared&&product is null){errors.Add(Name(c)+"：费用所属产品不在本次报价中。");continue;}
            if(!shared&&!q.ContainsKey(c.ItemId))continue;
            if(!c.Included){(string.IsNullOrWhiteSpace(c.ExclusionReason)?errors:warnings).Add(Name(c)+"：未纳入本次报价"+(string.IsNullOrWhiteSpace(c.ExclusionReason)?"，请说明原因。":"（"+c.ExclusionReason+"）。"));continue;}
            // A null amount is unknown, never zero; only a non-critical unknown cost may be left out.
            if(c.Amount is not {} amount||c.Certainty==CostCertainty.Unknown){(c.Critical?errors:warnings).Add(Name(c)+(c.Critical?"：金额未知，不能按0计算。":"：非关键费用金额未知，未计入。"));continue;}
            if(amount<0){errors.Add(Name(c)+"：费用不能为负数。");continue;}
            if(c.Certainty==CostCertainty.Estimated)estimated.Add(Name(c));
            var rate=1m;
            if(c.Currency!=cur)
            {
                var rates=input.Rates.Where(r=>r.From==c.Currency&&r.To==cur).Select(r=>r.Rate).Distinct().ToArray();
                if(rates.Length!=1||rates[0]<=0){errors.Add(rates.Length==0?$"缺少汇率：1 {c.Currency} = ? {cur}（{Name(c)}）。":$"汇率 {c.Currency}→{cur} 重复不一致或不是正数。");continue;}
                rate=rates[0];
            }
            var units=1m;
            if(c.Basis==CostBasis.PerInputUnit)
            {
                if(shared){errors.Add(Name(c)+"：共同费用不能按单位计算，请填写整项总费用。");continue;}
                try{units=costUnits(c,product!);}catch(ArgumentException e){errors.Add(Name(c)+"："+e.Message);continue;}
            }
            var converted=amount*units*rate;
            var formula=$"{amount} {c.Currency}"+(units!=1?$" × {units}":"")+(rate!=1?$" × {rate}":"")+$" = {converted} {cur}";
            if(!shared){Split(c,converted,formula,new(){[c.ItemId]=1},"");direct[c.ItemId]+=converted;continue;}
            if(c.Allocation==AllocationMethod.RevenueProportion&&q.Count>1){late.Add((c,converted,formula));continue;}
            var weights=c.Allocation switch
            {
                _ when q.Count==1=>q.Keys.ToDictionary(k=>k,_=>1m),
                AllocationMethod.Equal=>q.Keys.ToDictionary(k=>k,_=>1m),
                AllocationMethod.ManualWeights=>q.Keys.ToDictionary(k=>k,k=>c.Weights.GetValueOrDefault(k)),
                AllocationMethod.DirectCost=>new Dictionary<string,decimal>(direct),
                _=>null
            };
            if(weights is null){errors.Add(Name(c)+"：共同费用请选择分摊方式（平均、人工权重、直接成本比例或销售额比例）。");continue;}
            Split(c,converted,formula,weights,c.Allocation switch{AllocationMethod.ManualWeights=>"人工权重",AllocationMethod.DirectCost=>"直接成本比例",_=>"各行平均"});
        }
        if(estimated.Count>0)(policy.AllowEstimated&&input.EstimatesAcknowledged?warnings:errors).Add((!policy.AllowEstimated?"企业设置不允许使用预估费用：":!input.EstimatesAcknowledged?"含预估费用，请先确认知悉预估费用尚未最终确定：":"含预估费用，利润为预计：")+string.Join("、",estimated));
        foreach(var p in input.Products.Where(p=>q.ContainsKey(p.ItemId)&&!costed.Contains(p.ItemId)&&!input.Costs.Any(c=>c.Included&&(c.ItemId==p.ItemId||string.IsNullOrEmpty(c.ItemId)))))errors.Add(p.Name+"：没有纳入任何成本，不能当作0成本报价。");
        // Price of one line from its cost: the rule gives the exact amount, the unit price is that
        // amount per line unit rounded to 12 decimals, and the line amount is quantity × unit price
        // rounded to the currency digits.
        decimal Exact(PricingProduct p,decimal c)=>p.Rule.Method switch
        {
            PriceMethod.Markup=>c*(1+p.Rule.Value),
            PriceMethod.GrossMargin=>p.Rule.Value<1?c/(1-p.Rule.Value):throw new ArgumentException("销售毛利率必须小于100%。"),
            PriceMethod.PerUnitAddition=>c+p.Rule.Value*q[p.ItemId].Priced,
            PriceMethod.TargetUnitPrice=>p.Rule.Value*q[p.ItemId].Priced,
            PriceMethod.TargetTotal=>p.Rule.Value,
            _=>throw new ArgumentException("定价方式无效。")
        };
        string Rule(PricingProduct p)=>p.Rule.Method switch{PriceMethod.Markup=>$"成本 × (1 + {p.Rule.Value})",PriceMethod.GrossMargin=>$"成本 ÷ (1 − {p.Rule.Value})",PriceMethod.PerUnitAddition=>$"成本 + {p.Rule.Value} × {q[p.ItemId].Priced}",PriceMethod.TargetUnitPrice=>$"目标单价 {p.Rule.Value} × {q[p.ItemId].Priced}",_=>$"目标总价 {p.Rule.Value}"};
        if(late.Count>0)
        {
            var revenue=new Dictionary<string,decimal>();
            foreach(var p in input.Products.Where(p=>q.ContainsKey(p.ItemId)))try{revenue[p.ItemId]=Exact(p,cost[p.ItemId]);}catch(ArgumentException){revenue[p.ItemId]=0;}
            foreach(var (c,converted,formula) in late)Split(c,converted,formula,revenue,"分摊前销售额比例");
        }
        var lines=new List<CalculatedLine>();
        // A product without any cost gets no line once an error already stops the quote.
        foreach(var p in input.Products.DistinctBy(p=>p.ItemId).Where(p=>q.ContainsKey(p.ItemId)&&(costed.Contains(p.ItemId)||errors.Count==0)))
        {
            try
            {
                var (qty,unit,_)=q[p.ItemId];var exact=Exact(p,cost[p.ItemId]);
                var price=R(exact/qty,12,$"line:{p.ItemId}:unitPrice");
                if(price<=0){errors.Add(p.Name+"：报价单价必须大于0。");continue;}
                var amount=CheckedTotal(R(qty*price,digits,$"line:{p.ItemId}:amount"));var lineCost=R(cost[p.ItemId],digits,$"line:{p.ItemId}:cost");
                lines.Add(new(p.ItemId,qty,unit,lineCost,price,amount,amount-lineCost,amount==0?null:(amount-lineCost)/amount,$"成本 {lineCost} {cur}；{Rule(p)} = {exact}；单价 {price} × {qty} {unit} = {amount} {cur}；{version}"));
            }
            catch(ArgumentException e){errors.Add(p.Name+"："+e.Message);}
            catch(OverflowException){errors.Add(p.Name+"：金额超出可计算范围。");}
        }
        decimal totalPrice=0,totalCost=0;
        try{totalPrice=CheckedTotal(lines.Sum(l=>l.Amount));totalCost=CheckedTotal(lines.Sum(l=>l.Cost));}catch(ArgumentException e){errors.Add(e.Message);}
        decimal? margin=totalPrice==0?null:(totalPrice-totalCost)/totalPrice;
        // Price protection: each line and the whole quote against the minimum gross margin, and the
        // total against the minimum price (converted with the input's rate from the policy currency).
        // Below a threshold is an error when the policy blocks, otherwise a warning.
        var protection=policy.BlockBelowMinimum?errors:warnings;
        if(policy.MinimumMargin is {} minimum&&lines.Count>0)
            foreach(var (name,m) in lines.Select(l=>(input.Products.First(p=>p.ItemId==l.ItemId).Name,l.Margin)).Append(("整单",margin)))
                if(m is null||m<minimum)protection.Add($"{name}：预计销售毛利率 {(m is {} v?decimal.Round(v*100,2)+"%":"不可计算")} 低于企业最低毛利率 {minimum*100}%。");
        if(policy.MinimumPrice is {} floor&&lines.Count>0)
        {
            var rate=policy.Currency==cur?1m:input.Rates.Where(r=>r.From==policy.Currency&&r.To==cur&&r.Rate>0).Select(r=>(decimal?)r.Rate).FirstOrDefault();
            if(rate is null)protection.Add($"最低总价以{policy.Currency}设定，缺少 {policy.Currency}→{cur} 汇率，无法核对。");
            else if(totalPrice<floor*rate)protection.Add($"报价总额 {totalPrice} {cur} 低于企业最低总价 {floor} {policy.Currency}。");
        }
        return new(){Rounding=traces.Count==0?null:[..traces],CalculationVersion=version,Currency=cur,CurrencyDigits=digits,Lines=[..lines],Allocations=[..allocations],TotalCost=totalCost,TotalPrice=totalPrice,Profit=totalPrice-totalCost,GrossMargin=margin,Errors=[..errors.Distinct()],Warnings=[..warnings.Distinct()]};
    }
}
