/*
 * Runs a Windows Forms installer for the game and a command-line entry point that can run the same
 * install without the window. On Install, the window resolves the folder and calls
 * GameRuntime.Ensure. It then runs InstallService.Install on a background task, and progress is
 * passed back to the UI thread through Report. One CancellationTokenSource and the busy and
 * closeAfterCancel flags let both the Pause button and closing the window stop running work, and
 * the actual close waits for BeginInstall's finally block. Main also serves headless --apply and
 * --shortcut modes and a --preview screenshot mode, and otherwise runs one window guarded by a
 * named mutex.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.Win32;

public class InstallWindow : Form
{
    readonly Color gold = Color.FromArgb(226,195,139);
    TextBox folder;
    Button browse, install, cancel;
    CheckBox shortcut, open;
    Label status, download;
    ProgressBar progress;
    CancellationTokenSource cancellation;
    /// <summary>
    /// busy is true while BeginInstall runs. complete turns the Install button into an Open button.
    /// closeAfterCancel records a close request made during work, so the finally block closes the
    /// form once work has stopped.
    /// </summary>
    bool busy, complete, closeAfterCancel;
    /// <summary>
    /// Set only after a successful install and used by the Install button once complete is true.
    /// </summary>
    string installedRoot;

    public InstallWindow(bool checkNetwork = true){
        Text = "Armageddon — Instalador";
        ClientSize = new Size(720,550);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(19,20,23);
        ForeColor = Color.FromArgb(225,223,215);
        Font = new Font("Segoe UI",10f);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        // The icon comes from the embedded manifest resource "Armageddon.Icon".
        using(var icon=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Armageddon.Icon")) Icon=new Icon(icon);
        Controls.Add(Label("ARMAGEDDON",30,30,660,56,29,gold,true));
        Controls.Add(Label("Seu jogo sempre atualizado.",33,94,650,30,13,ForeColor,false));
        Controls.Add(Label("A pasta será criada automaticamente. Basta clicar em Instalar.\nPara escolher outro local, use Alterar.",34,138,650,52,10,Color.Silver,false));
        Controls.Add(Label("PASTA DE INSTALAÇÃO",34,207,640,24,9,gold,true));
        folder=new TextBox{Text=InstallService.DefaultFolder,Location=new Point(34,239),Size=new Size(530,28),BackColor=Color.FromArgb(31,33,37),ForeColor=ForeColor,BorderStyle=BorderStyle.FixedSingle,TabIndex=0};
        browse=new GoldButton{Text="Alterar...",Location=new Point(580,235),Size=new Size(105,34),TabIndex=1};
        browse.Click+=delegate{
            // The default folder may not exist yet, so the dialog then starts in its parent
            // directory.
            using(var dialog=new FolderBrowserDialog{Description="Escolha onde instalar. A subpasta Armageddon será criada automaticamente.",SelectedPath=Directory.Exists(folder.Text)?folder.Text:Path.GetDirectoryName(folder.Text)}) if(dialog.ShowDialog(this)==DialogResult.OK) try {
                folder.Text=InstallService.ResolveFolder(dialog.SelectedPath,true);
                status.Text="A pasta do jogo será criada automaticamente ao instalar.";
            } catch(Exception error) {status.Text=error.Message;}
        };
        shortcut=new CheckBox{Text="Criar atalho na área de trabalho",Checked=true,Location=new Point(34,287),Size=new Size(540,25),TabIndex=2};
        open=new CheckBox{Text="Abrir o Armageddon ao terminar",Checked=true,Location=new Point(34,318),Size=new Size(540,25),TabIndex=3};
        download=Label("Download inicial: aproximadamente 3,8 GB • Requer internet",34,358,650,28,10,gold,false);
        progress=new ProgressBar{Location=new Point(34,398),Size=new Size(650,12),Style=ProgressBarStyle.Continuous};
        status=Label("Clique em Instalar. A pasta será criada automaticamente.",34,422,650,38,9,Color.Silver,false);
        status.AutoEllipsis=true;
        cancel=new Button{Text="Fechar",Location=new Point(34,481),Size=new Size(110,38),FlatStyle=FlatStyle.Flat,ForeColor=Color.Silver,TabIndex=5};
        install=new GoldButton{Text="INSTALAR",Location=new Point(460,477),Size=new Size(224,46),TabIndex=4};
        // While busy, Pause cancels the token and also sets closeAfterCancel, so the window closes
        // after the work stops. When idle, the button simply closes the window.
        cancel.Click+=delegate{if(busy){closeAfterCancel=true;cancellation.Cancel();status.Text="Pausando. O download poderá ser retomado depois.";}else Close();};
        install.Click+=delegate{if(complete){try{InstallService.Open(installedRoot);Close();}catch(Exception error){status.Text=error.Message;}}else BeginInstall();};
        Controls.AddRange(new Control[]{folder,browse,shortcut,open,download,progress,status,cancel,install});
        // A close request during work is refused and turned into a cancellation. The finally block
        // in BeginInstall calls Close again after busy is cleared, and this handler then lets it
        // through.
        FormClosing+=delegate(object s,FormClosingEventArgs e){if(busy){closeAfterCancel=true;cancellation.Cancel();e.Cancel=true;status.Text="Pausando. Aguarde a operação terminar...";}};
    }
    Label Label(string text,int x,int y,int w,int h,float size,Color color,bool bold){return new Label{Text=text,Location=new Point(x,y),Size=new Size(w,h),Font=new Font("Segoe UI",size,bold?FontStyle.Bold:FontStyle.Regular),ForeColor=color};}
    /// <summary>
    /// Called from the background task, so BeginInvoke moves the update onto the UI thread. percent
    /// must stay within the bar's 0–100 range, or setting Value throws.
    /// </summary>
    void Report(string text,int percent){if(!IsDisposed)BeginInvoke(new Action(delegate{status.Text=text;progress.Value=percent;}));}
    async void BeginInstall(){
        string root;
        // The folder is resolved before any control is disabled, so an invalid path only shows its
        // message and leaves the form usable.
        try{root=InstallService.ResolveFolder(folder.Text,false);folder.Text=root;}catch(Exception error){status.Text=error.Message;return;}
        busy=true;folder.Enabled=browse.Enabled=install.Enabled=shortcut.Enabled=open.Enabled=false;cancel.Text="Pausar";
        cancellation=new CancellationTokenSource();
        // Checkbox states are read here on the UI thread, before the awaits.
        bool shortcutChecked=shortcut.Checked,openChecked=open.Checked;
        try{
            await GameRuntime.Ensure(this,cancellation.Token,Report);
            // The install runs on the thread pool and shares the token with Pause and the window's
            // close.
            Result result=await Task.Run(delegate{return InstallService.Install(root,"https://game-updates.example/updates/",Report,cancellation.Token);});
            string extra="";
            // A failed shortcut does not fail the install. It only appends a hint to the final
            // status text.
            if(shortcutChecked) try{InstallService.CreateShortcut(root,Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));}catch{extra=" Não foi possível criar o atalho; abra Armageddon.exe na pasta escolhida.";}
            complete=true;installedRoot=root;progress.Value=100;status.Text="Instalação concluída. Versão "+result.release+" pronta para jogar."+extra;
            download.Text="Nas próximas vezes, use o atalho Armageddon.";install.Text="ABRIR ARMAGEDDON";
            // busy is cleared before Close so FormClosing does not turn this into a cancellation.
            // The auto-open is skipped if the user already asked to close.
            if(openChecked && !closeAfterCancel){InstallService.Open(root);busy=false;Close();}
        }catch(OperationCanceledException){status.Text="Download pausado. Abra este instalador e escolha a mesma pasta para continuar."; }
        catch(WebException){status.Text="Sem conexão com o servidor. Confira a internet e tente novamente; o download será retomado.";}
        catch(Exception error){status.Text=error.Message;}
        finally{busy=false;folder.Enabled=browse.Enabled=shortcut.Enabled=open.Enabled=!complete;install.Enabled=true;cancel.Text="Fechar";cancellation.Dispose();if(closeAfterCancel)Close();}
    }
}
class Installer
{
    [STAThread]
    static int Main(string[] args)
    {
        // Forces TLS 1.2 and allows up to 8 concurrent connections per host for the downloads.
        ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
        ServicePointManager.DefaultConnectionLimit=8;
        // --apply root url resultFile runs the install with no progress output and no
        // cancellation, then writes the Result as JSON. The exit code is 0 only when result.ok is
        // true.
        if(args.Length==4 && args[0]=="--apply"){
            Result result;
            try{
                result=InstallService.Install(args[1],args[2],delegate(string message,int percent){},CancellationToken.None);
            }catch(Exception error){result=new Result{ok=false,message=error.Message};}
            File.WriteAllText(args[3],new JavaScriptSerializer().Serialize(result));
            return result.ok?0:1;
        }
        // --shortcut root destination returns 1 on any failure.
        if(args.Length==3 && args[0]=="--shortcut"){
            try{InstallService.CreateShortcut(args[1],args[2]);return 0;}catch{return 1;}
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // --preview outputPath shows the window fully transparent, pumps messages once so it
        // paints, and saves a bitmap of it.
        if(args.Length==2 && args[0]=="--preview"){
            using(var window=new InstallWindow(false)){
                window.Opacity=0;window.Show();Application.DoEvents();
                using(var bitmap=new Bitmap(window.Width,window.Height)){window.DrawToBitmap(bitmap,new Rectangle(0,0,bitmap.Width,bitmap.Height));bitmap.Save(args[1]);}
                window.Close();
            }
            return 0;
        }
        // The Local\ prefix limits the mutex to the current session. WaitOne(0) returns at once,
        // so a second interactive instance shows a message and exits with 1.
        using(var mutex=new System.Threading.Mutex(false,@"Local\ArmageddonInstaller")){
            if(!mutex.WaitOne(0,false)) {MessageBox.Show("O instalador do Armageddon já está aberto.","Armageddon");return 1;}
            try{Application.Run(new InstallWindow(true));return 0;}
            finally{mutex.ReleaseMutex();}
        }
    }
}
