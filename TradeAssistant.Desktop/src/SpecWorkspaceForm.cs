/*
 * Windows Forms editors that walk a user through confirming a product spec binding and the data
 * around it. The workspace form lists schema fields filtered by the chosen preparation stage and
 * colours them by confidence. It opens child forms for message candidates, quote scenarios, source
 * checks, schema upgrades and single fields, and calls Refresh after each one closes so the list
 * and advice reread the binding. The other forms gather choices and pass them to the ProductSpecs
 * service in Commit or ContinueWithoutClosing. Several choice lists put a placeholder at index 0,
 * so their selected indices are shifted by one when indexing the backing arrays.
 */
using TradeAssistant.Core;
using WF = System.Windows.Forms;
namespace TradeAssistant.Desktop;
public sealed class SpecWorkspaceForm : EditorForm {
    AppSession s; string bindingId;
    /// <summary>
    /// shown holds the listed fields in list order, so the draw, double-click and continue handlers
    /// index it by row; Refresh rebuilds both together.
    /// </summary>
    SpecField[] shown = []; WF.ListBox list; WF.ComboBox stage; WF.CheckBox more; WF.Label info;
    public SpecWorkspaceForm(AppSession s, string bindingId) : base("一步一步确认产品规格","先处理最重要的几项；后续字段可展开。候选和临时方案不等于成交规格。") {
        this.s=s;this.bindingId=bindingId;
        // The order's recommended node picks the initial stage, falling back to the id "needs".
        // The stage is cast to int to index SpecUi.Stages, and SelectedIndex is later cast back to
        // SpecStage, so that list must follow the enum order.
        var current=s.Orders.Recommend(s.ProductSpecs.Binding(bindingId).OrderId).Node?.Definition.NodeId ?? "needs";
        stage=Choice("当前准备到哪里","specStage",SpecUi.Stages,SpecUi.Stages[(int)ProductSpecService.StageForNode(current)]);
        list=new(){Name="specFields",Height=235,HorizontalScrollbar=true,DrawMode=WF.DrawMode.OwnerDrawFixed,ItemHeight=32};Field("规格与来源 / 最晚阶段",list);
        more=new(){Name="specMore",Text="展开后续 / 高级字段",AutoSize=true};Field("更多参数",more);
        info=new(){Name="specSummary",AutoSize=true,MaximumSize=new(440,0)};Field("建议",info);
        // Confirmed values draw in Success, Conflict in Error, and anything else, including a
        // field with no value, in Warning; a selected row uses the navigation text colour. The
        // binding is fetched on every paint, so colours follow the latest saved values.
        list.DrawItem+=(_,e)=>{if(e.Index<0)return;var value=s.ProductSpecs.Binding(bindingId).Values.GetValueOrDefault(shown[e.Index].Id);var color=value?.Confidence==SpecConfidence.Confirmed?UiAppearance.Current.Palette.Success:value?.Confidence==SpecConfidence.Conflict?UiAppearance.Current.Palette.Error:UiAppearance.Current.Palette.Warning;e.DrawBackground();WF.TextRenderer.DrawText(e.Graphics,list.Items[e.Index].ToString()!,e.Font,e.Bounds,(e.State&WF.DrawItemState.Selected)!=0?UiAppearance.Current.Palette.NavigationText:color,WF.TextFormatFlags.Left|WF.TextFormatFlags.VerticalCenter|WF.TextFormatFlags.EndEllipsis);e.DrawFocusRectangle();};
        list.DoubleClick+=(_,_)=>{if(list.SelectedIndex>=0){using var f=new SpecFieldForm(s,s.ProductSpecs.Binding(bindingId),shown[list.SelectedIndex].Id);WorkspaceAdapter.ShowWorkspace(f,this);Refresh();}};
        stage.SelectedIndexChanged+=(_,_)=>Refresh();more.CheckedChanged+=(_,_)=>Refresh();
        // Continue closes the workspace only when the check finds no issue due at or before the
        // selected stage; otherwise, if a row is selected, it opens that field's editor, and with
        // no selection it just stays open.
        SaveButton.Text="继续";ContinueWithoutClosing=()=>{
            var report=s.ProductSpecs.Check(bindingId,(SpecStage)stage.SelectedIndex);
            if(!report.Issues.Any(i=>i.Due<=(SpecStage)stage.SelectedIndex)){Close();return true;}
            if(list.SelectedIndex<0)return true;using var next=new SpecFieldForm(s,s.ProductSpecs.Binding(bindingId),shown[list.SelectedIndex].Id);
            WorkspaceAdapter.ShowWorkspace(next,this);Refresh();return true;
        };
        var tools=new WF.FlowLayoutPanel{AutoSize=true};Field("按需使用",tools);
        FlowUi.Button(tools,"从沟通提取候选","specMap",()=>{using var m=new SpecMessageForm(s,bindingId);WorkspaceAdapter.ShowWorkspace(m,this);Refresh();});
        FlowUi.Button(tools,"报价条件 / 临时包装","specScenario",()=>{using var scenario=new SpecScenarioForm(s,bindingId);WorkspaceAdapter.ShowWorkspace(scenario,this);Refresh();});
        FlowUi.Button(tools,"重新核对成交来源","specRebase",()=>{using var source=new SpecSourceForm(s,bindingId);WorkspaceAdapter.ShowWorkspace(source,this);Refresh();});
        FlowUi.Button(tools,"明确升级 / 补充新字段","specUpgrade",()=>{using var u=new SpecUpgradeForm(s,bindingId);WorkspaceAdapter.ShowWorkspace(u,this);Refresh();});
        Refresh();
    }
    void Refresh(){var b=s.ProductSpecs.Binding(bindingId);var schema=s.ProductSpecs.Schema(b.SchemaId,b.SchemaVersion);var packed=s.ProductSpecs.PackedItem(b);var values=b.Values;var report=s.ProductSpecs.Check(bindingId,(SpecStage)stage.SelectedIndex);
        // A field is listed if advanced fields are expanded, it is primary, it is due by the
        // selected stage, it has a blocking issue, or it is the report's primary field; e.g. with
        // the box unchecked, a non-primary field due later stays hidden unless flagged as
        // blocking.
        shown=schema.Fields.Where(f=>more.Checked||f.Primary||f.Due<=(SpecStage)stage.SelectedIndex||report.Issues.Any(i=>i.FieldId==f.Id&&i.Blocking)||f.Id==report.PrimaryField).ToArray();
        list.BeginUpdate();list.Items.Clear();var q=report.Issues.Where(i=>i.Blocking).ToArray();var packedName=packed?.Name ?? "";
        // When the value text occurs in the packed item's name, ignoring case, the row shows the
        // manufacturer-standard placeholder instead of the value.
        foreach(var f in shown){var v=values.GetValueOrDefault(f.Id);bool transfer=v is not null&&packedName.Contains(v.Value,StringComparison.OrdinalIgnoreCase);list.Items.Add(((v?.Confidence==SpecConfidence.Confirmed)?"🟢 ":(v?.Confidence==SpecConfidence.Conflict)?"🔴 ":"🟡 ")+SpecUi.Name(f)+"："+(transfer?"暂按厂家标准方案 / 需确认":SpecUi.Value(v))+"　来源："+(v?.Source ?? f.Source)+"　最晚："+SpecUi.Stage(f));}
        // Blocking questions are shown alone; with none blocking, the remaining issues appear as
        // name and reason, and only an empty report gives the complete message.
        list.EndUpdate();info.Text=q.Length==0?(report.Issues.Length==0?"✓ 当前阶段规格已齐全。":string.Join("\r\n",report.Issues.Select(x=>x.Name+"："+x.Reason))):string.Join("\r\n",q.Select(x=>x.Question));
    }
}
public sealed class SpecMessageForm : EditorForm {public SpecMessageForm(AppSession s,string bindingId):base("从沟通中整理规格候选","尺寸顺序和材质颜色只作为候选。保存后仍需逐项确认，不能直接改成交资料。"){var binding=s.ProductSpecs.Binding(bindingId);var messages=s.SmartAssist.Messages(binding.OrderId);
 // Each message choice shows at most its first 80 characters; list entry i maps to messages[i-1].
 var message=Choice("已保留原文","specMessage",["请选择",..messages.Select(m=>m.Original[..Math.Min(80,m.Original.Length)])],"请选择");var preview=Input("将形成的候选","specMapPreview","",true,false);preview.ReadOnly=true;SpecCandidate[] mapped=[];
 message.SelectedIndexChanged+=(_,_)=>{mapped=message.SelectedIndex==0?[]:s.ProductSpecs.MapMessage(bindingId,messages[message.SelectedIndex-1].Id);preview.Text=string.Join("\r\n",mapped.Select(d=>"🟡 "+d.FieldId+"："+d.Value+" "+d.Unit+" / "+d.Note));};
 // Commit copies the current values and overwrites only fields not already Confirmed, so mapping
 // never downgrades a confirmed value. Each candidate is stored as Candidate with the schema
 // field's due stage; Single throws if the field id is missing, and a later candidate for the same
 // field replaces an earlier one.
 SaveButton.Text="保存候选并继续";Commit=()=>{if(mapped.Length==0)throw new ArgumentException("尚无可映射字段，请先记录沟通原文或手动核实。");var values=new Dictionary<string,SpecValue>(binding.Values);foreach(var c in mapped)if(values.GetValueOrDefault(c.FieldId)?.Confidence is not SpecConfidence.Confirmed){var field=s.ProductSpecs.Schema(binding.SchemaId,binding.SchemaVersion).Fields.Single(f=>f.Id==c.FieldId);values[c.FieldId]=new(c.Value,c.Unit,SpecConfidence.Candidate,c.Source,field.Due,c.MessageId,c.Note);}s.ProductSpecs.SaveBinding(binding.Id,binding.Version,values,binding.Scenario,"从原文保存待核实规格候选",true);};}}
