namespace TradeAssistant.Core;

public sealed partial class ProductSpecService
{
    /// <summary>
    /// The common packing the binding is using for now, as UsePacking records it in the source of
    /// the "packing" value ("厂家常用包装:id:Vn / …"); null when the binding uses none.
    /// </summary>
    public CommonPacking? PackedItem(OrderSpecification binding)
    {
        lock (session.Gate)
        {
            session.Auth.Require(Permission.ReadEnterprise);
            var used = System.Text.RegularExpressions.Regex.Match(binding.Values.GetValueOrDefault("packing")?.Source ?? "", "^厂家常用包装:([^:]+):V([0-9]+) / ");
            return used.Success ? Read<CommonPacking>("packing", used.Groups[1].Value, int.Parse(used.Groups[2].Value)) : null;
        }
    }
}
