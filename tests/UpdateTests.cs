using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using Xunit;

public class UpdateTests
{
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    // UpdateRelease reads its origin once, before the first test that downloads in this process.
    static UpdateTests() { Environment.SetEnvironmentVariable("PRIREZO_UPDATE_ORIGIN", Programs.ReleaseOrigin); }

    private static Programs.Server ReleaseServer(string version)
    {
        // Taking the port from ReleaseOrigin keeps the server on the same origin the updater was
        // given.
        return new Programs.Server("ReleaseServer.exe", "--port " + new Uri(Programs.ReleaseOrigin).Port + " --version " + version);
    }

    [Fact]
    public void ManualCheckInstallsANewerRelease()
    {
        string app = Path.Combine(Programs.Root, "Versions", "1.0.0"), updates = Path.Combine(Programs.Root, "Updates");
        // Clears earlier downloads so this run starts without any.
        if (Directory.Exists(updates)) Directory.Delete(updates, true);
        Directory.CreateDirectory(app);
        File.WriteAllText(Path.Combine(app, "app.txt"), "1.0.0");
        File.WriteAllText(Path.Combine(Programs.Root, "active.json"), Json.Serialize(new { version = "1.0.0", app = app }));
        using (new Programs.Server("Gateway.exe", ""))
        using (ReleaseServer("1.1.0"))
            Assert.Equal(0, Programs.Exe("PrireZo-Dye-Controller-Update.exe", "--manual").Code);
        // After --manual, the state file must say updated, active.json must name 1.1.0, and the
        // new version folder must hold app.txt.
        Assert.Equal("updated", Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Programs.Root, "Data", "update-state.json")))["state"]);
        Assert.Equal("1.1.0", Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Programs.Root, "active.json")))["version"]);
        Assert.True(File.Exists(Path.Combine(Programs.Root, "Versions", "1.1.0", "app.txt")));
    }

    [Fact]
    public void ParseRefusesWhatTheSignaturesOrTheWindowDoNotAllow()
    {
        string index;
        using (ReleaseServer("1.1.0")) index = new WebClient().DownloadString(Programs.ReleaseOrigin + "dye-controller-update.json");
        Assert.Equal("1.1.0", UpdateRelease.Parse(index).VersionText);
        long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        Func<string, object, string> changed = (key, value) => { Dictionary<string, object> fields = Json.Deserialize<Dictionary<string, object>>(index); fields[key] = value; return Json.Serialize(fields); };
        Func<string, string> refusal = text => Assert.Throws<InvalidDataException>(() => UpdateRelease.Parse(text)).Message;
        // A changed version no longer matches the v1 signature, which is checked first.
        Assert.Equal("Tanda tangan pembaruan tidak valid.", refusal(changed("version", "9.0.0")));
        Assert.Equal("Metadata kedaluwarsa atau tidak sesuai dengan skema aplikasi.", refusal(changed("expires_at", now - 1)));
        // Expiry is left alone, but an issue time 90 days old is still refused, so the window
        // check also limits how old issued_at may be.
        Assert.Equal("Metadata kedaluwarsa atau tidak sesuai dengan skema aplikasi.", refusal(changed("issued_at", now - 90 * 86400)));
        // An expiry inside the window passes the window check but was never signed, so
        // signature_v2 fails. Together with the line above, this shows the window is checked
        // before the v2 signature.
        Assert.Equal("Tanda tangan metadata tidak valid.", refusal(changed("expires_at", now + 86400)));
    }

    [Fact]
    public void DownloadResumesAPartialFileWithARangeRequest()
    {
        byte[] setup = File.ReadAllBytes(Path.Combine(Programs.Bin, "Setup.exe"));
        using (Programs.Server server = ReleaseServer("1.1.0"))
        {
            UpdateRelease release = UpdateRelease.Parse(new WebClient().DownloadString(Programs.ReleaseOrigin + "dye-controller-update.json"));
            MemoryStream part = new MemoryStream();
            // The first 2000 bytes are already in the stream. The download must ask for
            // bytes=2000- and append only the rest, ending byte-identical to Setup.exe.
            part.Write(setup, 0, 2000);
            release.DownloadResumable(part, percent => { });
            Assert.Equal(setup, part.ToArray());
            Assert.Contains("Range: bytes=2000-", server.Printed);
        }
    }
}