public sealed class SpecScenarioForm : EditorForm {public SpecScenarioForm(AppSession s,string id):base("当前报价条件和临时包装","同价或不同价都需要依据。常用包装不会改写Stage10实际Cargo。"){var b=s.ProductSpecs.Binding(id);
 // Unknown maps to null, different price to true, same price to false; Commit reverses this with
 // index 0 giving null and index 2 giving true, so saving unchanged keeps the flag.
 var color=Choice("颜色对价格的影响","specColorPrice",["尚不清楚","有证据表明同价","有证据表明不同价"],b.Scenario.ColorAffectsPrice is null?"尚不清楚":b.Scenario.ColorAffectsPrice==true?"有证据表明不同价":"有证据表明同价");var evidence=Input("同价 / 差价依据","specColorEvidence",b.Scenario.ColorEvidence,true,false);var note=Input("其他报价条件","specPriceConditions",b.Scenario.PriceConditions,true,false);
 // Items without a product id offer no common packings.
 var item=s.Orders.Get(b.OrderId).Items.Single(i=>i.Id==b.ItemId);var packs=item.ProductId is null?Array.Empty<CommonPacking>():s.ProductSpecs.Packings(item.ProductId,b.VariantId);
 // The scenario is saved first, and the packing is applied against the returned binding's id and
 // version rather than the version the form opened with.
 var packing=Choice("本次是否暂用常用包装","specPacking",["暂不采用",..packs.Select(p=>p.Name+" V"+p.Version)],"暂不采用");SaveButton.Text="保存并继续";Commit=()=>{var updated=s.ProductSpecs.SaveBinding(b.Id,b.Version,b.Values,new(color.SelectedIndex==0?null:color.SelectedIndex==2,evidence.Text,b.Scenario.SupplierId,note.Text),"用户核对本次报价场景",true);if(packing.SelectedIndex>0){var p=packs[packing.SelectedIndex-1];s.ProductSpecs.UsePacking(updated.Id,updated.Version,p.Id,p.Version,"报价暂按已确认且含价的厂家标准包装，成交前客户确认");}};}}
