/*
 * A Windows Forms dialog that takes a game folder and drives the Installer. Each edit to the
 * folder text re-validates it and enables the action buttons to match the detected install state.
 * Uninstall and Play run on the UI thread through Run, while Install runs on a worker task and
 * passes progress back with Invoke.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ModLauncher {
/// <summary>
/// When disabled, the button paints itself: background, the flat border colour and gray centred
/// text.
/// </summary>
sealed class ActionButton : Button {
  protected override void OnPaint(PaintEventArgs e) { if(Enabled){base.OnPaint(e);}else{e.Graphics.Clear(BackColor);using(var pen=new Pen(FlatAppearance.BorderColor))e.Graphics.DrawRectangle(pen,0,0,Width-1,Height-1);TextRenderer.DrawText(e.Graphics,Text,Font,ClientRectangle,Color.Gray,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);} }
}

public sealed class LauncherForm : Form {
  readonly Installer installer;
  readonly TextBox folder=new TextBox{Left=12,Top=14,Width=300};
  readonly Button browse=new Button{Text="Browse...",Left=320,Top=12,Width=90};
  readonly ActionButton install=NewAction("Install",12), uninstall=NewAction("Uninstall",116), play=NewAction("Play",320);
  readonly ProgressBar progress=new ProgressBar{Left=12,Top=86,Width=398};
  readonly Label status=new Label{Left=12,Top=116,Width=398,Height=40};
  public LauncherForm(Installer installer) {
    this.installer=installer;
    Text="Rekindled "+installer.Package.version;
    ClientSize=new Size(422,160); FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false;
    Controls.AddRange(new Control[]{folder,browse,install,uninstall,play,progress,status});
    folder.TextChanged+=(s,e)=>Check();
    browse.Click+=(s,e)=>{ using(var dialog=new FolderBrowserDialog{Description="Choose your Jedi Knight folder."}) if(dialog.ShowDialog(this)==DialogResult.OK)folder.Text=dialog.SelectedPath; };
    install.Click+=(s,e)=>Install();
    uninstall.Click+=(s,e)=>Run(()=>{ int kept=installer.Uninstall(folder.Text); if(kept>0)MessageBox.Show(this,kept+(kept==1?" changed file was":" changed files were")+" kept in the rpg folder.",Text); });
    play.Click+=(s,e)=>Run(()=>installer.Play(folder.Text).Dispose());
    Check();
  }
  static ActionButton NewAction(string text,int left) { var button=new ActionButton{Text=text,Left=left,Top=48,Width=90,FlatStyle=FlatStyle.Flat}; button.FlatAppearance.BorderColor=Color.DimGray; return button; }
  /// <summary>
  /// Disables every action first, so any validation error leaves them off and its message is shown
  /// as the status. Install is enabled for any valid folder; Uninstall and Play only when an
  /// install record exists.
  /// </summary>
  void Check() {
    install.Enabled=uninstall.Enabled=play.Enabled=false;
    try {
      var installed=installer.Installed(Installer.ValidateGame(folder.Text));
      status.Text=installed==null?"Rekindled is not installed in this folder.":"Rekindled "+installed.version+" is installed in this folder.";
      install.Enabled=true; uninstall.Enabled=play.Enabled=installed!=null;
    } catch (Exception e) { status.Text=e.Message; }
  }
  void ShowError(Exception e) { MessageBox.Show(this,e.Message,Text,MessageBoxButtons.OK,MessageBoxIcon.Error); }
  /// <summary>
  /// Shows any error in a message box, then calls Check in both cases so the buttons reflect the
  /// new state.
  /// </summary>
  void Run(Action action) {
    try { action(); } catch (Exception e) { ShowError(e); }
    Check();
  }
  /// <summary>
  /// Declared async void because it serves as an event handler. The folder text is captured before
  /// awaiting so the worker never reads the control. All inputs stay disabled until Check restores
  /// them.
  /// </summary>
  async void Install() {
    folder.Enabled=browse.Enabled=install.Enabled=uninstall.Enabled=play.Enabled=false;
    string game=folder.Text;
    try {
      // Invoke blocks the worker until the UI thread has applied each progress update.
      await Task.Run(()=>installer.Install(game,(percent,message)=>Invoke((Action)(()=>{ progress.Value=percent; status.Text=message; }))));
      if(installer.RetainedBackup!=null)MessageBox.Show(this,"Your previous files were kept in "+installer.RetainedBackup+".",Text);
    } catch (Exception e) { ShowError(e); }
    folder.Enabled=browse.Enabled=true; Check();
  }
}
}
