/*
 * Describes one signed installer release and fetches its bytes. Check downloads the small JSON
 * index with a cache-busting query. Parse validates its fields and two RSA signatures against an
 * embedded public key, yielding the version, size and SHA-256 hash. DownloadResumable continues a
 * partial stream with an HTTP range request, or falls back to a whole-file Fetch on 404. Verify
 * checks length and hash.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Globalization; using System.IO; using System.Net; using System.Net.Cache; using System.Reflection; using System.Security.Cryptography; using System.Text; using System.Text.RegularExpressions; using System.Web.Script.Serialization;
internal sealed class UpdateRelease {
 /// <summary>
 /// Paths are appended to Origin directly, so any override through the environment variable needs a
 /// trailing slash.
 /// </summary>
 internal static readonly string Origin=Environment.GetEnvironmentVariable("PRIREZO_UPDATE_ORIGIN")??"https://updates.example/dye-controller/downloads/";
 private sealed class Index { public string version{get;set;} public int bytes{get;set;} public string sha256{get;set;} public string signature{get;set;} public int metadata_version{get;set;} public long issued_at{get;set;} public long expires_at{get;set;} public string key_id{get;set;} public int schema_min{get;set;} public int schema_max{get;set;} public string signature_v2{get;set;} }
 internal string VersionText; internal Version Version; internal int Bytes; internal string Hash; const int MaxInstallerBytes=104857600; const int MaxIndexBytes=8192;
 internal static UpdateRelease Parse(string json){
  // The same MaxIndexBytes limit as the fetch; it counts characters, not bytes.
  var index=new JavaScriptSerializer{MaxJsonLength=MaxIndexBytes}.Deserialize<Index>(json);
  // The version needs three dot parts, each 0 or up to five digits without a leading zero, so
  // 1.2.3 passes and 1.02.3 fails. The size must be 1024 bytes to 100 MiB, and the hash 64
  // lowercase hex characters.
  if(index==null||index.version==null||!Regex.IsMatch(index.version,@"\A(0|[1-9][0-9]{0,4})(\.(0|[1-9][0-9]{0,4})){2}\z")||index.bytes<1024||index.bytes>MaxInstallerBytes||index.sha256==null||!Regex.IsMatch(index.sha256,@"\A[0-9a-f]{64}\z")||index.signature==null)throw new InvalidDataException("Informasi pembaruan tidak valid.");
  // The invariant culture keeps the digits identical whatever the machine's locale, so the signed
  // text matches.
  string canonical="prirezo-dye-controller-windows-x64-v1\n"+index.version+"\n"+index.bytes.ToString(CultureInfo.InvariantCulture)+"\n"+index.sha256+"\n";
  using(var rsa=new RSACryptoServiceProvider()){
   using(var reader=new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("PrireZo.Update.PublicKey"))){
    rsa.PersistKeyInCsp=false;rsa.FromXmlString(reader.ReadToEnd());
    if(!rsa.VerifyData(Encoding.UTF8.GetBytes(canonical),CryptoConfig.MapNameToOID("SHA256"),Convert.FromBase64String(index.signature)))throw new InvalidDataException("Tanda tangan pembaruan tidak valid.");
    long now=(long)(DateTime.UtcNow-new DateTime(1970,1,1)).TotalSeconds;
    // Only metadata_version 2 with the fixed key id passes. issued_at may be at most 300 s ahead
    // of this clock. Expiry must be in the future and within 8,640,000 s (100 days) of issue.
    // schema_min must be exactly 1 and schema_max at least 1.
    if(index.metadata_version!=2||index.key_id!="dye-windows-2026"||index.issued_at>now+300||index.expires_at<=now||index.expires_at<=index.issued_at||index.expires_at-index.issued_at>8640000||index.schema_min>1||index.schema_max<1||index.schema_min<1||index.signature_v2==null)throw new InvalidDataException("Metadata kedaluwarsa atau tidak sesuai dengan skema aplikasi.");
    string canonicalV2="prirezo-dye-controller-windows-x64-v2\n"+index.version+"\n"+index.bytes.ToString(CultureInfo.InvariantCulture)+"\n"+index.sha256+"\n"+index.issued_at.ToString(CultureInfo.InvariantCulture)+"\n"+index.expires_at.ToString(CultureInfo.InvariantCulture)+"\n"+index.key_id+"\n"+index.schema_min.ToString(CultureInfo.InvariantCulture)+"\n"+index.schema_max.ToString(CultureInfo.InvariantCulture)+"\n";
    // The second signature also covers the timestamps, key id and schema range, so altering any of
    // them fails verification.
    if(!rsa.VerifyData(Encoding.UTF8.GetBytes(canonicalV2),CryptoConfig.MapNameToOID("SHA256"),Convert.FromBase64String(index.signature_v2)))throw new InvalidDataException("Tanda tangan metadata tidak valid.");
   }
  }
  return new UpdateRelease{VersionText=index.version,Version=new Version(index.version),Bytes=index.bytes,Hash=index.sha256};
 }
 internal static UpdateRelease Check(){
  string url=Origin+"dye-controller-update.json?check="+DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
  using(var body=new MemoryStream()){Fetch(url,body,MaxIndexBytes,false);return Parse(Encoding.UTF8.GetString(body.ToArray()));}
 }
 /// <summary>
 /// exact mode requires a body of precisely Bytes before the hash is checked.
 /// </summary>
 internal void Download(Stream target){Fetch(Origin+"PrireZo-Dye-Controller-Setup.exe?v="+VersionText,target,Bytes,true);target.Position=0;Verify(target);}
 internal void DownloadResumable(Stream target,Action<int> progress){
  // A file longer than the release cannot be a prefix of it, so it is cleared. A file of exactly
  // Bytes is verified, and emptied and downloaded again on a hash mismatch.
  if(target.Length>Bytes)target.SetLength(0);
  if(target.Length==Bytes){target.Position=0;try{Verify(target);progress(100);return;}catch(InvalidDataException){target.SetLength(0);}}
  long start=target.Length;
  var request=(HttpWebRequest)WebRequest.Create(Origin+"releases/"+VersionText+"/PrireZo-Dye-Controller-Setup.exe");
  request.AllowAutoRedirect=false;request.Timeout=12000;request.ReadWriteTimeout=12000;request.UserAgent="PrireZo-Dye-Controller-Updater";if(start>0)request.AddRange(start);
  HttpWebResponse response;
  try{response=(HttpWebResponse)request.GetResponse();}
  catch(WebException webEx){var oldReleaseMiss=webEx.Response as HttpWebResponse;if(oldReleaseMiss==null||oldReleaseMiss.StatusCode!=HttpStatusCode.NotFound)throw;oldReleaseMiss.Dispose();target.SetLength(0);Download(target);progress(100);return;}
  using(response){
   using(var input=response.GetResponseStream()){
    // A 206 reply must carry the exact range. For example, start 1000 of a 5000-byte release needs
    // bytes 1000-4999/5000.
    if(response.StatusCode==HttpStatusCode.PartialContent){string range="bytes "+start.ToString(CultureInfo.InvariantCulture)+"-"+(Bytes-1).ToString(CultureInfo.InvariantCulture)+"/"+Bytes.ToString(CultureInfo.InvariantCulture);if(response.Headers["Content-Range"]!=range)throw new InvalidDataException("Bagian unduhan berbeda dari rilis resmi.");}
    else if(response.StatusCode==HttpStatusCode.OK){start=0;target.SetLength(0);}
    else throw new InvalidDataException("Balasan unduhan tidak sesuai.");
    // A ContentLength of -1 (unknown) skips this check, and the loop bound still applies.
    if(response.ContentLength>=0&&response.ContentLength!=Bytes-start)throw new InvalidDataException("Ukuran bagian unduhan tidak sesuai.");
    target.Position=start;var buffer=new byte[65536];var clock=Stopwatch.StartNew();int read,lastPercent=-1;
    while((read=input.Read(buffer,0,buffer.Length))>0){
     if(target.Position+read>Bytes||clock.Elapsed.TotalMinutes>5)throw new InvalidDataException("Unduhan melewati batas.");
     // Progress fires only when the whole percent changes. For example, 2500 of 5000 bytes gives
     // 50.
     target.Write(buffer,0,read);int percent=(int)(target.Position*100/Bytes);if(percent!=lastPercent){progress(percent);lastPercent=percent;}
    }
   }
  }
  // A short file throws IOException, not InvalidDataException, so its data stays for the next
  // resume. A hash mismatch empties it.
  if(target.Length<Bytes)throw new IOException("Unduhan belum lengkap; akan dilanjutkan pada pemeriksaan berikutnya.");target.Position=0;
  try{Verify(target);}catch(InvalidDataException){target.SetLength(0);throw;}
 }
 internal void Verify(Stream source){
  if(source.Length!=Bytes)throw new InvalidDataException("Ukuran installer berbeda dari rilis resmi.");
  // Hashing starts at the stream's current position, so callers rewind first.
  using(var sha=SHA256.Create()){string got=BitConverter.ToString(sha.ComputeHash(source)).Replace("-","").ToLowerInvariant();if(!string.Equals(got,Hash,StringComparison.Ordinal))throw new InvalidDataException("Isi installer berbeda dari rilis resmi.");}
 }
 static void Fetch(string url,Stream target,int limit,bool exact){
  ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
  var request=(HttpWebRequest)WebRequest.Create(url);request.AllowAutoRedirect=false;request.Timeout=12000;request.ReadWriteTimeout=12000;request.UserAgent="PrireZo-Dye-Controller-Updater";request.CachePolicy=new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
  using(var response=(HttpWebResponse)request.GetResponse()){
   using(var input=response.GetResponseStream()){
    // limit is a ceiling, and in exact mode the required size too. Redirects are not followed, so
    // a 3xx fails the OK test.
    if(response.StatusCode!=HttpStatusCode.OK||response.ContentLength>limit||(exact&&response.ContentLength>=0&&response.ContentLength!=limit))throw new InvalidDataException("Server belum menyediakan paket yang sesuai.");
    var buffer=new byte[65536];int read;int total=0;var clock=Stopwatch.StartNew();
    // The running total catches bodies whose Content-Length was missing or wrong.
    while((read=input.Read(buffer,0,buffer.Length))!=0){total+=read;if(total>limit||clock.Elapsed.TotalMinutes>5)throw new InvalidDataException("Unduhan pembaruan melewati batas.");target.Write(buffer,0,read);}
    if(exact&&total!=limit)throw new InvalidDataException("Unduhan installer belum lengkap.");
   }
  }
 }
}
