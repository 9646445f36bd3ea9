/*
 * Hosts a primary panel and an optional secondary panel. It rebuilds the table layout on every
 * resize, so the split follows the current width.
 */
namespace TradeAssistant.Desktop;
using System.ComponentModel; using System.Windows.Forms;
public sealed class WorkspaceLayout:UserControl { private readonly TableLayoutPanel grid; public Panel Primary{get;} public Panel Secondary{get;} public WorkspaceLayoutKind Kind{get;private set;}
 /// <summary>
 /// Setting FocusMode does not re-arrange by itself; it takes effect on the next SetLayout or
 /// resize.
 /// </summary>
 [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]public bool FocusMode{get;set;}
 public WorkspaceLayout(){Primary=new Panel{Dock=DockStyle.Fill,AutoScroll=true};Secondary=new Panel{Dock=DockStyle.Fill,AutoScroll=true};grid=new TableLayoutPanel{Dock=DockStyle.Fill};Dock=DockStyle.Fill;Controls.Add(grid);Resize+=(_,_)=>Arrange();SetLayout(WorkspaceLayoutKind.Single);}
 public void SetLayout(WorkspaceLayoutKind kind){Kind=kind;Arrange();}
 /// <summary>
 /// Any kind other than Single, without focus mode, shows both panels. For example, at width 1200
 /// that gives two 50% columns; at 900 it gives one column, with Secondary in a second row below.
 /// </summary>
 public void Arrange(){grid.SuspendLayout();grid.Controls.Clear();grid.ColumnStyles.Clear();grid.RowStyles.Clear();bool one=Kind==WorkspaceLayoutKind.Single||FocusMode;bool narrow=Width<1050;grid.ColumnCount=one||narrow?1:2;grid.RowCount=!one&&narrow?2:1;for(int i=0;i<grid.ColumnCount;i++)grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f/grid.ColumnCount));for(int i=0;i<grid.RowCount;i++)grid.RowStyles.Add(new RowStyle(SizeType.Percent,100f/grid.RowCount));grid.Controls.Add(Primary,0,0);if(!one)grid.Controls.Add(Secondary,narrow?0:1,narrow?1:0);grid.ResumeLayout(); }}
