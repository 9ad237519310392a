/*
 * Checks theme loading: the theme shipped beside the assembly, the fallback when the configured
 * theme is gone, and how event tasks and schedules are read. Each folder test works in a fresh
 * directory made by Clock.NewFolder.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Horologram.Tests
{
    public class ThemeTests
    {
        [Fact]
        public void StartLoadsTheShippedThemeInZIndexOrder()
        {
            // Copies the shipped pendulum theme's config and images into the fresh folder, so Open
            // loads the real theme.
            var shipped = Path.Combine(Path.GetDirectoryName(typeof(Form1).Assembly.Location), "theme", "pendulum");
            Clock.NewFolder();
            Directory.CreateDirectory("theme/pendulum/images");
            File.Copy(Path.Combine(shipped, "config.xml"), "theme/pendulum/config.xml");
            foreach (var png in Directory.GetFiles(Path.Combine(shipped, "images")))
                File.Copy(png, "theme/pendulum/images/" + Path.GetFileName(png));

            var form = Clock.Open();

            // Sprites come out sorted by the z-index the shipped config gives them, along with its
            // 160x270 canvas.
            Assert.Equal(new[] { "pendulum", "image", "short_hand", "long_hand", "second_hand" }, form.spriteList.Select(s => s.type));
            Assert.Equal(160, form.canvasWidth);
            Assert.Equal(270, form.canvasHeight);
            Clock.Stop(form);
        }

        [Fact]
        public void MissingThemeFallsBackToTheFirstFolderWithAConfig()
        {
            Clock.NewFolder();
            Directory.CreateDirectory("theme/empty");
            Clock.Theme("other", "<itemset><item type=\"image\"><image>i.png</image></item></itemset>", 30, 40);
            // config.xml names a theme with no folder. The empty folder has no config.xml, so
            // other is the first usable folder.
            File.WriteAllText("config.xml", "<config><theme selectable=\"True\" name=\"gone\" /></config>");

            var form = Clock.Open();

            Assert.Equal("other", form.currentTheme);
            Assert.Single(form.spriteList);
            Assert.Equal(30, form.canvasWidth);
            Clock.Stop(form);
        }

        [Fact]
        public void EventTaskItemsAreKeptInZIndexOrder()
        {
            // The year 1999 condition only gives the event a schedule. The items are listed out of
            // z-index order so the sort can be tested.
            var form = Clock.Start("<itemset /><eventset><event><schedule><year>1999</year></schedule><taskset><task>" +
                "<item type=\"image\" z-index=\"5\"><image>i.png</image></item>" +
                "<item type=\"image\" z-index=\"2\"><image>i.png</image></item>" +
                "</task></taskset></event></eventset>");

            Assert.Equal(new[] { 2, 5 }, form.eventList[0].taskList[0].itemList.Select(s => s.zIndex));
            Clock.Stop(form);
        }

        [Fact]
        public void ScheduleReadsItsWeek()
        {
            var form = Clock.Start("<itemset /><eventset><event><schedule><week>1</week><hour>9</hour></schedule><taskset><task>" +
                "<item type=\"image\"><image>i.png</image></item></task></taskset></event></eventset>");

            // Conditions are kept as the raw text of their elements.
            Assert.Equal("1", form.eventList[0].weekCond);
            Assert.Equal("9", form.eventList[0].hourCond);
            Clock.Stop(form);
        }
    }
}
