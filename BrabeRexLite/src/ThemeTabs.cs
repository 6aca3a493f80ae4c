using System.Drawing;
using System.Windows.Forms;
namespace BrabeRex.Lite {
    /// <summary>
    /// Tabs drawn in the launcher's colours: each page is a panel whose Text is the tab caption and which fills its tab.
    /// </summary>
    internal sealed class ThemeTabs : TabControl {
        readonly Color background=Color.FromArgb(23,22,20),panel=Color.FromArgb(36,33,29),gold=Color.FromArgb(218,174,90);
        public ThemeTabs(){DrawMode=TabDrawMode.OwnerDrawFixed;SizeMode=TabSizeMode.Fixed;ItemSize=new Size(140,30);}
        public void AddPages(Panel[] pages){foreach(var page in pages){var tab=new TabPage(page.Text){BackColor=page.BackColor};page.Dock=DockStyle.Fill;tab.Controls.Add(page);TabPages.Add(tab);}}
        protected override void OnDrawItem(DrawItemEventArgs e){using(var brush=new SolidBrush(e.Index==SelectedIndex?panel:background))e.Graphics.FillRectangle(brush,e.Bounds);TextRenderer.DrawText(e.Graphics,TabPages[e.Index].Text,Font,e.Bounds,gold,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);}
    }
}
