/*
 * Runs one elevated update pass: it checks the signed release index, caches a verified installer
 * per release, and installs it only when the local service reports the machine eligible. Local
 * reaches that service's loopback endpoints for status, prepare, cancel and health. Status records
 * each stage in a JSON state file. A lock file keeps passes from overlapping.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Security.Principal; using System.Text; using System.Web.Script.Serialization;
internal static class DyeUpdate { static readonly string Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"PrireZoDyeController"); static readonly JavaScriptSerializer Json=new JavaScriptSerializer();
 /// <summary>
 /// Posts an empty body to update-&lt;action&gt; with the key from Data\control.key as a header,
 /// then parses the JSON reply. Prepare gets 120 s and other actions 10 s.
 /// </summary>
 static Dictionary<string,object> Local(string action){var r=(System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://127.0.0.1:8878/api/internal/update-"+action);r.Proxy=null;r.AllowAutoRedirect=false;r.Method="POST";r.ContentLength=0;r.Timeout=action=="prepare"?120000:10000;r.Headers["X-PrireZo-Control"]=File.ReadAllText(Path.Combine(Root,"Data\\control.key")).Trim();using(var res=(System.Net.HttpWebResponse)r.GetResponse())using(var body=new StreamReader(res.GetResponseStream()))return Json.Deserialize<Dictionary<string,object>>(body.ReadToEnd());}
 /// <summary>
 /// The state is written to a .new file and then moved into place, so readers see a whole file.
 /// Every failure is swallowed so that reporting never stops an update.
 /// </summary>
 static void Status(string state,string message,string version){try{string data=Path.Combine(Root,"Data");Directory.CreateDirectory(data);string path=Path.Combine(data,"update-state.json");File.WriteAllText(path+".new",Json.Serialize(new{state=state,message=message,version=version,at=DateTime.UtcNow.ToString("o")}));if(File.Exists(path))File.Delete(path);File.Move(path+".new",path);}catch{}}
 /// <summary>
 /// Exit codes are 3 when not elevated, 2 for bad arguments, 4 without active.json, 1 after an
 /// error or network failure, and 0 otherwise.
 /// </summary>
 [STAThread] static int Main(string[] args){var id=new WindowsPrincipal(WindowsIdentity.GetCurrent());if(!id.IsInRole(WindowsBuiltInRole.Administrator))return 3;
 // FileShare.None holds the lock for the whole pass, so a second run fails to open it and reports
 // an error. The next-check stamp moves one minute ahead before any network work, so a failing
 // background run waits at least that long; --manual ignores the stamp.
 try{if(args.Length!=1||(args[0]!="--manual"&&args[0]!="--check-background"))return 2;string profilePath=Path.Combine(Root,"Data\\profile.json");if(args[0]=="--check-background"&&File.Exists(profilePath)){var profile=Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(profilePath));if(profile.ContainsKey("auto_update")&&profile["auto_update"] is bool&&!(bool)profile["auto_update"])return 0;}string active=Path.Combine(Root,"active.json");if(!File.Exists(active))return 4;var meta=Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(active));var current=new Version((string)meta["version"]);string updateRoot=Path.Combine(Root,"Updates");Directory.CreateDirectory(updateRoot);using(var gate=new FileStream(Path.Combine(updateRoot,"update.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){string nextPath=Path.Combine(updateRoot,"next-check.txt");DateTime nextAt;if(args[0]=="--check-background"&&File.Exists(nextPath)&&DateTime.TryParse(File.ReadAllText(nextPath),out nextAt)&&DateTime.UtcNow<nextAt.ToUniversalTime())return 0;File.WriteAllText(nextPath,DateTime.UtcNow.AddMinutes(1).ToString("o"));Status("checking","Memeriksa rilis resmi PrireZo.",current.ToString());
 // With no newer release, the next check lands 30 to 34 minutes out, since Next(5) yields 0 to 4.
 // Each release gets its own folder, such as 1.2.3 plus the first 16 hash characters. A failed.txt
 // there blocks that release.
 var release=UpdateRelease.Check();if(release.Version<=current){File.WriteAllText(nextPath,DateTime.UtcNow.AddMinutes(30+new Random().Next(5)).ToString("o"));Status("current","Aplikasi sudah memakai versi terbaru.",current.ToString());return 0;}string releaseDir=Path.Combine(updateRoot,release.VersionText+"-"+release.Hash.Substring(0,16));Directory.CreateDirectory(releaseDir);if(File.Exists(Path.Combine(releaseDir,"failed.txt"))){Status("blocked","Rilis ini pernah gagal dipasang. Perlu diperiksa Administrator.",release.VersionText);return 0;}string cached=Path.Combine(releaseDir,"PrireZo-Dye-Controller-Setup.exe");if(File.Exists(cached)){using(var check=File.OpenRead(cached))release.Verify(check);}else{using(var part=new FileStream(cached+".part",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
 {
  release.DownloadResumable(part,percent=>Status("downloading","Mengunduh pembaruan "+percent+"%.",release.VersionText));
  // The flush happens before the rename, so the cached name only appears for a complete, verified
  // file.
  part.Flush(true);
 }Status("verified","Paket resmi sudah diverifikasi.",release.VersionText);File.Move(cached+".part",cached);}var local=Local("status");
 // Anything but a literal true counts as not eligible. The service's reasons, if present, go into
 // the message.
 if(!local.ContainsKey("eligible")||!object.Equals(local["eligible"],true)){object why;local.TryGetValue("reasons",out why);Status("waiting","Menunggu kondisi aman. "+(why==null?"Layanan belum siap.":Json.Serialize(why)),release.VersionText);return 0;}
 Status("installing","Mencadangkan dan memasang saat proses aman.",release.VersionText);try{Local("prepare");using(var setup=Process.Start(new ProcessStartInfo(cached,"--apply"){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden})){setup.WaitForExit();if(setup.ExitCode!=0){var again=Local("status");
  // A failed setup is marked permanent only if the service still reports eligible. The finally
  // sends cancel after every attempt, including success, and ignores errors from it.
  if(!again.ContainsKey("eligible")||!object.Equals(again["eligible"],true)){Status("waiting","Pemasangan ditahan karena kondisi proses berubah. Akan dicoba kembali.",release.VersionText);return 0;}File.WriteAllText(Path.Combine(releaseDir,"failed.txt"),DateTime.UtcNow.ToString("o"));throw new IOException("Pemasangan belum berhasil. Versi sebelumnya dipertahankan; periksa layanan.");}}}finally{try{Local("cancel");}catch{}}
 var health=Local("health");if(!object.Equals(health["version"],release.VersionText))throw new IOException("Versi layanan belum cocok setelah pemasangan.");Status("updated","Pembaruan selesai dan layanan diperiksa.",release.VersionText);return 0;}}catch(System.Net.WebException){Status("offline","Pemeriksaan belum berhasil. Mencoba kembali saat koneksi tersedia; pemantauan lokal tetap berjalan.","");return 1;}catch(Exception ex){Status("error",ex.Message,"");return 1;}}
}
