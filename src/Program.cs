/*
 * Opens the launcher window for the Rekindled.zip package beside the executable; if building the
 * installer throws, its message is shown and the program ends.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace ModLauncher {
static class Program {
  [STAThread]
  static void Main() {
    Application.EnableVisualStyles();
    string package=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Rekindled.zip");
    Installer installer;
    try { installer=new Installer(()=>File.OpenRead(package)); }
    catch (Exception e) { MessageBox.Show(e.Message,"Rekindled",MessageBoxButtons.OK,MessageBoxIcon.Error); return; }
    Application.Run(new LauncherForm(installer));
  }
}
}
