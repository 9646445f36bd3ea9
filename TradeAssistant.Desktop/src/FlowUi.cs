/*
 * Builds buttons and labels for modal flow forms, and routes an order to whichever workspace form
 * should handle it next. Button clicks run their action through Invoke. When the parent sits
 * inside a workspace with a handle, the action is posted with BeginInvoke instead of running
 * inside the click. Errors go to the workspace's error report, or to a message box if there is no
 * workspace. Continue checks pending changes first, then loops over recommendations until a step
 * is not advanced.
 */
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

/// <summary>Small helpers for modal flow forms; they do not write business rules.</summary>
internal static class FlowUi
{
    internal static Button Button(Control parent, string text, string name, Action action)
    {
        var button = new Button { Text = text, Name = name, AutoSize = true, MinimumSize = new Size(100, UiAppearance.Current.Metrics.ButtonHeight), Margin = new Padding(UiAppearance.Current.Metrics.Gap) };
        // On a navigation-coloured parent the colours are inverted: a surface background with
        // navigation-coloured text.
        if (parent.BackColor == UiAppearance.Current.Palette.Navigation)
        {
            button.BackColor = UiAppearance.Current.Palette.Surface;
            button.ForeColor = UiAppearance.Current.Palette.Navigation;
        }
        // With no workspace, or one whose handle is not yet created, the action runs at once
        // inside the click handler.
        button.Click += (_, _) => { var workspace = WorkspaceAdapter.Find(parent); if (workspace is not null && workspace.IsHandleCreated) workspace.BeginInvoke(() => Invoke(parent, action)); else Invoke(parent, action); };
        parent.Controls.Add(button);
        return button;
    }

    private static void Invoke(Control parent, Action action)
    {
        // Exceptions are shown to the user and not rethrown, so a failed action leaves the form
        // open.
        try { action(); }
        catch (Exception error)
        {
            var workspace = WorkspaceAdapter.Find(parent);
            if (workspace is not null) workspace.ReportError(error);
            else MessageBox.Show(parent.FindForm(), error.Message, "操作未完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    internal static void Continue(Form owner, AppSession s, string orderId, bool checkChanges = true)
    {
        s.Orders.RememberOrder(orderId);
        if (checkChanges && (s.Fulfillment.Notices(orderId).Length > 0 || s.Orders.Todos(orderId).Any(t => t.SourceKey.StartsWith("sample:") && t.Status == TodoStatus.Now)))
        { using var hub = new FulfillmentHubForm(s, orderId); WorkspaceAdapter.ShowWorkspace(hub, owner); return; }
        if (checkChanges && s.Baselines.Impacts(orderId, true).Length > 0) { using var impacts = new ImpactCenterForm(s, orderId); WorkspaceAdapter.ShowWorkspace(impacts, owner); return; }
        // Each pass asks for a fresh recommendation, so finishing one node leads to the next; a
        // recommendation with no node shows its message and ends the flow.
        while (true)
        {
            var recommendation = s.Orders.Recommend(orderId);
            if (recommendation.Node is null) { MessageBox.Show(owner, recommendation.Message, "当前进度"); break; }
            // Cargo is checked before the shipping block, so an order with both opens the shipment
            // hub.
            if (recommendation.Node.Definition.NodeId == "shipping_ready" && s.Inspection.Cargo(orderId).Length > 0)
            { using var shipment = new ShipmentHubForm(s, orderId); WorkspaceAdapter.ShowWorkspace(shipment, owner); break; }
            if (recommendation.Node.Definition.NodeId == "shipping_ready" && s.Inspection.ShippingBlock(orderId) is not null)
            { using var inspection = new InspectionHubForm(s, orderId); WorkspaceAdapter.ShowWorkspace(inspection, owner); break; }
            if (recommendation.Node.Definition.NodeId == "goods_ready" && s.Fulfillment.Tasks(orderId).Any(task => task.Status is not SupplyStatus.Complete))
            { using var fulfillment = new FulfillmentHubForm(s, orderId); WorkspaceAdapter.ShowWorkspace(fulfillment, owner); break; }
            using var current = new CurrentTaskForm(s, orderId, recommendation.Node.Definition.NodeId);
            WorkspaceAdapter.ShowWorkspace(current, owner);
            // Only an advanced current task keeps the loop going; closing it any other way stops
            // the flow.
            if (!current.Advance) break;
        }
    }

    /// <summary>
    /// A maximum width of 880 with height 0 makes the auto-sized label wrap at that width while
    /// growing in height.
    /// </summary>
    internal static Label Label(string text, int size = 10) => new() { Text = text, AutoSize = true, MaximumSize = new Size(880, 0), Font = UiAppearance.Font(size), Margin = new Padding(4, 8, 4, 8) };
}