/// <summary>
/// Only later versions of the binding's own schema id are offered.
/// </summary>
public sealed class SpecUpgradeForm : EditorForm {public SpecUpgradeForm(AppSession s,string id):base("明确增量补检","仅补充新增字段，不重建订单或改写旧规格、旧正式文件。"){var b=s.ProductSpecs.Binding(id);var versions=s.ProductSpecs.Schemas().Where(x=>x.Id==b.SchemaId&&x.Version>b.SchemaVersion).ToArray();
 var target=Choice("新模板版本","specUpgradeVersion",["请选择",..versions.Select(v=>"V"+v.Version)],"请选择");var reason=Input("补检理由","specUpgradeReason","",true,false);
 Commit=()=>{if(target.SelectedIndex==0)throw new ArgumentException("请选择确实需要的新版本。");s.ProductSpecs.UpgradeBinding(id,b.Version,versions[target.SelectedIndex-1].Version,reason.Text);};}}
public sealed class ProductVariantForm : EditorForm {public ProductVariantForm(AppSession s,string product):base("产品型号与规格版本","同一产品可以有不同型号。所有规格修改另存版本，历史订单保持。"){
 var variants=s.ProductSpecs.Variants(product);var selected=Choice("已有型号","specVariant",["建立新型号",..variants.Select(v=>v.Name)],"建立新型号");var name=Input("新型号名称","specVariantName","",false,false);
 // Schemas are limited to shared ones (no product id) and this product's, then grouped by id,
 // keeping the last entry per group in the order Schemas() returns.
 var schemas=s.ProductSpecs.Schemas().Where(x=>x.ProductId is null||x.ProductId==product).GroupBy(x=>x.Id).Select(g=>g.Last()).ToArray();var schema=Choice("产品类别模板","variantSchema",schemas.Select(x=>x.Chinese+" V"+x.Version).ToArray(),schemas[0].Chinese+" V"+schemas[0].Version);
 // Index 0 creates a new variant from the typed name; the fields editor for that variant and
 // schema is shown, and this form closes once it returns.
 SaveButton.Text="继续";ContinueWithoutClosing=()=>{var variant=selected.SelectedIndex==0?s.ProductSpecs.CreateVariant(product,name.Text):variants[selected.SelectedIndex-1];var sc=schemas[schema.SelectedIndex];using(var fields=new VariantFieldsForm(s,variant,sc)){WorkspaceAdapter.ShowWorkspace(fields,this);Close();return true;}};
 // While the new-variant entry is selected, the packing tool gets a null variant id.
 var tools=new WF.FlowLayoutPanel{AutoSize=true};Field("企业扩展",tools);FlowUi.Button(tools,"添加企业字段","specCustom",()=>{using var f=new CustomSpecFieldForm(s,schemas[schema.SelectedIndex],product);WorkspaceAdapter.ShowWorkspace(f,this);});FlowUi.Button(tools,"常用包装方案","specCommonPacking",()=>{using var p=new CommonPackingForm(s,product,selected.SelectedIndex==0?null:variants[selected.SelectedIndex-1].Id);WorkspaceAdapter.ShowWorkspace(p,this);});}}
