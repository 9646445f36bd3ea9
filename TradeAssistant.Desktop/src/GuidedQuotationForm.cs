/*
 * Walks one order through a fixed series of checks before a customer quotation, then creates,
 * reviews, finalizes and sends the quotation document. Reload rebuilds both panes of the workspace
 * layout from the session's services. It stops at the first unmet gate and shows a short
 * explanation with one primary action. Most actions open a child workspace form and then call
 * Reload, or send the shell to the pricing route, so the screen reflects the data after the
 * change. The document field keeps the chosen quotation document id across reloads. Action places
 * each primary button right under the title.
 */
using System.Linq;
using TradeAssistant.Core;
using TradeAssistant.Documents;

namespace TradeAssistant.Desktop;

public sealed class GuidedQuotationForm : Form
{
    private readonly AppSession s;
    private readonly string order;
    /// <summary>
    /// Id of the quotation document this window follows. It stays null until one is found or
    /// created. Because it is assigned with ??= later, a reload never replaces an id that is
    /// already set.
    /// </summary>
    private string? document;
    /// <summary>
    /// Two-pane layout: Primary holds the guided steps and Secondary holds the read-only quote
    /// preview. Reload empties and refills both.
    /// </summary>
    private readonly WorkspaceLayout layout = new();

    public GuidedQuotationForm(AppSession session, string orderId)
    {
        s=session; order=orderId;
        Text="报价前检查与报价单"; Size=new Size(1100,750);
        // The layout kind must be set before Reload, because Reload fills the Primary and
        // Secondary panels that this kind provides.
        UiAppearance.ApplyWindow(this); Controls.Add(layout); layout.SetLayout(WorkspaceLayoutKind.FormPreview); Reload();
    }

