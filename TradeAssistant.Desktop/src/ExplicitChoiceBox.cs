using System.Windows.Forms;

namespace TradeAssistant.Desktop;

/// <summary>Dropdown choices must be selected deliberately; cursor positioning over a collapsed list must not change its value.</summary>
public class ExplicitChoiceBox : ComboBox
{
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // While the list is closed, the wheel event is marked handled, so the selection stays
        // unchanged.
        if (DroppedDown) base.OnMouseWheel(e);
        else if (e is HandledMouseEventArgs handled) handled.Handled = true;
    }
}