public sealed class CustomSpecFieldForm : EditorForm {public CustomSpecFieldForm(AppSession s,ProductSchema schema,string product):base("企业自定义字段","管理员可增加独立字段，保存为新模板版本。字段ID后续不可复用作另一含义。"){
 // The type and due choices are cast by position to SpecDataType and SpecStage, so their order
 // must match those enums; due defaults to the third stage.
 var scope=Choice("适用范围","customScope",["当前产品","整个类别"],"当前产品");var id=Input("字段ID（company.开头）","customId","company.",false,false);var zh=Input("中文名称","customChinese","",false,false);var en=Input("英文名称","customEnglish","",false,false);var type=Choice("数据类型","customType",["文字","数值","选项","是 / 否"],"文字");var units=Input("可用单位，逗号分隔","customUnits","",false,false);var options=Input("可选值，逗号分隔","customOptions","",false,false);var custom=new WF.CheckBox{Name="customAllow",Text="允许输入其他自定义值",Checked=true,AutoSize=true};Field("输入范围",custom);var due=Choice("最晚阶段","customDue",SpecUi.Stages,SpecUi.Stages[2]);var source=Input("字段来源 / 用途","customSource","",false,false);var impact=new WF.CheckedListBox{Name="customImpacts",Height=90};impact.Items.AddRange(new object[]{"产品识别","厂家成本","客户报价","样品","生产","包装","重量体积","物流","合规报关","文件"});Field("影响哪些资料（可不选）",impact);
 // Units and options are split on commas, trimmed and empty entries dropped, so " a, ,b" gives a
 // and b. Checked impact rows map by index into ProductSpecService.ImpactTypes, so the ten labels
 // must keep that order. The current-product scope passes the product id and the category scope
 // passes null.
 Commit=()=>s.ProductSpecs.AddField(schema.Id,schema.Version,new SpecField{Id=id.Text,Chinese=zh.Text,English=en.Text,Type=(SpecDataType)type.SelectedIndex,Options=options.Text.Split(',',StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Trim()).Where(x=>x.Length>0).ToArray(),AllowCustom=custom.Checked,Units=units.Text.Split(',',StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Trim()).Where(x=>x.Length>0).ToArray(),Due=(SpecStage)due.SelectedIndex,Source=source.Text,Help=source.Text,Impacts=impact.CheckedIndices.Cast<int>().Select(i=>ProductSpecService.ImpactTypes[i]).ToArray()},scope.SelectedIndex==0?product:null);}}
