// Stand-in for the release server that the updater checks, which can't be had here. It serves the
// signed release index and the installer (bin/Setup.exe, the installer stand-in) under
// http://127.0.0.1:PORT/dye-controller/downloads/, and prints each request with its Range header.
// It signs with the private half (PrivateKey.xml) of the key whose public half the updater ships.
// Start: mono bin/ReleaseServer.exe --port N --version X.Y.Z
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class ReleaseServer
{
    private static int Main(string[] args)
    {
        if (args.Length != 4 || args[0] != "--port" || args[2] != "--version") { Console.Error.WriteLine("usage: ReleaseServer.exe --port N --version X.Y.Z"); return 2; }
        string version = args[3];
        byte[] setup = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.exe"));
        string sha256;
        using (SHA256 sha = SHA256.Create()) sha256 = BitConverter.ToString(sha.ComputeHash(setup)).Replace("-", "").ToLowerInvariant();
        RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
        using (StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("PrivateKey.xml"))) rsa.FromXmlString(reader.ReadToEnd());
        Func<string, string> sign = text => Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(text), CryptoConfig.MapNameToOID("SHA256")));
        string prefix = "http://127.0.0.1:" + args[1] + "/dye-controller/downloads/";
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Console.WriteLine("Release server stand-in on " + prefix + " serving " + version);
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            string range = request.Headers["Range"];
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery + (range == null ? "" : " Range: " + range));
            string path = request.Url.AbsolutePath.Substring("/dye-controller/downloads/".Length);
            byte[] body;
            if (path == "dye-controller-update.json")
            {
                long issued = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds, expires = issued + 30 * 86400;
                string bytes = setup.Length.ToString(CultureInfo.InvariantCulture);
                string v1 = "prirezo-dye-controller-windows-x64-v1\n" + version + "\n" + bytes + "\n" + sha256 + "\n";
                string v2 = "prirezo-dye-controller-windows-x64-v2\n" + version + "\n" + bytes + "\n" + sha256 + "\n" + issued.ToString(CultureInfo.InvariantCulture) + "\n" + expires.ToString(CultureInfo.InvariantCulture) + "\ndye-windows-2026\n1\n1\n";
                body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { version = version, bytes = setup.Length, sha256 = sha256, signature = sign(v1), metadata_version = 2, issued_at = issued, expires_at = expires, key_id = "dye-windows-2026", schema_min = 1, schema_max = 1, signature_v2 = sign(v2) }));
                response.ContentType = "application/json";
            }
            else if (path == "releases/" + version + "/PrireZo-Dye-Controller-Setup.exe" || path == "PrireZo-Dye-Controller-Setup.exe")
            {
                Match from = Regex.Match(range ?? "", @"\Abytes=([0-9]+)-\z");
                int start = from.Success && path != "PrireZo-Dye-Controller-Setup.exe" ? int.Parse(from.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
                if (start > 0)
                {
                    response.StatusCode = 206;
                    response.Headers["Content-Range"] = "bytes " + start + "-" + (setup.Length - 1) + "/" + setup.Length;
                }
                body = new byte[setup.Length - start];
                Array.Copy(setup, start, body, 0, body.Length);
            }
            else
            {
                response.StatusCode = 404;
                body = new byte[0];
            }
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }
    }
}
