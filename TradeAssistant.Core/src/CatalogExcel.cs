/*
 * Imports a product catalog from an .xlsx workbook into CatalogProduct records. Read unpacks the
 * zip package, checks its size and looks for macros, then turns each worksheet into padded string
 * rows. It picks as header the row, among the first 20, that matches the most aliases. Suggest
 * proposes a field-to-column mapping from that header, and Map applies a mapping to every data
 * row. Warnings about formula and error cells pass from Read into Map's error list.
 */
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;

namespace TradeAssistant.Core;

/// <summary>
/// Field is the key in mapping dictionaries, Chinese labels parse errors, and Aliases match headers
/// only after both pass through Normal.
/// </summary>
public sealed record CatalogColumn(string Field, string Chinese, string[] Aliases);
/// <summary>
/// Errors lists the sheet's read warnings first, then one entry per cell Map could not read as a
/// number.
/// </summary>
public sealed record CatalogMappingResult(CatalogProduct[] Products,string[] Errors);
/// <summary>
/// Field names must be unique, since Matches and Map look columns up with Single.
/// </summary>
public static class CatalogExcel{public static readonly CatalogColumn[] Columns={
new("Sku","型号",["model","item no","item number","sku","型号","货号"]),
new("Name","产品名称",["description","product","product name","产品","产品名称","品名","名称"]),
new("Specification","规格",["specification","spec","specs","规格","规格材质"]),
new("Material","材质",["material","材质"]),
new("Unit","计价单位",["unit","uom","单位","计价单位"]),
new("Moq","起订量",["moq","min qty","minimum quantity","起订量"]),
new("Price","价格",["price","unit price","rmb","usd","单价","价格"]),
new("Currency","币种",["currency","币种"]),
new("Packing","包装",["packing","packaging","包装"]),
new("LeadTime","交期",["lead time","delivery","交期","交期天数","生产周期"]),
new("Series","系列",["series","category","系列","分类"]),
new("Notes","备注",["notes","remarks","备注"]) };
/// <summary>
/// Lowercases and keeps only letters and digits, so "Item No." becomes "itemno"; Chinese characters
/// count as letters.
/// </summary>
static string Normal(string s)=>new(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
/// <summary>
/// Returns every matching header, not just the first, so callers can detect ambiguity.
/// </summary>
static string[] Matches(string field,string[] headers)=>headers.Where(h=>Columns.Single(x=>x.Field==field).Aliases.Any(a=>Normal(h)==Normal(a))).ToArray();
/// <summary>
/// A field gets a column only when exactly one header matches; headers "SKU" and "Model" both alias
/// Sku, so that pair leaves it at -1.
/// </summary>
public static Dictionary<string,int> Suggest(CatalogSheet sheet)=>Columns.ToDictionary(c=>c.Field,c=>{var matches=Matches(c.Field,sheet.Headers);return matches.Length==1?Array.IndexOf(sheet.Headers,matches[0]):-1;});
/// <summary>
/// The hash is taken before rewinding so the zip reader starts at byte zero. Entry lengths are
/// uncompressed sizes, so the 100MB cap bounds expansion. Column letters are read base 26: "AB7"
/// gives 1*26+2 = 28, stored at index 27, and a reference without letters gives 0 and is rejected.
/// The row limit is checked before each append, so up to 10021 non-empty rows pass. Header ties go
/// to the earliest row because the sort is stable. An empty sheet is skipped; only a workbook with
/// no readable sheet throws.
/// </summary>
public static CatalogWorkbook Read(string path){ if(!Path.GetExtension(path).Equals(".xlsx",StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("请使用Excel .xlsx文件；旧版.xls请先在Excel中另存为.xlsx。"); var info=new FileInfo(path); if(info.Length>20*1024*1024||info.Length==0) throw new ArgumentException("Excel文件须小于20MB。"); using var file=File.OpenRead(path); var hash=Convert.ToHexString(SHA256.HashData(file)); file.Position=0; using var zip=new ZipArchive(file,ZipArchiveMode.Read); if(zip.Entries.Count>5000||zip.Entries.Sum(e=>e.Length)>100*1024*1024||zip.Entries.Any(e=>e.FullName.Contains("vbaProject",StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("工作簿过大或含宏，请使用纯数据工作簿。"); XDocument Load(string name){var e=zip.GetEntry(name)??throw new InvalidDataException("Excel结构不完整："+name);using var s=e.Open();var set=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=30L*1024*1024};using var r=XmlReader.Create(s,set);return XDocument.Load(r);}XNamespace ns="http://schemas.openxmlformats.org/spreadsheetml/2006/main";XNamespace r="http://schemas.openxmlformats.org/officeDocument/2006/relationships";string[] shared=zip.GetEntry("xl/sharedStrings.xml") is null?[]:Load("xl/sharedStrings.xml").Descendants(ns+"si").Select(x=>string.Concat(x.Descendants(ns+"t").Select(t=>t.Value))).ToArray(); var rels=Load("xl/_rels/workbook.xml.rels"); var map=rels.Root!.Elements().Where(e=>(string?)e.Attribute("TargetMode")!="External").ToDictionary(e=>(string?)e.Attribute("Id")!,e=>(string?)e.Attribute("Target")!); var wb=Load("xl/workbook.xml"); var sheets=new List<CatalogSheet>(); foreach(var s in wb.Descendants(ns+"sheet")){ var target=map.GetValueOrDefault((string?)s.Attribute(r+"id")!); if(target is null)continue; var part=target.StartsWith('/')?target.TrimStart('/'):"xl/"+target; if(part.Contains("..")) throw new InvalidDataException("工作表路径无效。"); var rows=new List<(int,string[])>(); var warnings=new List<string>(); foreach(var xr in Load(part).Descendants(ns+"row")){ if(rows.Count>10020)throw new InvalidDataException("每个工作表最多10000条产品，请分批导入。"); var cells=new SortedDictionary<int,string>(); foreach(var c in xr.Elements(ns+"c")){ var col=0;foreach(var ch in((string?)c.Attribute("r")??"").TakeWhile(char.IsLetter))col=checked(col*26+char.ToUpperInvariant(ch)-'A'+1); if(col<1||col>256)throw new InvalidDataException("工作表列数过多或单元格地址错误。"); var vText=c.Element(ns+"v")?.Value??""; var type=(string?)c.Attribute("t"); if(c.Element(ns+"f")is not null){warnings.Add("单元格"+(string?)c.Attribute("r")+"含公式，未采用缓存值；请核对后使用静态数据。");vText="";} else if(type=="s"){ if(!int.TryParse(vText,out var i)||i<0||i>=shared.Length)throw new InvalidDataException("文字索引损坏。");vText=shared[i];} else if(type=="inlineStr")vText=string.Concat(c.Descendants(ns+"t").Select(t=>t.Value)); else if(type=="e"){warnings.Add("单元格"+(string?)c.Attribute("r")+"是Excel错误值。");vText="";} if(vText.Length>8000)throw new InvalidDataException("单元格文字过长。");cells[col-1]=vText.Trim(); } if(cells.Count>0)rows.Add((int.TryParse((string?)xr.Attribute("r"),out var n)?n:rows.Count+1,Enumerable.Range(0,cells.Keys.Max()+1).Select(c=>cells.GetValueOrDefault(c,"")).ToArray())); } var header=rows.Take(20).OrderByDescending(r=>r.Item2.Count(h=>Columns.Any(c=>c.Aliases.Any(a=>Normal(a)==Normal(h))))).FirstOrDefault(); if(header.Item2 is null)continue; var hi=rows.FindIndex(x=>x.Item1==header.Item1); var data=rows.Skip(hi+1).Where(r=>r.Item2.Any(c=>c.Length>0)).Select(r=>r.Item2).ToArray(); sheets.Add(new((string?)s.Attribute("name")??"工作表",header.Item1,header.Item2,data,warnings.ToArray())); } if(sheets.Count==0)throw new InvalidDataException("工作簿没有可读取的数据。"); return new(hash,sheets.ToArray()); }
/// <summary>
/// Unmapped fields and cells past a short row read as blank. Numbers allow only a sign and a
/// decimal point, so "1,200" adds an error and yields null. The reported row is HeaderRow+i+1. With
/// no currency cell, a price column headed "RMB" gives "CNY". Under a "交期天数" header, "30" becomes
/// "30天".
/// </summary>
public static CatalogMappingResult Map(CatalogSheet sheet,Dictionary<string,int> mapping,string defaultCurrency="",string defaultUnit=""){foreach(var p in mapping)if(!Columns.Any(c=>c.Field==p.Key)||p.Value<-1||p.Value>=sheet.Headers.Length)throw new ArgumentException("列映射无效。");var errors=sheet.Warnings.ToList();decimal? Num(int i,string[] r,string field){var v=F(field,r);if(v.Length==0)return null;if(decimal.TryParse(v,NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var n))return n;errors.Add($"第{sheet.HeaderRow+i+1}行{Columns.Single(c=>c.Field==field).Chinese}不是明确数字：{v}");return null;}string F(string field,string[] r){var i=mapping.GetValueOrDefault(field,-1);return i>=0&&i<r.Length?r[i]:"";}var products=new List<CatalogProduct>();for(int row=0;row<sheet.Rows.Length;row++){var r=sheet.Rows[row];var cur=F("Currency",r);if(cur.Length==0&&mapping.GetValueOrDefault("Price",-1)>=0){var h=sheet.Headers[mapping["Price"]].Trim().ToUpperInvariant();if(h=="USD"||h=="RMB")cur=h=="RMB"?"CNY":h;}var lead=F("LeadTime",r);if(lead.Length>0&&mapping.GetValueOrDefault("LeadTime",-1)>=0&&Normal(sheet.Headers[mapping["LeadTime"]])=="交期天数"&&decimal.TryParse(lead,NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out _))lead+="天";products.Add(new(F("Sku",r),F("Name",r),F("Specification",r),F("Material",r),F("Unit",r).Length>0?F("Unit",r):defaultUnit,Num(row,r,"Moq"),Num(row,r,"Price"),cur.Length>0?cur:defaultCurrency,F("Packing",r),lead,F("Series",r),F("Notes",r),true));}return new(products.ToArray(),errors.ToArray());}}
