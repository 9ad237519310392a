/*
 * Drives the form through its context menu, mouse handlers and close. Covered are scale,
 * always-on-top, the sound and dialog toggles, theme switching, window dragging, and saving
 * settings to config.xml for the next Open to read back. Menus are found by their displayed text,
 * and protected mouse handlers are reached through reflection on Control.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Horologram.Tests
{
    public class FormTests
    {
        static ToolStripMenuItem Menu(Form1 form, string text)
        {
            // First throws if no top-level entry has this text, so a renamed menu fails here.
            return form.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text == text);
        }

        static ToolStripMenuItem Entry(ToolStripMenuItem menu, string text)
        {
            return menu.DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text == text);
        }

        [Fact]
        public void SoundDoesNotPlayWhileTheSoundMenuIsOff()
        {
            var form = Clock.Start("<itemset />");
            var sprite = Clock.Item(form, "<item type=\"sound\"><sound>none.wav</sound></item>");

            // Sound is turned off before the sound item is drawn, so the draw and the pump that
            // follows must leave it idle with no play counted.
            Menu(form, "音声").PerformClick();
            using (var bmp = new Bitmap(4, 4))
            using (var g = Graphics.FromImage(bmp))
                sprite.draw(g);
            Clock.Pump(200);

            Assert.Equal("idle", sprite.status);
            Assert.Equal(0, sprite.repeatCount);
            Clock.Stop(form);
        }

        [Fact]
        public void ContextMenuSetsScaleTogglesAndLoadsThemes()
        {
            // Each theme gets a folder in a fresh working directory; other declares a 30x40 canvas
            // and one item.
            Clock.NewFolder();
            Clock.Theme("pendulum", "<itemset />");
            Clock.Theme("other", "<itemset><item><image>i.png</image></item></itemset>", 30, 40);
            var form = Clock.Open();

            Entry(Menu(form, "サイズ"), "75%").PerformClick();
            Assert.Equal(0.75, form.scale);
            // Picking a size leaves only that size checked.
            Assert.Equal(new[] { "75%" }, Menu(form, "サイズ").DropDownItems.OfType<ToolStripMenuItem>().Where(i => i.Checked).Select(i => i.Text));

            var topMost = Menu(form, "常に最前面に表示");
            topMost.PerformClick();
            // Always-on-top applies to the message dialog as well as the form.
            Assert.True(form.TopMost && form.mDialog.TopMost && topMost.Checked);
            var sound = Menu(form, "音声");
            sound.PerformClick();
            Assert.False(form.soundEnabled || sound.Checked);
            var dialog = Menu(form, "ダイアログ");
            // Two clicks check that the dialog entry toggles back on, not just off.
            dialog.PerformClick();
            Assert.False(form.dialogEnabled || dialog.Checked);
            dialog.PerformClick();
            Assert.True(form.dialogEnabled && dialog.Checked);

            Entry(Menu(form, "テーマ"), "other").PerformClick();
            Assert.Equal("other", form.currentTheme);
            Assert.Equal(40, form.canvasHeight);
            Assert.Single(form.spriteList);
            Assert.True(Entry(Menu(form, "テーマ"), "other").Checked);
            Clock.Stop(form);
        }

        [Fact]
        public void SwitchingThemesKeepsTheClockRunning()
        {
            var hands = "<itemset>" + string.Concat(Enumerable.Repeat("<item type=\"second_hand\"><image>i.png</image></item>", 30)) + "</itemset>";
            Clock.NewFolder();
            Clock.Theme("pendulum", hands);
            Clock.Theme("other", hands);
            var form = Clock.Open();

            for (int n = 0; n < 40; n++)
            {
                Entry(Menu(form, "テーマ"), n % 2 == 0 ? "other" : "pendulum").PerformClick();
                Clock.Pump(30);
                // No drawn second hand takes the angle -1, so a changed angle shows the render
                // loop drew again after the switch. Each of the 40 alternating switches gets 500
                // ms to show it.
                form.spriteList[0].angle = -1;
                Assert.True(Clock.PumpUntil(() => form.spriteList[0].angle != -1, 500), "the render loop stopped after " + n + " switches");
            }
            Clock.Stop(form);
        }

        [Fact]
        public void LeftDragMovesTheWindowByTheSame()
        {
            var form = Clock.Start("<itemset />");
            Clock.Pump(200);
            var start = form.Location;

            // A mouse down at (5,6) and a move to (35,46) make a drag of (30,40), and the window's
            // location must follow by the same amount.
            typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 6, 0) });
            typeof(Control).GetMethod("OnMouseMove", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { new MouseEventArgs(MouseButtons.Left, 0, 35, 46, 0) });
            Clock.Pump(200);

            Assert.Equal(new Point(start.X + 30, start.Y + 40), form.Location);
            Clock.Stop(form);
        }

        [Fact]
        public void ClosedClockSavesItsSettingsForTheNextStart()
        {
            var form = Clock.Start("<itemset />");
            Clock.Theme("other", "<itemset />");
            form.Location = new Point(123, 45);
            form.TopMost = true;
            form.scale = 0.5;
            form.soundEnabled = false;
            form.dialogEnabled = false;
            form.themeSelectable = false;
            form.currentTheme = "other";
            // Closing writes config.xml to the working directory, and Open then starts a new form
            // that reads it.
            form.Close();
            Assert.True(File.Exists("config.xml"));

            var next = Clock.Open();
            Assert.Equal(new Point(123, 45), next.Location);
            Assert.True(next.TopMost);
            Assert.Equal(0.5, next.scale);
            Assert.False(next.soundEnabled || next.dialogEnabled || next.themeSelectable);
            Assert.Equal("other", next.currentTheme);
            Clock.Stop(form);
            Clock.Stop(next);
        }
    }
}
