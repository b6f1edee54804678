using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using PrireZo.Desktop;
using Xunit;

public class TrayTests
{
    [Fact]
    public void CommandFormActsThroughTheGatewayAndFailsOnARefusedKey()
    {
        string keyPath = Path.Combine(Programs.Root, "Data", "control.key");
        using (Programs.Server gateway = new Programs.Server("Gateway.exe", ""))
        {
            // Exit 0 alone does not prove the command arrived. The gateway prints "accepted
            // disconnect" only after the control header has matched its key.
            Assert.Equal(0, Programs.Exe("DyeTray.exe", "--disconnect").Code);
            Assert.Contains("accepted disconnect", gateway.Printed);
            string key = File.ReadAllText(keyPath);
            try
            {
                // The gateway read its key once at start, so DyeTray now sends a different key
                // from this file and gets 403. The finally block writes the old key back, so later
                // runs match again.
                File.WriteAllText(keyPath, "refused");
                Assert.Equal(1, Programs.Exe("DyeTray.exe", "--connect").Code);
            }
            finally { File.WriteAllText(keyPath, key); }
        }
    }

    [Fact]
    public void PlainStartHonoursTheStartAtLoginPreference()
    {
        // Saves the user's current choice and puts it back afterwards. With start-at-login off, a
        // plain start must still exit 0.
        bool saved = TrayOptions.StartupEnabled("Dyeing");
        TrayOptions.SaveStartup("Dyeing", false);
        try { Assert.Equal(0, Programs.Exe("DyeTray.exe", "").Code); }
        finally { TrayOptions.SaveStartup("Dyeing", saved); }
    }

    /// <summary>
    /// Polls the status as the tray does and makes its text from the answer as the tray's update
    /// callback does.
    /// </summary>
    private static string Status()
    {
        string body = null;
        bool done = false;
        // The callback receives the answer body, or null when there is none, and marks the poll
        // done.
        using (ContextMenuStrip menu = new ContextMenuStrip())
        using (TrayStatusPoller poller = new TrayStatusPoller(menu, "http://127.0.0.1:8878/api/tray/status", delegate(string value) { body = value; done = true; }))
        {
            poller.Refresh();
            // Pumps Windows Forms messages every 20 ms for up to ten seconds until the callback
            // has run. If it never runs, Assert.True(done) fails.
            for (Stopwatch clock = Stopwatch.StartNew(); !done && clock.Elapsed.TotalSeconds < 10; Thread.Sleep(20)) Application.DoEvents();
        }
        Assert.True(done);
        if (body == null) return TrayOptions.Status(false, "unknown");
        Dictionary<string, object> status = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);
        // Local counts as active only when schema, product and local all match, and cloud is
        // passed through as given. For example, a gateway started with --cloud pending gives
        // "Lokal aktif · Cloud menunggu".
        return TrayOptions.Status((string)status["schema"] == "prirezo.tray.status.v1" && (string)status["product"] == "dyeing" && (string)status["local"] == "active", (string)status["cloud"]);
    }

    [Fact]
    public void StatusTextComesFromTheGatewayAnswerOrItsAbsence()
    {
        using (new Programs.Server("Gateway.exe", "--cloud pending")) Assert.Equal("Lokal aktif · Cloud menunggu", Status());
        // The gateway has been disposed by now, so nothing answers. A null body leads to "Lokal
        // tidak merespons".
        Assert.Equal("Lokal tidak merespons", Status());
    }

    [Fact]
    public void StartupItemRestoresItsCheckAfterAFailedWrite()
    {
        Exception seen = null;
        // The getter reports checked and the setter always throws. The click must put the check
        // back and hand the exception to the error callback.
        ToolStripMenuItem item = TrayOptions.StartupItem(() => true, value => { throw new UnauthorizedAccessException(); }, error => seen = error);
        item.PerformClick();
        Assert.True(item.Checked);
        Assert.IsType<UnauthorizedAccessException>(seen);
    }

    [Fact]
    public void MenuThemeIsReadAgainEachTimeTheMenuOpens()
    {
        string preferences = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrireZo", "Station", "preferences.json");
        Directory.CreateDirectory(Path.GetDirectoryName(preferences));
        File.WriteAllText(preferences, "{\"Theme\": \"light\"}");
        using (ContextMenuStrip menu = new ContextMenuStrip())
        {
            TrayStyle.Apply(menu);
            Assert.Equal(Color.White, menu.BackColor);
            File.WriteAllText(preferences, "{\"Theme\": \"dark\"}");
            // Showing the menu must read preferences.json again. Changing the file to dark then
            // gives RGB(20, 35, 48), where light gave white.
            menu.Show(0, 0);
            Assert.Equal(Color.FromArgb(20, 35, 48), menu.BackColor);
        }
    }

    [Fact]
    public void TrayHandsOverToTheActiveVersionAndLeaves()
    {
        string app = Path.Combine(Programs.Root, "Versions", "9.9.9");
        Directory.CreateDirectory(app);
        File.Copy(Path.Combine(Programs.Bin, "DyeTray.exe"), Path.Combine(app, "DyeTray.exe"), true);
        // Points active.json at version 9.9.9, which holds a copy of DyeTray. A tray started with
        // --show-tray must exit within a minute.
        File.WriteAllText(Path.Combine(Programs.Root, "active.json"), new JavaScriptSerializer().Serialize(new { version = "9.9.9", app = app }));
        using (Process tray = Programs.Start("mono", Programs.InBin("DyeTray.exe", "--show-tray")))
        {
            bool left = tray.WaitForExit(60000);
            // pkill finds the tray that was handed the icon, and ends it.
            int handedOver = Programs.Run("pkill", "-f " + Path.Combine(app, "DyeTray.exe")).Code;
            // Ends a tray that did not leave, so no stray process outlives the test.
            if (!left) tray.Kill();
            Assert.True(left);
            Assert.Equal(0, handedOver);
        }
    }
}
