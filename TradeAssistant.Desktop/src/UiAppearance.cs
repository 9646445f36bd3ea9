/*
 * The central desktop theme: one fixed palette and set of metrics, with helpers that apply them to
 * windows, workspace panels and primary buttons. Forms read UiAppearance.Current directly, so
 * changing these values restyles every form.
 */
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace TradeAssistant.Desktop;
/// <summary>
/// Sizes are in points for fonts and pixels for spacing; the theme uses 10/22/18 pt text, a 34 px
/// button height and square corners.
/// </summary>
public sealed record UiMetrics
(string FontFamily,float BodySize,float TitleSize,float HeadingSize,
 int Gap,int PagePadding,int ButtonHeight,int CornerRadius,int IconSize);
/// 已通过契约检查的桌面界面显示状态。
public sealed record UiTheme(UiPalette Palette,UiMetrics Metrics);
/// 桌面界面的中央外观来源。只负责显示尺寸和颜色；业务状态与规则不属于界面层。
public static class UiAppearance
{
  /// 所有新建表单都使用的已通过契约检查外观状态
  public static UiTheme Current{get;}=new(
    new UiPalette(SystemColors.Control,Color.FromArgb(247,249,252),Color.WhiteSmoke,
      Color.Black,Color.DimGray,Color.FromArgb(25,44,64),Color.White,
      Color.Firebrick,Color.DarkGoldenrod,Color.SeaGreen),
    new UiMetrics("Microsoft YaHei UI",10,22,18,4,22,34,0,16));
  /// 使用外观契约中的字体创建表单字体。size 由调用方指定时必须保持同一字体族。
  public static Font Font(float? size=null,FontStyle style=FontStyle.Regular)
    =>new(Current.Metrics.FontFamily,size??Current.Metrics.BodySize,style);
  /// 应用当前整窗外观。
  public static void ApplyWindow(Form form)
  {
    form.Font=Font();form.BackColor=Current.Palette.Canvas;form.ForeColor=Current.Palette.Text;
    // DPI scaling lets the fixed pixel metrics grow on high-DPI screens.
    form.AutoScaleMode=AutoScaleMode.Dpi;
  }
}
/// <summary>
/// The shell and the work area share the dialog background, while navigation uses the surface color
/// to stand apart.
/// </summary>
internal static class WorkspaceStyle
{
  public static void Apply(Form shell,Control navigation,Control work){
    shell.BackColor=UiAppearance.Current.Palette.DialogCanvas;
    navigation.BackColor=UiAppearance.Current.Palette.Surface;
    work.BackColor=UiAppearance.Current.Palette.DialogCanvas;
  }
  public static void Primary(Button button){
    button.BackColor=UiAppearance.Current.Palette.Navigation;
    button.ForeColor=UiAppearance.Current.Palette.NavigationText;
    // Flat style is needed for the custom BackColor to show fully.
    button.FlatStyle=FlatStyle.Flat;
    button.Padding=new Padding(10,3,10,3);
  }
}
