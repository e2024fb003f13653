// Stand-in for two host programs that this project does not hold: the app's installer and the
// installed app itself. Started with /ORBITUPDATE it is the installer: it copies its own exe into
// versions/<ORBIT_INSTALL_KEY>/ and logs its arguments there. Started otherwise it is the new app:
// it confirms its startup with launch-ready.json in the update cache folder.
using System;
using System.IO;
class OrbitStub {
    static string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    static string self = typeof(OrbitStub).Assembly.Location;
    static int Main(string[] args){
        try{
            if(Array.IndexOf(args,"/ORBITUPDATE")>=0){
                string dir=Path.Combine(local,"Programs","Solrolor Orbit","versions",Environment.GetEnvironmentVariable("ORBIT_INSTALL_KEY"));
                Directory.CreateDirectory(dir);File.Copy(self,Path.Combine(dir,"Solrolor Orbit.exe"),true);File.WriteAllText(Path.Combine(dir,"install.log"),string.Join(" ",args));
            }else{
                string key=Path.GetFileName(Path.GetDirectoryName(self));
                File.WriteAllText(Path.Combine(local,"SolrolorOrbit","updates","launch-ready.json"),"{\"version\":\""+key.Substring(0,key.LastIndexOf('-'))+"\"}");
            }
            return 0;
        }catch(Exception ex){Console.Error.WriteLine(ex.Message);return 1;}
    }
}
