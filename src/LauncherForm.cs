using System.Drawing;
using System.Windows.Forms;

namespace ModLauncher {
sealed class ActionButton : Button {
  protected override void OnPaint(PaintEventArgs e) { if(Enabled){base.OnPaint(e);}else{e.Graphics.Clear(BackColor);using(var pen=new Pen(FlatAppearance.BorderColor))e.Graphics.DrawRectangle(pen,0,0,Width-1,Height-1);TextRenderer.DrawText(e.Graphics,Text,Font,ClientRectangle,Color.Gray,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);} }
}
}
