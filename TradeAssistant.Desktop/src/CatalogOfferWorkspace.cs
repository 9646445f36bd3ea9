/*
 * Takes one catalog selection through its offer fields and then its supplier price, stopping as
 * soon as either dialog returns anything but OK.
 */
using System.Linq;
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
/// <summary>
/// The reviewable offer belonging to one item of a catalog bundle.
/// </summary>
public static class CatalogOfferWorkspace
{
    public static void Review(AppSession s,string order,CatalogSelection selection,System.Windows.Forms.Control owner)
    {
        SupplyProposal offer=s.BusinessLines.PrepareCatalogOffer(order,selection.Id);
        using(var review=new GuidedMatchFieldForm(s,order,selection.ItemId,offer,"Quantity"))
        {
            if(WorkspaceAdapter.ShowWorkspace(review,owner)!=System.Windows.Forms.DialogResult.OK)return;
            using var price=new SupplierPriceForm(s,order,selection.ItemId,"",null,offer.Id);
            if(WorkspaceAdapter.ShowWorkspace(price,owner)!=System.Windows.Forms.DialogResult.OK)return;
            // Records the latest priced offer for this item and supplier under the item's
            // sourcing-offer key; saves nothing if none is found.
            var saved=s.Matching.Offers(order).LastOrDefault(p=>p.ItemId==selection.ItemId&&p.SupplierId==offer.SupplierId&&p.PriceId!=null);
            if(saved!=null)s.SaveState("sourcing-offer:"+order+":"+selection.ItemId,saved.Id);
        }
    }
}
