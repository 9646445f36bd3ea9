/*
 * Edits the English name and address of either the seller's enterprise profile or the order's
 * customer, and saves them back to that source record.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

/// <summary>Completes a party's English identity without leaving the document draft. Final files snapshot the source at finalization.</summary>
public sealed class DocumentPartyForm:EditorForm
{
    public DocumentPartyForm(AppSession s,string orderId,bool seller):base(seller?"现在填写企业英文资料":"现在填写客户英文资料","保存至原企业/客户资料，返回文档后同步草稿。历史正式文件不会变化。")
    {
        // Buyer stays null when the order has no customer.
        var enterprise=s.Enterprise.GetProfile();var order=s.Orders.Get(orderId);var buyer=order.CustomerId==null?null:s.Masters.Get(order.CustomerId);
        // A missing profile, customer or field prefills as empty text.
        var name=Input("英文名称","partyEnglishName",seller?enterprise?.Data.EnglishName??"":buyer?.Value("EnglishName")??"");
        var address=Input("英文地址","partyEnglishAddress",seller?enterprise?.Data.EnglishAddress??"":buyer?.Value("EnglishAddress")??"",multiline:true);
        // The seller save passes the loaded Revision. Buyer fields are copied into a new
        // dictionary, so only the two English keys change and the other fields are kept. Either
        // branch throws when its source record is missing.
        Commit=()=>{if(seller){if(enterprise==null)throw new InvalidOperationException("请先建立企业资料。");s.Enterprise.SaveProfile(enterprise.Data with{EnglishName=name.Text,EnglishAddress=address.Text},enterprise.Revision);}
        else{if(buyer==null)throw new InvalidOperationException("此业务尚未选择客户，请先在业务资料中选择客户并更新报价。");var f=new Dictionary<string,string>(buyer.Fields){["EnglishName"]=name.Text,["EnglishAddress"]=address.Text};s.Masters.Save(buyer with{Fields=f},true);}};
    }
}
