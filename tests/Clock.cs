using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Horologram;
using Xunit;

// Form1 reads theme/ and config.xml from the working directory, so these tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Horologram.Tests
{
    /// <summary>
    /// A working folder of its own with small themes written into it, and the clock started there.
    /// </summary>
    public static class Clock
    {
        public static void NewFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "horologram-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Directory.SetCurrentDirectory(dir);
        }

        /// <summary>Writes theme/NAME/config.xml with its size, an icon and the given body.</summary>
        public static void Theme(string name, string body, int width = 20, int height = 20)
        {
            Directory.CreateDirectory("theme/" + name + "/images");
            Image(name, "i.png", Color.Red, 4, 4);
            File.WriteAllText("theme/" + name + "/config.xml",
                "<theme><size width=\"" + width + "\" height=\"" + height + "\" /><icon>i.png</icon>" + body + "</theme>");
        }

        public static void Image(string theme, string file, Color color, int width, int height)
        {
            using (var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bmp)) g.Clear(color);
                bmp.Save("theme/" + theme + "/images/" + file, ImageFormat.Png);
            }
        }

        /// <summary>A new folder whose theme "pendulum" holds the body; the clock is started and shown there.</summary>
        public static Form1 Start(string body, int width = 20, int height = 20)
        {
            NewFolder();
            Theme("pendulum", body, width, height);
            return Open();
        }

        public static Form1 Open()
        {
            var form = new Form1();
            form.Show();
            Pump(100);
            return form;
        }

        /// <summary>
        /// Closes the window; the render loop runs for as long as its process, so an empty sprite
        /// list ends it here, where it would otherwise hold a pool thread for the rest of the tests.
        /// </summary>
        public static void Stop(Form1 form)
        {
            form.spriteList = null;
            Pump(50);
            form.Dispose();
        }

        /// <summary>Runs the window messages, so that the render loop's Invoke calls go through.</summary>
        public static void Pump(int ms)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        public static bool PumpUntil(Func<bool> done, int ms = 3000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!done() && DateTime.Now < end) Pump(10);
            return done();
        }

        /// <summary>Parses one itemset element through the clock's own parser, against its current theme.</summary>
        public static Sprite Item(Form1 form, string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return form.xmlParser.parseItem(doc.DocumentElement);
        }
    }
}
