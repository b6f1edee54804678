// Stand-in for the real installer, served as PrireZo-Dye-Controller-Setup.exe by the release-server
// stand-in, since the real installer can't be had. Run by the updater with --apply from the folder
// Root\Updates\<version>-<16 hash characters>, it copies the folder named by "app" in Root's
// active.json to Root\Versions\<version> and makes that the active version.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

internal static class Setup
{
    private static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrireZoDyeController");

    private static int Main(string[] args)
    {
        if (args.Length != 1 || args[0] != "--apply") return 2;
        try
        {
            string folder = Path.GetFileName(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory));
            string version = folder.Substring(0, folder.LastIndexOf('-'));
            JavaScriptSerializer json = new JavaScriptSerializer();
            string active = Path.Combine(Root, "active.json");
            Dictionary<string, object> meta = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(active));
            string from = Path.GetFullPath((string)meta["app"]);
            string to = Path.Combine(Root, "Versions", version);
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = to + file.Substring(from.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
            meta["version"] = version;
            meta["app"] = to;
            File.WriteAllText(active, json.Serialize(meta));
            Console.WriteLine("Installed " + version + " in " + to);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
