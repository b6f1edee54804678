// Stand-in for the plant's local gateway service on 127.0.0.1:8878, which commands the dyeing
// machines and is not part of this project. It answers only the routes that DyeTray and the
// updater call, and prints each accepted action.
// Start: mono bin/Gateway.exe [--cloud connected|pending|partial|unknown] [--busy]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

internal static class Gateway
{
    private static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrireZoDyeController");
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    private static int Main(string[] args)
    {
        string cloud = "connected";
        bool busy = false;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--cloud" && i + 1 < args.Length) cloud = args[++i];
            else if (args[i] == "--busy") busy = true;
            else { Console.Error.WriteLine("usage: Gateway.exe [--cloud connected|pending|partial|unknown] [--busy]"); return 2; }
        }
        // The real service owns the key and reads it at start; the stand-in makes one when it is missing.
        Directory.CreateDirectory(Path.Combine(Root, "Data"));
        string keyPath = Path.Combine(Root, "Data\\control.key");
        if (!File.Exists(keyPath)) File.WriteAllText(keyPath, Guid.NewGuid().ToString("N"));
        string key = File.ReadAllText(keyPath).Trim();
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:8878/");
        listener.Prefixes.Add("http://localhost:8878/");
        listener.Start();
        Console.WriteLine("Gateway stand-in listening on http://127.0.0.1:8878/");
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            HttpListenerRequest request = context.Request;
            string route = request.HttpMethod + " " + request.Url.AbsolutePath;
            object answer = new Dictionary<string, object>();
            int status = 200;
            if (route.StartsWith("POST /api/internal/") && request.Headers["X-PrireZo-Control"] != key) status = 403;
            else if (route == "GET /api/session") context.Response.Headers["X-PrireZo-Dye-Gateway"] = "1";
            else if (route == "GET /api/tray/status") answer = new { schema = "prirezo.tray.status.v1", product = "dyeing", local = "active", cloud = cloud };
            else if (route == "POST /api/internal/connect" || route == "POST /api/internal/disconnect" || route == "POST /api/internal/reconnect" || route == "POST /api/internal/update-prepare" || route == "POST /api/internal/update-cancel") { }
            else if (route == "POST /api/internal/update-status") answer = busy ? (object)new { eligible = false, reasons = new[] { "Mesin sedang menjalankan batch." } } : new { eligible = true };
            else if (route == "POST /api/internal/update-health") answer = new { version = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Root, "active.json")))["version"] };
            else if (route == "GET /") answer = null;
            else status = 404;
            if (status == 200 && request.HttpMethod == "POST") Console.WriteLine("accepted " + request.Url.AbsolutePath.Substring("/api/internal/".Length));
            context.Response.StatusCode = status;
            context.Response.ContentType = answer == null ? "text/html; charset=utf-8" : "application/json";
            byte[] body = Encoding.UTF8.GetBytes(answer == null ? "<!DOCTYPE html><title>PrireZo Dye</title><h1>Dashboard: " + WebUtility.HtmlEncode(request.QueryString["view"] ?? "machines") + "</h1>" : Json.Serialize(answer));
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
