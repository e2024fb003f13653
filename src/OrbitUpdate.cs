/*
 * Checks the update job file given as the one argument and its installer's hash, then shows a
 * small progress window. After the window appears, a background task waits for the running app to
 * exit, hashes the installer again and runs it silently. It then starts the installed executable
 * and polls for a startup confirmation written back into the cache folder. The result is saved to
 * last-install.json. The shared done flag keeps the window open until that task ends.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
class OrbitUpdate {
    /// <summary>
    /// The job file must sit directly in this folder, and the installer inside it is named after
    /// its own hash.
    /// </summary>
    static string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SolrolorOrbit","updates");
    static string Full(string p){return Path.GetFullPath(p);}
    /// <summary>
    /// Walks from the full path up through each parent until GetDirectoryName returns null at the
    /// root, refusing any existing component that is a reparse point. Components that do not exist
    /// are skipped.
    /// </summary>
    static void NoLinks(string p){for(string e=Full(p);e!=null;e=Path.GetDirectoryName(e)){if((File.Exists(e)||Directory.Exists(e))&&(File.GetAttributes(e)&FileAttributes.ReparsePoint)!=0)throw new Exception("A linked update path was refused.");}}
    /// <summary>
    /// Produces lowercase hex without dashes, 64 characters, so it compares directly with the
    /// sha256 pattern checked in Main.
    /// </summary>
    static string Hash(string p){using(var sha=SHA256.Create())using(var s=File.OpenRead(p))return BitConverter.ToString(sha.ComputeHash(s)).Replace("-","").ToLowerInvariant();}
    /// <summary>
    /// With UseShellExecute off, the executable path is run directly with no window.
    /// </summary>
    static Process Launch(string exe,string args){return Process.Start(new ProcessStartInfo(exe,args){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden});}
    class Job{public int pid; public string installer,sha256,version,installKey,previousExe; public bool legacy; public string launched;}
    [STAThread]static int Main(string[] args){
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        Job job;
        try{
            // Rejects anything other than exactly one argument whose parent folder, after
            // full-path normalisation, equals the cache folder.
            if(args.Length!=1||Full(Path.GetDirectoryName(args[0]))!=Full(cache))throw new Exception("Invalid update request.");
            NoLinks(args[0]);
            job=new JavaScriptSerializer().Deserialize<Job>(File.ReadAllText(args[0]));
            // The || order means Regex.Escape only runs once version has matched, so it never sees
            // null. Version 2.4.1 requires an installKey such as 2.4.1-0a1b2c3d4e5f and an
            // installer at cache\<sha256>.exe.
            if(!Regex.IsMatch(job.version??"",@"^\d+\.\d+\.\d+$")||!Regex.IsMatch(job.sha256??"",@"^[a-f0-9]{64}$")||!Regex.IsMatch(job.installKey??"",@"^"+Regex.Escape(job.version)+@"-[a-f0-9]{12}$")||Full(job.installer)!=Full(Path.Combine(cache,job.sha256+".exe")))throw new Exception("Invalid update details.");
            NoLinks(job.installer);if(Hash(job.installer)!=job.sha256)throw new Exception("The update file changed. Open Orbit to download it again.");
        }catch(Exception ex){MessageBox.Show(ex.Message,"Orbit update",MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;}
        var form=new Form{Text="Updating Solrolor Orbit",Width=470,Height=220,StartPosition=FormStartPosition.CenterScreen,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,BackColor=Color.FromArgb(16,23,33),ForeColor=Color.White};
        var title=new Label{Text="Installing Orbit "+job.version,Font=new Font("Segoe UI",15,FontStyle.Bold),Left=26,Top=24,Width=410,Height=35};
        var detail=new Label{Text="Please wait. Orbit will open when the update is ready.",Font=new Font("Segoe UI",10),Left=28,Top=69,Width=398,Height=44};
        var progress=new ProgressBar{Left=28,Top=127,Width=395,Height=7,Style=ProgressBarStyle.Marquee};form.Controls.AddRange(new Control[]{title,detail,progress});
        // The user cannot close the window until the finally block sets done.
        bool done=false;form.FormClosing+=(s,e)=>{if(!done)e.Cancel=true;};
        // BeginInvoke posts the label update to the UI thread without waiting.
        Action<string> show=(text)=>form.BeginInvoke(new Action(()=>detail.Text=text));
        // Work starts only once the form is shown, so Invoke and BeginInvoke have a window handle
        // to target.
        form.Shown+=delegate{Task.Run(()=>{try{
            File.WriteAllText(Path.Combine(cache,"helper-ready"),job.version);
            // An ArgumentException from GetProcessById, or an InvalidOperationException from
            // MainModule when the app exits right after the lookup, means the app has already
            // exited, so the wait is skipped. The path check refuses to wait on a different
            // program that reused the pid.
            try{var old=Process.GetProcessById(job.pid);if(Full(old.MainModule.FileName)!=Full(job.previousExe))throw new Exception("The running application changed. Open Orbit and retry.");if(!old.WaitForExit(45000))throw new Exception("Orbit is still open. Close it and try the update again.");}catch(ArgumentException){}catch(InvalidOperationException){}
            // Hashed again because the wait above can take up to 45 seconds before the installer
            // runs.
            NoLinks(job.installer);if(Hash(job.installer)!=job.sha256)throw new Exception("The update file changed before installation.");
            // Allows the installer 300000 ms, five minutes. A nonzero exit code counts as failure.
            using(var install=Launch(job.installer,"/S /ORBITUPDATE"+(job.legacy?" /LEGACYPROFILE":"")))if(!install.WaitForExit(300000))throw new Exception("Installation is taking longer than expected. Wait for Windows to finish before opening Orbit.");else if(install.ExitCode!=0)throw new Exception("Installation did not finish. Your existing app and workspace were retained.");
            // Each version installs into its own folder named by installKey.
            string exe=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","Solrolor Orbit","versions",job.installKey,"Solrolor Orbit.exe");NoLinks(exe);
            if(!File.Exists(exe))throw new Exception("The updated app could not be found. Your existing version is still available.");
            show("Opening Orbit. Your workspace and accounts are kept.");
            // A stale file is removed first, so a confirmation from an earlier run cannot be taken
            // for this one.
            string ready=Path.Combine(cache,"launch-ready.json");if(File.Exists(ready))File.Delete(ready);Launch(exe,"");bool confirmed=false;
            // Polls 1200 times at 100 ms, about two minutes. Read or parse errors are ignored
            // while the file is missing or half-written, and only a matching version counts.
            for(int i=0;i<1200;i++){Thread.Sleep(100);try{var state=new JavaScriptSerializer().Deserialize<Job>(File.ReadAllText(ready));if(state.version==job.version){confirmed=true;break;}}catch{}}
            if(!confirmed)throw new Exception("The update installed, but Orbit has not confirmed startup. Open Orbit from its Windows shortcut.");
            File.WriteAllText(Path.Combine(cache,"last-install.json"),new JavaScriptSerializer().Serialize(new{version=job.version,success=true,time=DateTime.UtcNow.ToString("o")}));
        }catch(Exception error){File.WriteAllText(Path.Combine(cache,"last-install.json"),new JavaScriptSerializer().Serialize(new{version=job.version,success=false,error=error.Message,time=DateTime.UtcNow.ToString("o")}));form.Invoke(new Action(()=>MessageBox.Show(form,error.Message,"Orbit update",MessageBoxButtons.OK,MessageBoxIcon.Error)));}
        finally{form.BeginInvoke(new Action(()=>{done=true;form.Close();}));}});};
        // Returns 0 whatever the background task's result. Only validation failures before the
        // window return 1.
        Application.Run(form);return 0;
    }
}