    private void Reload()
    {
        // Disposing a WinForms control removes it from its parent, so the controls are copied with
        // ToArray first. Iterating the live collection while disposing would change it during the
        // loop.
        foreach(Panel panel in new[]{layout.Primary,layout.Secondary}) foreach(Control existing in panel.Controls.Cast<Control>().ToArray()) existing.Dispose();
        var page=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(10)};
        this.layout.Primary.Controls.Add(page);
        var preview=new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,Name="guidedQuotePreview"};
        this.layout.Secondary.Controls.Add(preview);
        // Kept in a variable because its text is replaced later once a quotation document exists.
        var title=FlowUi.Label("现在可以给客户报价吗？",18); page.Controls.Add(title);
        var checklistLink=new LinkLabel{Text="报价前集中检查",Name="guidedQuoteChecklist",AutoSize=true};
        page.Controls.Add(checklistLink);
        checklistLink.LinkClicked+=delegate{
            using var form=new QuotationChecklistForm(s,order);
            WorkspaceAdapter.ShowWorkspace(form,this);
            // The guard skips rebuilding controls if this window was closed or disposed while the
            // checklist was open.
            if(!IsDisposed&&!Disposing)Reload();
        };
        var header=s.Orders.Get(order);
        var savedFiles=s.Documents.List(order);
        // The link appears only when at least one document is saved for the order, and its text
        // shows that count.
        if(savedFiles.Length>0){
            var filesLink=new LinkLabel{Text="查看本业务文件及历史版本（"+savedFiles.Length+"）",Name="guidedQuoteFiles",AutoSize=true};
            page.Controls.Add(filesLink);
            filesLink.LinkClicked+=delegate{
                using var form=new QuotationFilesForm(s,order);
                WorkspaceAdapter.ShowWorkspace(form,this);
                };
            }
        // First gate: no customer. Each gate adds its message and action, then returns, so later
        // checks and the preview stay hidden until it is resolved.
        if(header.CustomerId==null){
            page.Controls.Add(FlowUi.Label("还不知道这份报价发给哪位客户。先补充客户名称和英文地址，已有报价会保留。",10));
            Action(page,"填写这份报价的客户","guidedQuoteBuyer",delegate{using var form=new GuidedBuyerForm(s,order);WorkspaceAdapter.ShowWorkspace(form,this);Reload();});
            return;
        }
        // A null selection means every order item counts. With items A, B, C and selection {A, C},
        // only A and C are checked below.
        var selection=s.Pricing.Workspace(order).Input.SelectedItemIds;
        var selectedItems=header.Items.Where(i=>selection==null||selection.Contains(i.Id)).ToArray();
        // Only the first item without a product is reported. After it is fixed, Reload surfaces
        // the next one.
        var missingProduct=selectedItems.FirstOrDefault(i=>i.ProductId==null);
        if(missingProduct!=null){
            page.Controls.Add(FlowUi.Label("先整理 "+missingProduct.Name+" 的型号、规格和英文名称；不会将我方推荐变成客户要求。",10));
            Action(page,"整理本次产品资料","guidedQuoteProduct",delegate{using var form=new GuidedProductForm(s,order,missingProduct.Id);WorkspaceAdapter.ShowWorkspace(form,this);Reload();});
            return;
        }
        // The first quote returned by the pricing service is treated as the one being prepared.
        // With none, the user is sent to pricing.
        var q=s.Pricing.Quotes(order).FirstOrDefault();
        if(q==null){page.Controls.Add(FlowUi.Label("先完成成本草稿，保留一版报价数据，再准备对外报价单。",10));Action(page,"去填写成本","guidedQuoteCost",delegate{WorkspaceAdapter.Find(this)?.OpenRoute("pricing");});return;}
        // True when a FINAL or SENT quotation document already exists for this quote version. It
        // skips the validity gate and hides the proposed-quote link below.
        var currentQuoteSaved=s.Documents.List(order).Any(d=>d.QuoteId==q.Version.Id&&d.Type==DocumentType.Quotation&&(d.State==DocumentState.FINAL||d.State==DocumentState.SENT));
        var quoteValidity=q.Version.Customer.ValidUntil;
        // Expired means strictly before today. A ValidUntil of today passes, and yesterday blocks.
        if(!currentQuoteSaved&&(quoteValidity==null||quoteValidity.Value<DateOnly.FromDateTime(DateTime.Today))){
            page.Controls.Add(FlowUi.Label("这版报价的有效期"+(quoteValidity==null?"尚未确定。":"已于 "+quoteValidity+" 到期。")+"先确定本次报价有效期，再准备文件；旧报价不变。",10));
            Action(page,"设置本次报价有效期","guidedQuoteValidity",delegate{
                using var form=new GuidedQuoteValidityForm(s,order);
                if(WorkspaceAdapter.ShowWorkspace(form,this)==DialogResult.OK){var shell=WorkspaceAdapter.Find(this);if(shell==null)return;shell.OpenRoute("pricing");}
            });
            return;
        }
        // Checks the product snapshot stored inside this quote version, not the current product
        // record.
        var incompleteProduct=q.Version.Internal.Input.Products.FirstOrDefault(p=>string.IsNullOrWhiteSpace(p.EnglishName)||string.IsNullOrWhiteSpace(p.Specifications));
        if(incompleteProduct!=null){
            // Compares with the order item's current snapshot. If both fields are now filled, the
            // quote only needs syncing, not further product editing.
            var updatedProduct=selectedItems.SingleOrDefault(i=>i.Id==incompleteProduct.ItemId)?.ProductSnapshot;
            if(!string.IsNullOrWhiteSpace(updatedProduct?.Value("EnglishName"))&&!string.IsNullOrWhiteSpace(updatedProduct?.Value("Specifications"))){
                page.Controls.Add(FlowUi.Label("产品资料已补齐。这版报价仍保留补齐前的资料；请同步到成本草稿并保存新报价，已有费用和历史报价保持。",10));
                Action(page,"使用已补齐资料，继续核算","guidedQuoteSyncProduct",delegate{
                    using var form=new GuidedPricingSyncForm(s,order);
                    if(WorkspaceAdapter.ShowWorkspace(form,this)==DialogResult.OK){var shell=WorkspaceAdapter.Find(this);if(shell==null)return;shell.OpenRoute("pricing");}
                });
                return;
            }
            // When both fields are blank, only the English name is named. The specifications are
            // reported on the next reload.
            var missingPart=string.IsNullOrWhiteSpace(incompleteProduct.EnglishName)?"英文名称":"规格说明";
            page.Controls.Add(FlowUi.Label("还差："+incompleteProduct.Name+" 的"+missingPart+"。已有成本和历史报价会保留，补齐后再生成新的报价版本。",10));
            Action(page,"补充 "+incompleteProduct.Name+" 的"+missingPart,"guidedQuoteProductDetails",delegate{
                using var form=new GuidedProductForm(s,order,incompleteProduct.ItemId);
                if(WorkspaceAdapter.ShowWorkspace(form,this)==DialogResult.OK){var shell=WorkspaceAdapter.Find(this);if(shell==null)return;shell.OpenRoute("pricing");}
            });
            return;
        }
        // The pattern test binds tighter than &&, so this means: term is one where the seller pays
        // main carriage AND no included freight cost has an amount and a known certainty.
        if(q.Version.Internal.Input.TradeTerm is "CFR" or "CIF" or "CPT" or "CIP" or "DAP" or "DDP" or "DPU" && !q.Version.Internal.Input.Costs.Any(c=>c.Category=="freight"&&c.Included&&c.Amount.HasValue&&c.Certainty!=CostCertainty.Unknown)){
            page.Controls.Add(FlowUi.Label("⚠ 本版报价尚无明确的国际运费依据。可以保留内部测算，先补包装及货代费用，再核对费用范围；不将未说明费用当作免费。",10));
            Action(page,"补包装并向货代确认运费","guidedQuoteFreight",delegate{using var form=new GuidedFreightForQuoteForm(s,order);WorkspaceAdapter.ShowWorkspace(form,this);Reload();});
            FlowUi.Button(page,"已有运费依据，填入成本并重算","guidedQuoteFreightCost",delegate{WorkspaceAdapter.Find(this)?.OpenRoute("pricing");});
            return;
        }
        var blockers=new List<string>();
        // Only order items that appear in this quote's products are considered. The first one
        // whose quantity is not CONFIRMED is taken.
        var uncertainQuantity=header.Items.Where(i=>q.Version.Internal.Input.Products.Any(p=>p.ItemId==i.Id)).FirstOrDefault(i=>i.QuantityStatus!=InformationStatus.CONFIRMED);
        if(uncertainQuantity!=null&&q.Version.Internal.Input.ProposedQuantity!=true){
            page.Controls.Add(FlowUi.Label("🟡 "+uncertainQuantity.Name+" 的数量仍是大约 / 待确认，可继续内部测算；正式报价前需明确本版报价采用的数量。",10));
            Action(page,"向客户确认本次报价数量","guidedQuoteQuantity",delegate{
                // Builds a customer question card scoped to this single item, carrying its current
                // quantity and unit.
                var card=new ResolutionCard("Quantity","确认本次报价数量","数量会影响厂家价格和报价总额。",uncertainQuantity.Quantity+" "+uncertainQuantity.Unit,"请确认本次报价是否按 "+uncertainQuantity.Quantity+" "+uncertainQuantity.Unit+" 测算；这不代表已经成交。",MessageRole.Customer,"pricing_ready",true,"needs",ItemIds:new[]{uncertainQuantity.Id});
                using var form=new GuidedResolutionForm(s,order,card);
                WorkspaceAdapter.ShowWorkspace(form,this);
                Reload();
            });
            FlowUi.Button(page,"暂按现有数量提出报价，保留待确认",
                "guidedQuoteAssumption",delegate{
                using var form=new GuidedQuoteQuantityForm(s,order);
                if(WorkspaceAdapter.ShowWorkspace(form,this)==DialogResult.OK){var shell=WorkspaceAdapter.Find(this);if(shell==null)return;shell.OpenRoute("pricing");}
            });
            return;
        }
        if(uncertainQuantity!=null)page.Controls.Add(FlowUi.Label("🟡 暂按 "+uncertainQuantity.Quantity+" "+uncertainQuantity.Unit+" 提供推荐报价；客户尚未确认采购数量，成交前必须确认。",10));
        // From here the problems are collected rather than returned early. Sources are: recheck
        // needed, pricing errors, spec blocks, blocking requirement matches and readiness items.
        if(q.NeedsRecheck)blockers.Add("订单或费用已变化：先重新计算，旧报价不会修改。");
        blockers.AddRange(q.Version.Internal.Result.Errors);
        blockers.AddRange(s.ProductSpecs.Blocks(order,SpecStage.BeforeQuote,q.Version.Internal.Input.Products.Select(p=>p.ItemId).ToArray()));
        // Links this quote version to a negotiated solution. SingleOrDefault expects at most one
        // record and throws on more.
        var finalizedQuote=s.Negotiation.Quotes(order).SingleOrDefault(x=>x.QuoteId==q.Version.Id);
        var solution=finalizedQuote==null?null:s.Negotiation.Get(order,finalizedQuote.SolutionId,finalizedQuote.SolutionVersion);
        // True only for an Alternative solution with a "Proposal" uncertainty. When solution is
        // null, the comparison yields false.
        var proposed=solution?.Origin==SolutionOrigin.Alternative&&solution.Uncertainties.Any(u=>u.Field=="Proposal");
        var matches=solution==null?Array.Empty<RequirementMatch>():s.Negotiation.Match(solution,SpecStage.BeforeQuote,proposed);
        if(proposed){page.Controls.Add(FlowUi.Label("🟡 本次是我方 / 厂家推荐报价，客户尚未接受具体方案。成交前必须再次核对，不会建立成交条件。",10));}
        var matchBlocks=matches.SelectMany(m=>m.Rows).Where(r=>r.Blocking).ToArray();
        // Blocking mismatches may be stale when an offer the solution references has a newer
        // version in matching. For example, the solution holds offer v2 and matching has v3. The
        // user is then sent to re-review instead of seeing the blocks.
        if(matchBlocks.Length>0&&solution!=null&&solution.Offers.Any(reference=>s.Matching.Offers(order).Any(o=>o.Id==reference.OfferId&&o.Version>reference.Version))){
            page.Controls.Add(FlowUi.Label("厂家条件已有新的核对记录。本报价仍保留当时的方案，请按新条件重新核算并保存新报价，不会覆盖旧版。",10));
            Action(page,"核对当前报价并保留新版本","guidedQuoteUpdatedOffer",delegate{
                using var form=new QuoteReviewCurrentDraftForm(s,order);
                WorkspaceAdapter.ShowWorkspace(form,this);
                Reload();
            });
            return;
        }
        blockers.AddRange(matchBlocks.Select(r=>r.Name+"："+r.Why));
        // Non-blocking rows with a Difference status become warnings shown in yellow.
        var warnings=matches.SelectMany(m=>m.Rows).Where(r=>!r.Blocking&&(r.Status==MatchStatus.Difference||r.Status==MatchStatus.Difference)).Select(r=>"🟡 "+r.Name+"："+r.Why).ToList();
        var future=s.Readiness.Views(order).Where(v=>v.Category=="现在必须处理").ToArray();
        blockers.AddRange(future.Select(v=>v.Requirement.Definition.Title));
        var quote=q.Version.Customer;
        // The preview is filled only once every earlier gate has passed. On any earlier return it
        // stays empty.
        preview.Text="客户报价数据 · V"+quote.Version+"\r\n"+string.Join("\r\n",quote.Lines.Select(l=>$"{l.ProductName} / {l.EnglishName}\r\n{l.Specifications}\r\n{l.Quantity} {l.Unit} · {l.UnitPrice} {quote.Currency} · 金额 {l.Amount} {quote.Currency}"))+"\r\n总额："+quote.Total+" "+quote.Currency+"\r\n"+quote.TradeTerm+" "+quote.NamedPlace+", "+quote.TradeEdition+"\r\n有效期："+(quote.ValidUntil?.ToString()??"待确认");
        warnings.AddRange(q.Version.Internal.Result.Warnings.Select(w=>"🟡 "+w));
        // Only the first warning is always visible. The rest sit in a hidden label that the
        // checkbox toggles.
        if(warnings.Count>0){
            page.Controls.Add(FlowUi.Label(warnings[0],10));
            if(warnings.Count>1){
                var details=FlowUi.Label(string.Join("\n",warnings.Skip(1)),10);details.Visible=false;
                var toggle=new CheckBox{Text="查看另外 "+(warnings.Count-1)+" 项待确认 / 预估说明",AutoSize=true};
                toggle.CheckedChanged+=delegate{details.Visible=toggle.Checked;};
                page.Controls.Add(toggle);page.Controls.Add(details);
            }
        }
        // Distinct collapses identical messages from different sources. Only the first is shown,
        // and the remainder go behind the checkbox.
        foreach(var b in blockers.Distinct().Take(1))page.Controls.Add(FlowUi.Label("🔴 还差："+b,10));
        if(blockers.Count>1){
            var more=FlowUi.Label(string.Join("\n",blockers.Distinct().Skip(1)),10);more.Visible=false;
            var all=new CheckBox{Text="查看本步骤全部内容 ▾",Name="quoteAllChecks",AutoSize=true};all.CheckedChanged+=delegate{more.Visible=all.Checked;};page.Controls.Add(all);page.Controls.Add(more);
        }
        // Offered only when mismatches block, the quote is not already a proposal, no current
        // baseline exists, and no final or sent document exists.
        if(matchBlocks.Length>0&&!proposed&&solution!=null&&s.Baselines.Current(order)==null&&!currentQuoteSaved){
            var alternative=new LinkLabel{Text="客户尚未选定方案？另存推荐报价",Name="guidedQuoteProposedVersion",AutoSize=true};page.Controls.Add(alternative);
            alternative.LinkClicked+=delegate{
                using var form=new QuoteReviewCurrentDraftForm(s,order);
                if(WorkspaceAdapter.ShowWorkspace(form,this)!=DialogResult.OK)return;
                // Re-reads the quote list after the review so the solution capture binds to the
                // quote now at its head, in proposal mode.
                var proposedQuote=s.Pricing.Quotes(order).First();
                using var capture=new SolutionCaptureForm(s,order,proposedQuote.Version.Id,true);
                WorkspaceAdapter.ShowWorkspace(capture,this);
                if(!IsDisposed&&!Disposing)Reload();
            };
        }
        if(blockers.Count>0){
            // The label and the handler use the same priority: first readiness item, then first
            // blocking match, otherwise pricing.
            Action(page,future.Length>0?"补齐："+future[0].Requirement.Definition.Title:matchBlocks.Length>0?"核对厂家方案："+matchBlocks[0].Name:"补齐费用并重新核算","guidedQuoteRepair",delegate{
                if(future.Length>0){using var form=new FutureResolveForm(s,future[0].Requirement);WorkspaceAdapter.ShowWorkspace(form,this);Reload();}
                else if(matchBlocks.Length>0){var match=matches.First(m=>m.Rows.Any(r=>r.Blocking));var offer=solution!.Offers.Single(o=>o.OfferId==match.ProposalId);using var form=new RequirementMatchingForm(s,order,offer.ItemId,offer.OfferId,false);WorkspaceAdapter.ShowWorkspace(form,this);Reload();}
                else {var shell=WorkspaceAdapter.Find(this);if(shell==null)return;shell.OpenRoute("pricing");}
            });
            return;
        }
        // Costs taken from supplier quote evidence, recognised by the source prefix, while no
        // solution is bound to this quote. The user must bind one first.
        if(finalizedQuote==null&&q.Version.Internal.Input.Costs.Any(c=>c.Source.StartsWith("厂家报价证据 "))){
            Action(page,"确认本次报价采用的厂家方案","guidedQuoteBindSolution",delegate{
                using var form=new SolutionCaptureForm(s,order,q.Version.Id,false);
                WorkspaceAdapter.ShowWorkspace(form,this);
                Reload();
            });
            return;
        }
        page.Controls.Add(FlowUi.Label("✓ 可以准备客户报价。",10));
        // Picks the newest non-void quotation document for this quote version, unless one is
        // already remembered.
        document??=s.Documents.List(order).Where(d=>d.QuoteId==q.Version.Id&&d.Type==DocumentType.Quotation&&d.State!=DocumentState.VOID).OrderByDescending(d=>d.Version).FirstOrDefault()?.Id;
        if(document==null){
            Action(page,"补充文件条件并准备报价单","guidedQuoteCreate",delegate{
                using var form=new DocumentOptionsForm(s,QuotationConditionPresentation.Prepare(s,solution,proposed),true);
                if(WorkspaceAdapter.ShowWorkspace(form,this)!=DialogResult.OK)return;
                var fresh=s.Pricing.Get(q.Version.Id);
                // A DRAFT quote is moved to READY before the document is created, passing the
                // StateRevision that was just read.
                if(fresh.Status==QuoteStatus.DRAFT)s.Pricing.ChangeStatus(fresh.Version.Id,fresh.StateRevision,QuoteStatus.READY);
                // Uses the highest version of an active English quotation template. First throws
                // if none exists.
                var newestTemplate=s.Documents.Templates().Where(t=>t.DocumentType==DocumentType.Quotation&&t.Language=="en"&&t.Status=="ACTIVE").OrderByDescending(t=>t.Version).First();
                document=s.Documents.Create(q.Version.Id,newestTemplate.TemplateId,newestTemplate.Version,form.Result).Id;Reload();
            });
            return;
        }
        var d=s.Documents.Get(document);
        // Title and status text follow the document state: SENT, FINAL, or otherwise
        // draft/reviewed.
        title.Text=d.State==DocumentState.SENT?"正在等待客户对报价的反馈":d.State==DocumentState.FINAL?"报价单已生成，可以发给客户":"核对这份报价单";
        page.Controls.Add(FlowUi.Label("报价单："+d.Number+" · "+(d.State==DocumentState.SENT?"已记录发送":d.State==DocumentState.FINAL?"正式文件":d.State==DocumentState.REVIEWED?"已核对":"草稿"),10));
        // Only DRAFT and REVIEWED documents are edited here. FINAL and SENT go on to the open,
        // copy and send steps below.
        if(d.State==DocumentState.DRAFT||d.State==DocumentState.REVIEWED){
            var currentTemplate=s.Documents.Templates().Where(t=>t.TemplateId==d.Template.TemplateId&&t.Status=="ACTIVE").OrderByDescending(t=>t.Version).First();
            // A newer active version of the same template whose presentation applies leads to a
            // new draft. It copies the current options and passes the old document id, and the old
            // draft is kept.
            if(currentTemplate.Version>d.Template.Version&&CustomerDocumentPresentation.Applies(currentTemplate)){
                page.Controls.Add(FlowUi.Label("已有更清晰的对外文件格式。沿用当前报价和文件条件建立新草稿；原草稿和历史文件保留。",10));
                Action(page,"沿用资料生成新版报价草稿","guidedQuoteCurrentTemplate",delegate{
                    document=s.Documents.Create(d.QuoteId,currentTemplate.TemplateId,currentTemplate.Version,d.Options,d.Id).Id;Reload();
                });
                return;
            }
            var issues=s.Documents.Validate(d.Id);
            // At most five issues are listed. The first non-warning issue drives the hint and the
            // action.
            foreach(var issue in issues.Take(5))page.Controls.Add(FlowUi.Label((issue.Warning?"🟡 ":"⚠ ")+issue.Message,10));
            if(issues.Any(i=>!i.Warning)){
                var issue=issues.First(i=>!i.Warning);string target=issue.Target;
                // The hint is moved to index 1 so it sits directly under the title.
                var hint=FlowUi.Label("现在需要："+issue.Message,10);page.Controls.Add(hint);page.Controls.SetChildIndex(hint,1);
                // Routes by issue target: PRODUCT opens the English form, QUOTE goes to pricing,
                // and SELLER/BUYER open the party form and re-save the options. Anything else
                // opens the options form and saves its result.
                Action(page,target=="PRODUCT"?"核对本报价的英文产品描述":"现在补齐这项资料","guidedQuoteMissing",delegate{
                    if(target=="PRODUCT"){using var form=new DocumentEnglishForm(s,d);WorkspaceAdapter.ShowWorkspace(form,this);Reload();return;}
                    else if(target=="QUOTE"||target=="PRODUCT"&&issues.Any(i=>!i.Warning&&i.Message.Contains("英文名称"))&&q.Version.Customer.Lines.Any(l=>string.IsNullOrWhiteSpace(l.EnglishName))){var shell=WorkspaceAdapter.Find(this);if(shell==null)return;shell.OpenRoute("pricing");return;}
                    else if(target is "SELLER" or "BUYER"){using var form=new DocumentPartyForm(s,order,target=="SELLER");if(WorkspaceAdapter.ShowWorkspace(form,this)==DialogResult.OK)s.Documents.Save(d.Id,d.Revision,d.Options);}
                    else {using var form=new DocumentOptionsForm(s,d.Options,true);if(WorkspaceAdapter.ShowWorkspace(form,this)==DialogResult.OK)s.Documents.Save(d.Id,d.Revision,form.Result);}
                    Reload();
                });
                return;
            }
            // A DRAFT must be previewed first. A REVIEWED document is offered finalization through
            // the exporter.
            if(d.State==DocumentState.DRAFT){Action(page,"预览并核对报价单","guidedQuoteReview",delegate{using var form=new DocumentPreviewForm(s,d.Id);WorkspaceAdapter.ShowWorkspace(form,this);Reload();});return;}
            Action(page,"确认生成正式报价单","guidedQuoteFinal",delegate{s.Documents.FinalizeDocument(d.Id,new DocumentExporter());Reload();});
            return;
        }
        var fileFeedback=FlowUi.Label("",10);page.Controls.Add(fileFeedback);
        // Placed at index 1 under the title. The empty label receives feedback from opening the
        // PDF.
        var extract=FlowUi.Button(page,"打开正式PDF","guidedQuoteOpen",delegate{QuotationFilesForm.OpenPdf(s,d.Id,fileFeedback);});page.Controls.SetChildIndex(extract,1);
        var ack=new LinkLabel{Text="复制发送参考内容",AutoSize=true};page.Controls.Add(ack);
        ack.LinkClicked+=delegate{Clipboard.SetText("Please review the attached quotation "+d.Number+" and let us know your feedback.");};
        // Until the document is recorded as SENT, the step offers to record sending. After that it
        // offers reply handling.
        if(d.State!=DocumentState.SENT)
        Action(page,"我已发给客户，记录等待反馈","guidedQuoteSent",delegate{
            using var form=new GuidedQuoteSentForm(s,d.Id);
            if(WorkspaceAdapter.ShowWorkspace(form,this)==DialogResult.OK)Reload();
        });
        else {
        page.Controls.Add(FlowUi.Label("正在等待客户反馈。收到回复后逐项整理，不会自动接受或修改报价。",10));
        Action(page,"客户有回复，帮我整理","guidedQuoteReply",delegate{
            // Looks for a customer question set containing the exact confirmation question for
            // this document number. If found it opens that reply; otherwise it opens the general
            // assistant.
            var set=s.SmartAssist.Questions(order).FirstOrDefault(x=>x.Role==MessageRole.Customer&&x.Questions.Any(question=>question.Text==$"请确认报价单 {d.Number}，或提出需要调整的条件。"));var shell=WorkspaceAdapter.Find(this);if(set!=null){if(shell!=null)shell.OpenReply(set);}else shell?.OpenAssist();
        });
        }
    }

    /// <summary>
    /// The button is created on the host, styled as primary and moved to index min(1, Count-1).
    /// With a title and one label (count 3 after adding), it lands at index 1. Later buttons also
    /// go to 1, pushing earlier ones down.
    /// </summary>
    private void Action(Control host,string text,string name,Action action)
    {var button=FlowUi.Button(host,text,name,action);WorkspaceStyle.Primary(button);host.Controls.SetChildIndex(button,Math.Min(1,host.Controls.Count-1));}
}
