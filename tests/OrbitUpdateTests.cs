/*
 * Runs OrbitUpdate.exe as a separate process and checks what it leaves on disk. NewCache makes a
 * fresh data folder and copies OrbitStub.exe into the update cache under its SHA-256 name; it must
 * run before Request, Run or LastInstall, which use its fields. Request writes the JSON request
 * that names that copy as the installer. Run starts the helper with the request path and the
 * stub's install key, presses Return on its box if asked, and returns the exit code. The tests
 * then read helper-ready, install.log, launch-ready.json and last-install.json.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Xunit;

// Each test starts OrbitUpdate.exe as the app does, with its own XDG_DATA_HOME, which Mono takes for
// LocalApplicationData. xunit runs the tests of one class one at a time, so only one error box is up.
public class OrbitUpdateTests {
    static string bin = AppDomain.CurrentDomain.BaseDirectory, stub = Path.Combine(bin, "OrbitStub.exe");
    /// <summary>
    /// The stub's app branch cuts its folder name at the last '-', so this key yields "2.4.1",
    /// which the test at 97 expects.
    /// </summary>
    const string key = "2.4.1-0123456789ab";
    string data, cache, sha256;
    string Versions => Path.Combine(data, "Programs", "Solrolor Orbit", "versions");

    void NewCache(){
        data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        cache = Path.Combine(data, "SolrolorOrbit", "updates");
        Directory.CreateDirectory(cache);
        // Lowercase hex with the dashes removed, 64 characters; the copy below is named after it,
        // as Request expects.
        using(var sha = SHA256.Create()) sha256 = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(stub))).Replace("-", "").ToLowerInvariant();
        File.Copy(stub, Path.Combine(cache, sha256 + ".exe"));
    }

    /// <summary>
    /// The returned pid belongs to a process that has already exited, so the request most likely
    /// names no running process.
    /// </summary>
    static int ExitedPid(){
        using(var p = Process.Start(new ProcessStartInfo("true"){UseShellExecute = false})){ p.WaitForExit(); return p.Id; }
    }

    string Request(string path, int pid, string installKey, string sha = null){
        sha = sha ?? sha256;
        // The installer path is always <sha>.exe in the cache, so passing another sha changes both
        // the file and the hash.
        File.WriteAllText(path, new JavaScriptSerializer().Serialize(new{pid, previousExe = "/opt/old/Solrolor Orbit.exe", installer = Path.Combine(cache, sha + ".exe"), sha256 = sha, version = "2.4.1", installKey, legacy = true}));
        return path;
    }

    int Run(string request, string stubKey, bool box){
        var start = new ProcessStartInfo(Path.Combine(bin, "OrbitUpdate.exe"), "\"" + request + "\""){UseShellExecute = false};
        start.EnvironmentVariables["XDG_DATA_HOME"] = data;
        start.EnvironmentVariables["ORBIT_INSTALL_KEY"] = stubKey;
        using(var p = Process.Start(start)){
            // The box is pressed once it is mapped; a key sent before that is lost.
            if(box) using(var x = Process.Start(new ProcessStartInfo("xdotool", "search --sync --onlyvisible --name \"Orbit update\" windowfocus --sync key Return"){UseShellExecute = false})) Assert.True(x.WaitForExit(60000));
            // The time limits make a hung helper fail the test rather than stall the run.
            Assert.True(p.WaitForExit(150000));
            return p.ExitCode;
        }
    }

    Dictionary<string, object> LastInstall(){
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(cache, "last-install.json")));
    }

    [Fact]
    public void RequestCheckRefusesBadRequests(){
        NewCache();
        // Bad cases: a request outside the cache folder, a symlink in the cache to a request
        // outside it, an install key whose version differs from "2.4.1", and a request with a
        // different installer hash.
        var cases = new List<string>{Request(Path.Combine(data, "request.json"), ExitedPid(), key)};
        string target = Request(Path.Combine(data, "target.json"), ExitedPid(), key), link = Path.Combine(cache, "link.json");
        Process.Start(new ProcessStartInfo("ln", "-s \"" + target + "\" \"" + link + "\""){UseShellExecute = false}).WaitForExit();
        cases.Add(link);
        cases.Add(Request(Path.Combine(cache, "key.json"), ExitedPid(), "2.4.2-0123456789ab"));
        File.Copy(stub, Path.Combine(cache, new string('0', 64) + ".exe"));
        cases.Add(Request(Path.Combine(cache, "sha.json"), ExitedPid(), key, new string('0', 64)));
        foreach(var request in cases){
            Assert.Equal(1, Run(request, key, true));
            // Each must be refused with exit code 1 before helper-ready is written; the request
            // path names the failing case.
            Assert.False(File.Exists(Path.Combine(cache, "helper-ready")), request);
        }
    }

    [Fact]
    public void UpdateInstallsAndOpensTheNewVersion(){
        NewCache();
        Assert.Equal(0, Run(Request(Path.Combine(cache, "request.json"), ExitedPid(), key), key, false));
        Assert.Equal("2.4.1", File.ReadAllText(Path.Combine(cache, "helper-ready")));
        // The stub logs its own arguments, so this checks the exact command line the helper gave
        // the installer.
        Assert.Equal("/S /ORBITUPDATE /LEGACYPROFILE", File.ReadAllText(Path.Combine(Versions, key, "install.log")));
        Assert.Contains("\"2.4.1\"", File.ReadAllText(Path.Combine(cache, "launch-ready.json")));
        var last = LastInstall();
        Assert.Equal(true, last["success"]);
        Assert.Equal("2.4.1", last["version"]);
    }

    [Fact]
    public void FailedUpdatesAreRecordedAndShown(){
        // The first case names this test process, which is still running. The second puts a file
        // where the stub must create versions/<key>, so the install fails. The third installs
        // under a key other than the request's, so the expected version folder never appears.
        var cases = new[]{
            new{pid = Process.GetCurrentProcess().Id, stubKey = key, blocked = false, error = "The running application changed. Open Orbit and retry."},
            new{pid = ExitedPid(), stubKey = key, blocked = true, error = "Installation did not finish. Your existing app and workspace were retained."},
            new{pid = ExitedPid(), stubKey = "2.4.1-ba9876543210", blocked = false, error = "The updated app could not be found. Your existing version is still available."},
        };
        foreach(var c in cases){
            NewCache();
            if(c.blocked){
                Directory.CreateDirectory(Versions);
                File.WriteAllText(Path.Combine(Versions, key), "");
            }
            // In every case the helper exits 0 and records the failure in last-install.json.
            Assert.Equal(0, Run(Request(Path.Combine(cache, "request.json"), c.pid, key), c.stubKey, true));
            var last = LastInstall();
            Assert.Equal(false, last["success"]);
            Assert.Equal(c.error, last["error"]);
        }
    }
}
