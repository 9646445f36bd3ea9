/*
 * Turns one chat message into field candidates for review. A multi-line message on an order with
 * several items is handled line by line: each line is matched to order items, reparsed through
 * SmartParser.Parse with a narrowed context, and fed back into Split. Otherwise the analysis's own
 * candidates are kept, and regex-driven candidates are added according to the sender's role. Every
 * added candidate is marked Possible and needs confirmation from both sides. Results are
 * deduplicated, and "Other" candidates are dropped whenever a more specific one exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TradeAssistant.Core;

public static class CommunicationParser
{
    public const string Version="SA-1.4";
    /// <summary>
    /// All searches ignore case, use invariant culture and time out after 300 ms, so a pathological
    /// input throws RegexMatchTimeoutException instead of hanging.
    /// </summary>
    static MatchCollection Matches(string text,string pattern)
    {
        return Regex.Matches(text,pattern,RegexOptions.IgnoreCase|RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(300));
    }

    public static AssistCandidate[] Split(AssistAnalysis analysis,CommunicationMessage message)
    {
        // Lines are split on CR or LF, trimmed and stripped of blanks, so "a\r\n\r\n b" gives two
        // lines.
        var lines=message.Original.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Trim()).Where(x=>x.Length>0).ToArray();
        // The per-line path needs both more than one line and more than one item; otherwise the
        // message is handled whole below.
        if(lines.Length>1&&analysis.Context.Order.Items.Length>1)
        {
            var all=new List<AssistCandidate>();
            foreach(var line in lines)
            {
                // Each item is tried by full name, by snapshot "Model", and by the text after the
                // last " / ". Names shorter than two characters are skipped, and the lookarounds
                // stop "A10" from matching inside "A100".
                var matched=analysis.Context.Order.Items.Where(i=>new[]{i.Name,i.ProductSnapshot?.Value("Model")??"",
                    i.Name.Contains(" / ")?i.Name.Split(" / ").Last():""}.Any(name=>
                        name.Length>1&&Regex.IsMatch(line,"(?<![\\p{L}\\p{N}])"+Regex.Escape(name)+"(?![\\p{L}\\p{N}])",
                            RegexOptions.IgnoreCase|RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(100)))).ToArray();
                var itemContext=analysis.Context;
                // Only a single match narrows the context. Earlier questions survive only if they
                // are unscoped or include that item, and they are then rescoped to it; otherwise
                // they become null.
                if(matched.Length==1)
                {
                    itemContext=itemContext with{Order=itemContext.Order with{Items=new[]{matched[0]}},
                        PreviousQuestions=itemContext.PreviousQuestions is {}q&&(q.ItemIds is null||q.ItemIds.Contains(matched[0].Id))
                            ?q with{ItemIds=new[]{matched[0].Id}}:null};
                }
                var line2=message with{Original=line};
                var a=SmartParser.Parse(line2,itemContext,new(analysis.TerminologyVersion,analysis.Terms));
                // line2 holds one trimmed line with no CR or LF, so this recursive call always
                // takes the single-message path.
                all.AddRange(Split(a,line2));
            }
            // Deduplication here includes ItemId, so the same phrase on two lines for different
            // items is kept twice.
            return all.GroupBy(c=>(c.Field,c.Value,c.Raw,c.ItemId)).Select(g=>g.First()).ToArray();
        }
        // add links an earlier question only when exactly one prior question on this field fits
        // the single item. Supplier and Logistics messages get the node "shipping_ready", and
        // other roles get SmartParser.Latest(field).
        var list=analysis.Candidates.ToList();void add(string field,string label,Match match,string value,string unit="",string currency="",string question="请确认准确含义和适用范围。")
        {
            var oldQuestions=analysis.Context.PreviousQuestions?.Questions.Where(q=>q.Field==field&&(q.ItemId is null||q.ItemId==SmartParser.SingleItem(analysis.Context)))
                .ToArray();
            list.Add(new(Guid.NewGuid().ToString("N"),field,label,match.Value,value,unit,currency,CandidateCertainty.Possible,
                new[]{"双方确认"},
                field is "Freight" or "Fee"?"当前报价仍需明确费用范围：主运费、附加费、本地费、文件费及未包含项目，不自行认为全包。":"对方表达不等于双方已确认，请先核对已有资料。",
                SmartParser.Who(message.Role),question,message.Role is MessageRole.Supplier or MessageRole.Logistics?"shipping_ready":SmartParser.Latest(field),
                false,false,"",
                oldQuestions is {Length:1}?oldQuestions[0].Id:null,SmartParser.SingleItem(analysis.Context)));
        }

        if(message.Role==MessageRole.Supplier)
        {
            foreach(Match m in Matches(message.Original,@"价格(?:还是|按|用)?(?:之前|上次)(?:那个|的)?"))add("PriceReference",
                "沿用之前价格，需核对哪次报价",
                m,m.Value,question:"请核对对应型号、历史报价日期、数量和计价条件；未核对前不沿用金额。");
            // For example "1000以上 2.5" matches as a quantity tier, and the whole matched text is
            // kept as the value.
            foreach(Match m in Matches(message.Original,@"(?<q>\d+)\s*(?:以上|起)\s*(?<p>\d+(?:\.\d+)?)(?:元)?"))add("PriceCondition",
                "按数量分档的价格",m,m.Value,question:"请确认数量门槛是否包含等于、适用型号、币种、计价单位及含税条件。");
            foreach(Match m in Matches(message.Original,@"包装(?:资料|数据|重量|箱规)?\s*(?:明天|晚点|稍后)(?:给你|提供|回复)?"))
            {
                // Date candidates whose raw text lies inside this phrase are removed, so the "明天"
                // here is not also kept as a date.
                list.RemoveAll(c=>c.Field=="Date"&&m.Value.Contains(c.Raw,StringComparison.Ordinal));
                add("PackingPending","厂家稍后补包装资料",m,m.Value,question:"包装资料尚未提供；正式物流核算前需要确认箱规、重量和包装数量。");
                // Pending packing data overrides the node that add set to "goods_ready".
                list[^1]=list[^1] with{LatestNode="goods_ready"};
            }
            var spec=SupplierProductFacts.Parse(message.Original);
            foreach(var (field,label,value) in new[]{("Model","型号",spec.Model),("Specification","长度 / 杆头",spec.Specification),("Material","材质",spec.Material)})
                if(value.Length>0)add(field,label,Regex.Match(message.Original,"[\\s\\S]+"),value);

            var priceCandidate=PricingExperienceEngine.ParseSupplier(message.Original);
            // An ambiguous price replaces generic Price, Amount and Currency candidates with a
            // PriceReference whose value is the whole message.
            if(priceCandidate.PriceAmbiguous)
            {
                list.RemoveAll(c=>c.Field is "Price" or "Amount" or "Currency");
                add("PriceReference","这次价格需逐项核对",Regex.Match(message.Original,"[\\s\\S]+"),message.Original,
                    question:"原文存在旧价或多个价格，请确认本次适用的产品、新价格、币种、计价单位及生效条件。不会自动沿用旧价。");
            }
            // This can run after the ambiguous branch; its removal does not touch the
            // PriceReference added above.
            if(priceCandidate.Price is {}price&&priceCandidate.Basis is {} priceBasis)
            {
                list.RemoveAll(c=>c.Field is "Price" or "Amount" or "Currency");
                // The unit is shown as "Per Unit" unless Per is 1, so Per 100 with Unit "PCS"
                // gives "100 PCS".
                add("Price",string.IsNullOrEmpty(priceCandidate.PreviousPriceText
                    )?"厂家价格":"厂家新报价（原价："+priceCandidate.PreviousPriceText+"）",Regex.Match(message.Original,"[\\s\\S]+"),
                    price.ToString(CultureInfo.InvariantCulture),priceBasis.Per==1?priceBasis.Unit:priceBasis.Per+" "+priceBasis.Unit,priceCandidate.Currency??"",
                    "请核对厂家价格、币种、适用产品、数量、含税及生效条件。旧报价保持不变。");
                // A price with no currency has "币种" appended to its Missing list.
                if(priceCandidate.Currency is null)list[^1]=list[^1] with{Missing=list[^1].Missing.Append("币种").ToArray()};
            }
        }
        if(message.Role is MessageRole.Customer)
        {
            // The currency group is optional; when it is absent, the currency is an empty string.
            foreach(Match m in Matches(message.Original,@"(?:can you do|target(?: price)?|目标价)\s*[:：]?\s*(?<c>USD|CNY|EUR|GBP|JPY|RUB|AED)?\s*(?<n>\d+(?:\.\d+)?)"))
                add("TargetPrice","客户目标价候选",m,m.Groups["n"].Value,currency:m.Groups["c"].Value.ToUpperInvariant(),
                    question:"请确认目标价的币种、计价基数、产品及费用范围；目标不等于已成交价格。");
            foreach(Match m in Matches(message.Original,@"(?:accept|agree to|接受|同意)\s*(?:solution|方案)\s*[A-Z0-9]+"))add(
                "SolutionAcceptance","客户可能接受方案",m,m.Value,question:"请确认具体方案和报价版本；仍需完成成交前检查。");
            foreach(Match m in Matches(message.Original,@"(?:reject|decline|拒绝|不接受)\s*(?:solution|方案)\s*[A-Z0-9]+"))add(
                "SolutionRejection","客户可能拒绝方案",m,m.Value,question:"请确认拒绝的方案版本；原因可以暂时未知。");
        }
        // Price objections are checked for every role.
        foreach(Match m in Matches(message.Original,@"price\s+(?:is\s+)?(?:too\s+)?high|too expensive|价格太高|价格偏高"))add(
                "PriceConcern","价格异议",m,"对方认为价格偏高",question:"请说明目标价格、数量和费用范围。先复核成本，不直接答应降价。");
        foreach(Match m in Matches(message.Original,@"(?:make\s+it|quantity\s*[:=]?|数量\s*[:：]?)\s*(?<n>\d+(?:\.\d+)?)\s*(?<scale>k(?![a-z])|万)"))
        {
            var rawNumber=m.Groups["n"].Value;
            // "2.5k" becomes 2500 and "3万" becomes 30000. An unparsable value or one above 1e9
            // keeps the raw digits without scaling.
            var converted=decimal.TryParse(rawNumber,NumberStyles.Number,CultureInfo.InvariantCulture,out var number)&&number<=1000000000m?
                (number*(m.Groups["scale"].Value.Equals("k",StringComparison.OrdinalIgnoreCase)?1000:10000)).ToString(CultureInfo.InvariantCulture):rawNumber;
            add("Quantity","对方提出的数量",m,converted);
        }
        foreach(Match m in Matches(message.Original,@"\b(?:blue|red|green|black|white|yellow|grey|gray)\b|蓝色|红色|绿色|黑色|白色|黄色|灰色"))add(
            "Color","颜色候选",m,m.Value,question:"请确认颜色名称或色号，以及适用产品；尚未修改规格。");
        foreach(Match m in Matches(message.Original,@"same\s+packing|原包装|沿用.{0,4}包装|包装同上"))add(
            "PackingReference","可能沿用之前包装",m,m.Value,question:"请指定要沿用的包装版本、每包装数量和包装类型。");
        // The request-word check scans the whole message, not the text near the keyword, and each
        // keyword match is added separately.
        foreach(Match m in Matches(message.Original,@"\bPI\b|\bCO\b|\bCOA\b|\b(?:MSDS|SDS)\b|insurance\s+(?:policy|certificate)|material\s+certificate|quality\s+certificate|inspection\s+certificate|test\s+report|packing\s+details|形式发票|原产地证|检测报告|包装明细"))
            if(Regex.IsMatch(message.Original,"send|provide|need|attached|请|需要|提供|发送|已附|附件",RegexOptions.IgnoreCase))add(
            "DocumentRequest","文件要求",m,m.Value,question:"请确认文件用途、语言、签发或检测要求和最晚时间。");
        // The unit group is optional and is empty when absent.
        foreach(Match m in Matches(message.Original,@"\bMOQ\s*[:=]?\s*(?<n>\d+(?:\.\d+)?)\s*(?<u>PCS|SET|KG|件|套)?"))add(
            "MOQ","最低起订量",m,m.Groups["n"].Value,m.Groups["u"].Value,
            question:"请确认最低起订量、单位及按型号还是整单计算。");
        if(message.Role==MessageRole.Logistics)
        {
            // Fees containing "freight" or equal to 主运费 become Freight, and the rest become Fee. A
            // fee with no number gets the value "待确认".
            foreach(Match m in Matches(message.Original,@"(?<fee>ocean freight|freight|surcharge|(?<![a-z])DOC(?![a-z])|local charges?|主运费|附加费|本地费|文件费)\s*[:：=]?\s*(?<c>USD|CNY|EUR|GBP|JPY|AED)?\s*(?<n>\d+(?:\.\d+)?)?"))
                add(m.Groups["fee"].Value.Contains("freight",StringComparison.OrdinalIgnoreCase)||m.Groups["fee"].Value=="主运费"?"Freight":"Fee",m.Groups["fee"].Value+"费用",m,m.Groups["n"].Success?m.Groups["n"].Value:"待确认","",m.Groups["c"].Value.ToUpperInvariant(),
                    "请逐项确认费用金额、币种、计费单位、包含与排除范围及有效期。");
            // Each pattern captures up to 60 characters after its keyword, stopping at a comma,
            // semicolon or line break.
            foreach((string field,string label,string pattern) in new[]{("Booking","订舱表达",@"\bBooking\b[^,;\r\n]{0,60}"),
                ("Schedule","预计船期 / 到达",@"\b(?:ETD|ETA)\b[^,;\r\n]{0,60}"),
                ("Cutoff","截止时间待确认",@"Cut[- ]?off[^,;\r\n]{0,60}")})
                foreach(Match m in Matches(message.Original,pattern))add(field,label,m,m.Value,question:"请确认地点、实际日期、时区和适用事项；预计时间不是已发生事实。");
            // Once specific fees exist, the generic Amount and Currency candidates are removed.
            if(list.Any(c=>c.Field is "Freight" or "Fee"))list.RemoveAll(c=>c.Field is "Amount" or "Currency");
        }
        if(list.Any(c=>c.Field!="Other"))list.RemoveAll(c=>c.Field=="Other");
        // Unlike the per-line path, this deduplication key leaves out ItemId.
        return list.GroupBy(c=>(c.Field,c.Value,c.Raw)).Select(g=>g.First()).ToArray();
    }
}
