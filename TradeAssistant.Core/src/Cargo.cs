/*
 * Validates nested cargo package rows and totals them, and defines an append-only inspection table
 * migration. Calculate turns overflow into an ArgumentException. CalculateCore checks ids, per-row
 * values, parent chains and contents rules. It sums product quantities from every row, but pack
 * count, weights and volume only from top-level rows.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
namespace TradeAssistant.Core;
public static class CargoMath {
 public const string Version="CARGO-1.0";
 public static decimal Metres(decimal value,string unit)=>value*(unit switch {"mm"=>0.001m,"cm"=>0.01m,"m"=>1m,_=>throw new ArgumentException("尺寸单位必须为 mm、cm 或 m。")});
 public static decimal Kilograms(decimal value,string unit)=>value*(unit switch {"G"=>0.001m,"KG"=>1m,"TON"=>1000m,_=>throw new ArgumentException("重量单位必须为 G、KG 或 TON。")});
 public static CargoTotals Calculate(CargoPackage[] rows){try{return CalculateCore(rows);}catch(OverflowException ex){throw new ArgumentException("包装尺寸、重量或数量超出计算范围，请检查原始单位。",ex);}}
 static CargoTotals CalculateCore(CargoPackage[] rows){if(rows.Length==0||rows.Length>10000)throw new ArgumentException("请填写包装，最多10000行。");if(rows.Select(x=>x.Id).Distinct().Count()!=rows.Length||rows.Any(x=>string.IsNullOrWhiteSpace(x.Id)))throw new ArgumentException("包装行编号重复或缺失。");
  var by=rows.ToDictionary(x=>x.Id);var products=new Dictionary<string,decimal>();decimal net=0,gross=0,volume=0;int packs=0;
  // Walks the ParentId chain upward; seen starts with the row's own id, so a self-reference, a
  // revisited id or an unknown parent fails.
  foreach(var r in rows){if(string.IsNullOrWhiteSpace(r.Type)||r.Count<=0||r.Net<0||r.Gross<r.Net||r.Length<=0||r.Width<=0||r.Height<=0)throw new ArgumentException("包装件数和尺寸必须大于0；重量不能为负，毛重不能小于净重。");var parent=r.ParentId;var seen=new HashSet<string>{r.Id};while(parent!=null){if(!by.TryGetValue(parent,out var p)||!seen.Add(parent))throw new ArgumentException("包装层级缺失或存在循环。");parent=p.ParentId;}
   // Example: 50×40×30 cm with Count 2 gives 0.5×0.4×0.3×2 = 0.12 m³.
   var kg=Kilograms(r.Net,r.WeightUnit);var gg=Kilograms(r.Gross,r.WeightUnit);var v=Metres(r.Length,r.LengthUnit)*Metres(r.Width,r.LengthUnit)*Metres(r.Height,r.LengthUnit)*r.Count;if(v<=0||v>1000000000m)throw new ArgumentException("体积过小或超出支持范围，请检查单位。");
   // Only innermost packages (rows with no children) may list products, and they must list at
   // least one.
   if(rows.Any(x=>x.ParentId==r.Id)&&r.Contents.Length!=0)throw new ArgumentException("有子包装的行不能重复登记产品，请在最内层填写产品数量。");if(r.Contents.Select(c=>c.ProductId).Distinct().Count()!=r.Contents.Length||r.Contents.Any(c=>c.PerPackageQuantity<=0))throw new ArgumentException("包装内产品重复或数量无效。");if(!rows.Any(x=>x.ParentId==r.Id)&&r.Contents.Length==0)throw new ArgumentException("最内层包装必须填写产品数量。");
   foreach(var c in r.Contents)products[c.ProductId]=products.GetValueOrDefault(c.ProductId)+c.PerPackageQuantity*r.Count;
   // Nested rows are skipped here because their weight is already inside the outer gross weight.
   if(r.ParentId==null){packs=checked(packs+r.Count);net+=kg*r.Count;gross+=gg*r.Count;volume+=v;}
   // Compares the children's gross weight in kilograms, times their counts, with this row's gross
   // times its own Count.
   var children=rows.Where(x=>x.ParentId==r.Id).ToArray();if(children.Length!=0&&children.Sum(c=>Kilograms(c.Gross,c.WeightUnit)*c.Count)>gg*r.Count)throw new ArgumentException("子包装毛重合计超过外包装毛重。");
  }return new CargoTotals(packs,net,gross,volume,products);}
}
public static class InspectionMigration{
 /// <summary>
 /// The triggers abort any update or delete, so a change is a new row with a higher version for
 /// that order and kind.
 /// </summary>
 public static readonly Migration Schema=new(15,"""
CREATE TABLE inspection_records(id TEXT PRIMARY KEY,order_id TEXT NOT NULL REFERENCES orders(id),kind TEXT NOT NULL,version INTEGER NOT NULL,data_json TEXT NOT NULL,UNIQUE(order_id,kind,version));
CREATE TRIGGER inspection_update BEFORE UPDATE ON inspection_records BEGIN SELECT RAISE(ABORT,'验货和货物历史不可覆盖'); END;
CREATE TRIGGER inspection_delete BEFORE DELETE ON inspection_records BEGIN SELECT RAISE(ABORT,'验货和货物历史不可删除'); END;
""");
}
