/*
 * Turns a file of JSON lines, one sample per line, into one 1280×720 image per sample. Each image
 * shows header text, a drawn machine schematic, the current temperature, 18 input LEDs and a
 * temperature trend of every sample read so far. Images are written to stdout as back-to-back BMP
 * files, or as numbered JPEGs when a directory is given. The temperature and time lists grow
 * across the loop, so each frame's trend includes every earlier sample.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Web.Script.Serialization;

internal class RecordingFrame
{
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    /// <summary>
    /// Returns "—" when the key is absent or its value is null, so missing text fields never throw;
    /// otherwise the value is rendered with Convert.ToString.
    /// </summary>
    private static string Field(Dictionary<string, object> d, string key)
    {
        object v;
        if (!d.TryGetValue(key, out v) || v == null) return "—";
        return Convert.ToString(v);
    }

    /// <summary>
    /// Draws into a fixed box 70 pixels high whose width defaults to 1180; text that does not fit
    /// is clipped by the box.
    /// </summary>
    private static void Text(Graphics g, string value, float x, float y, float size, Color color, float width = 1180)
    {
        using (var font = new Font("Segoe UI", size))
        using (var brush = new SolidBrush(color))
            g.DrawString(value, font, brush, new RectangleF(x, y, width, 70));
    }

    private static int Main(string[] args)
    {
        try
        {
            var temperatures = new List<float?>();
            var times = new List<double>();
            var stdout = Console.OpenStandardOutput();
            int frame = 0;

            // Optional second argument is an output directory: one numbered
            // JPEG per sample line. Without it, raw BMP frames go to stdout.
            if (args.Length > 1) Directory.CreateDirectory(args[1]);

            // An empty input file produces no frames and still returns 0.
            foreach (var line in File.ReadLines(args[0]))
            {
                var d = Json.Deserialize<Dictionary<string, object>>(line);
                // Unlike Field, direct indexing throws if the "temperature" or "at" key is absent,
                // which ends the run with exit code 1.
                float? temperature = d["temperature"] == null ? (float?)null : Convert.ToSingle(d["temperature"]);
                // A null temperature is kept as a list entry so its time still counts, and it
                // later breaks the trend line.
                temperatures.Add(temperature);
                times.Add(Convert.ToDouble(d["at"]));

                using (var bitmap = new Bitmap(1280, 720))
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.Clear(Color.FromArgb(10, 26, 38));
                    var accent = Color.FromArgb(76, 211, 197);
                    var muted = Color.FromArgb(155, 185, 201);
                    Text(g, "PRIREZO  /  DYE CONTROLLER", 40, 24, 16, accent);
                    Text(g, Field(d, "machine"), 40, 62, 27, Color.White);
                    Text(g, "Batch " + Field(d, "batch") + "  ·  " + Field(d, "time"), 40, 108, 14, muted);

                    using (var schematic = new Pen(muted, 3))
                    using (var dye = new SolidBrush(Color.FromArgb(24, 57, 74)))
                    {
                        g.FillRectangle(dye, 190, 205, 670, 150); g.DrawRectangle(schematic, 190, 205, 670, 150);
                        g.DrawEllipse(schematic, 790, 205, 140, 150);
                        g.DrawArc(schematic, 120, 205, 140, 150, 90, 180);
                        g.DrawLine(schematic, 185, 355, 185, 410); g.DrawLine(schematic, 185, 410, 950, 410);
                        g.DrawLine(schematic, 950, 410, 950, 275); g.DrawLine(schematic, 950, 275, 930, 275);
                        g.DrawEllipse(schematic, 590, 386, 48, 48);
                        g.DrawLine(schematic, 790, 205, 790, 178); g.DrawLine(schematic, 790, 178, 990, 178);
                        g.DrawRectangle(schematic, 35, 245, 90, 95); g.DrawLine(schematic, 80, 340, 80, 410); g.DrawLine(schematic, 80, 410, 185, 410);
                    }
                    Text(g, "JET DYEING · VISUAL REKAMAN", 250, 230, 16, muted);
                    Text(g, temperature.HasValue ? temperature.Value.ToString("0.0") + " °C" : "Suhu belum valid", 280, 270, 30, accent);
                    Text(g, "AI1 " + Field(d, "ma") + " mA  ·  " + Field(d, "quality"), 250, 325, 13, muted);

                    var inputs = (System.Collections.IList)d["inputs"];
                    for (int i = 0; i < 18; i++)
                    {
                        int x = 1010 + (i % 3) * 80, y = 210 + (i / 3) * 38;
                        // Reads exactly 18 entries, so a shorter "inputs" list throws; a null
                        // entry is treated as off, the same as false.
                        bool? on = inputs[i] == null ? (bool?)null : Convert.ToBoolean(inputs[i]);
                        using (var led = new SolidBrush(on == true ? accent : Color.FromArgb(65, 84, 96))) g.FillEllipse(led, x, y, 12, 12);
                        Text(g, "IN" + (i + 1), x + 16, y - 6, 10, muted, 66);
                    }

                    Text(g, "TREN TEMPERATUR · celah berarti data belum valid", 40, 450, 13, muted);
                    using (var grid = new Pen(Color.FromArgb(40, 64, 80)))
                        for (int div = 0; div <= 4; div++) { int gy = 510 + div * 32; g.DrawLine(grid, 80, gy, 1210, gy); Text(g, (200 - div * 50).ToString(), 40, gy - 9, 9, muted, 35); }

                    using (var pen = new Pen(accent, 2))
                    {
                        PointF? last = null;
                        for (int i = 0; i < temperatures.Count; i++)
                        {
                            if (!temperatures[i].HasValue) { last = null; continue; }
                            // A jump of more than 30 in "at" between neighbouring samples also
                            // starts a new segment.
                            if (i > 0 && times[i] - times[i - 1] > 30.0) last = null;
                            // x spreads the first-to-latest time span over 1130 pixels, clamped so
                            // a zero span cannot divide by zero; the scale shifts every frame as
                            // the span grows. y clamps to 0–200, so 100 maps to 638 − 64 = 574,
                            // the "100" grid line.
                            var p = new PointF(80 + (float)((times[i] - times[0]) / Math.Max(1.0, times[times.Count - 1] - times[0])) * 1130, 638 - Math.Max(0, Math.Min(200, temperatures[i].Value)) * 128 / 200);
                            // A point with no connected predecessor is drawn as a 2-pixel dot, so
                            // isolated valid samples stay visible.
                            if (last.HasValue) g.DrawLine(pen, last.Value, p); else g.DrawEllipse(pen, p.X - 1, p.Y - 1, 2, 2);
                            last = p;
                        }
                    }
                    Text(g, "REKAMAN VISUAL + DATA · 1 frame / sampel tersimpan · bukan kamera mesin", 40, 675, 11, muted);
                    if (args.Length > 1)
                        // Visual recording: numbered JPEG per sample line.
                        bitmap.Save(Path.Combine(args[1], (frame++).ToString("D5") + ".jpg"), ImageFormat.Jpeg);
                    else
                        using (var encoded = new MemoryStream()) { bitmap.Save(encoded, ImageFormat.Bmp); encoded.WriteTo(stdout); }
                }
            }

            return 0;
        }
        catch (Exception ex)
        {
            // Any failure, including a missing input path, bad JSON or a missing key, prints only
            // the exception type and message and returns 1.
            Console.Error.WriteLine(ex.GetType().Name + ": " + ex.Message);
            return 1;
        }
    }
}
