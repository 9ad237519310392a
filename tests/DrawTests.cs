/*
 * Checks how sprites draw over time. Each test builds a clock form from theme XML and adds an
 * item. It then sets the sprite's startTime back by a chosen span, draws it onto a throwaway
 * bitmap and reads the angle, image, status or pixels. Moving startTime instead of waiting lets
 * one test reach any moment of an animation at once. The datetime test gives every key image its
 * own solid color, so reading the drawn bitmap back pixel by pixel shows which key landed where.
 * Every test ends with Clock.Stop on the form it started.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using Xunit;

namespace Horologram.Tests
{
    public class DrawTests
    {
        /// <summary>
        /// Starts an empty clock and supplies two 2x2 images, a.png and b.png, in different colors
        /// for items to name.
        /// </summary>
        static Form1 ClockWithImages()
        {
            var form = Clock.Start("<itemset />");
            Clock.Image("pendulum", "a.png", Color.Blue, 2, 2);
            Clock.Image("pendulum", "b.png", Color.Lime, 2, 2);
            return form;
        }

        /// <summary>
        /// Draws once onto a 60x60 bitmap that is then thrown away; only the sprite state the draw
        /// leaves behind is checked.
        /// </summary>
        static void Draw(Sprite sprite)
        {
            using (var bmp = new Bitmap(60, 60))
            using (var g = Graphics.FromImage(bmp))
                sprite.draw(g);
        }

        [Fact]
        public void HandsTakeTheAngleOfTheCurrentTime()
        {
            var form = Clock.Start("<itemset>" +
                "<item type=\"short_hand\"><image>i.png</image></item>" +
                "<item type=\"long_hand\"><image>i.png</image></item>" +
                "<item type=\"second_hand\"><image>i.png</image></item></itemset>");
            // The time is taken on both sides of the pump, so the test passes whichever second the
            // render loop saw, even if the clock ticks over in between.
            var before = DateTime.Now;
            Clock.Pump(150);
            var after = DateTime.Now;

            // 描画ループが描いた角度
            Func<DateTime, float[]> angles = t => new[] { t.Hour * 30 + t.Minute / 60f * 30, t.Minute * 6 + t.Second / 60f * 6, t.Second * 6f };
            var drawn = form.spriteList.Select(s => s.angle).ToArray();
            // The hour is not reduced mod 12. At 13:30:15 the short hand is 13*30 + 30/60*30 =
            // 405, the long hand is 30*6 + 15/60*6 = 181.5 and the second hand is 90.
            Assert.True(drawn.SequenceEqual(angles(before)) || drawn.SequenceEqual(angles(after)), string.Join(",", drawn));
            Clock.Stop(form);
        }

        [Theory]
        [InlineData("linear", 1, 20f)]
        [InlineData("swing", 1, 20f)]
        [InlineData("swing", -1, 0f)]
        public void PendulumSwingsWithinItsAmplitude(string easing, int direction, float expected)
        {
            var form = ClockWithImages();
            // With angle 10 and amp 10 the pendulum swings between 0 and 20. A quarter of the 4
            // second period puts it at one end: 20 for direction 1 and 0 for direction -1 with
            // swing, within the half-degree range.
            var sprite = Clock.Item(form, "<item type=\"pendulum\"><image>a.png</image><rotate angle=\"10\" amp=\"10\" period=\"4\" easing=\"" + easing + "\" direction=\"" + direction + "\" repeat=\"2\" /></item>");

            // 周期 4 秒の 1/4、振れ幅いっぱいのところ
            sprite.startTime = DateTime.Now.AddSeconds(-1);
            Draw(sprite);
            Assert.InRange(sprite.angle, expected - 0.5f, expected + 0.5f);
            Assert.Equal("busy", sprite.status);

            // repeat 周期を過ぎると止まる
            sprite.startTime = DateTime.Now.AddSeconds(-13);
            // Two repeats of the 4 second period end at 8 seconds, and 13 seconds in is past that;
            // status is read only after a second draw.
            Draw(sprite);
            Draw(sprite);
            Assert.Equal("stop", sprite.status);
            Clock.Stop(form);
        }

        [Theory]
        [InlineData("false")]
        [InlineData("true")]
        public void FrameSequenceShowsTheFrameOfTheElapsedTime(string remove)
        {
            var form = ClockWithImages();
            // At 2 fps each frame lasts 500 ms. Frame 0 is a.png, frames 1 and 2 are the blank,
            // frame 3 is b.png and frame 4 is the sleep, so one pass is 2500 ms and two repeats
            // end at 5000 ms.
            var sprite = Clock.Item(form, "<item type=\"image\"><sequence fps=\"2\" repeat=\"2\"><image>a.png</image><blank>2</blank>" +
                "<image>b.png</image><sleep>1</sleep></sequence><remove value=\"" + remove + "\" /></item>");
            var a = sprite.frameSequence[0].img;
            // Index 3 is b.png because the blank of 2 takes indexes 1 and 2.
            var b = sprite.frameSequence[3].img;
            // Each call backdates startTime by ms, draws, and returns the image the sprite then
            // shows.
            Func<double, Image> frameAt = ms => { sprite.startTime = DateTime.Now.AddMilliseconds(-ms); Draw(sprite); return sprite.img; };

            Assert.Same(a, frameAt(250));
            // 750 ms falls in frame 1, the blank, which shows no image.
            Assert.Null(frameAt(750));
            Assert.Same(b, frameAt(1750));
            // 2250 ms is frame 4, the sleep, which keeps b.png on screen.
            Assert.Same(b, frameAt(2250));
            // 2750 ms wraps to frame 0 of the second pass. With remove false, this a.png is also
            // what stays after the run ends, since it is the last image drawn before 5250 ms.
            Assert.Same(a, frameAt(2750));
            // 2 回繰り返した後は消えるか、最後の画像のまま
            Assert.Equal(remove == "true" ? null : a, frameAt(5250));
            Assert.Equal("stop", sprite.status);
            Clock.Stop(form);
        }

        [Fact]
        public void RotatingImageAdvancesStepDegreesAFrameAndStopsAfterItsTurns()
        {
            var form = ClockWithImages();
            // The sprite turns one step of 30 degrees every 500 ms. A full turn is 360/30 = 12
            // steps, so repeat 1 ends after 6000 ms.
            var sprite = Clock.Item(form, "<item type=\"image\"><image>a.png</image><rotate angle=\"5\" step=\"30\" fps=\"2\" repeat=\"1\" /></item>");

            sprite.startTime = DateTime.Now.AddMilliseconds(-1250);
            Draw(sprite);
            // 1250 ms is step 2, so the angle is 5 + 2 * 30 = 65.
            Assert.Equal(65f, sprite.angle);

            sprite.startTime = DateTime.Now.AddMilliseconds(-6250);
            Draw(sprite);
            // At 6250 ms one turn has been counted. The next draw sets the status to stop, with
            // the angle back at its start of 5.
            Assert.Equal(1, sprite.repeatCount);
            Draw(sprite);
            Assert.Equal("stop", sprite.status);
            Assert.Equal(5f, sprite.angle);
            Clock.Stop(form);
        }

        /// <summary>
        /// Digits sit at indexes 0 to 9, colon at 10, am and pm at 11 and 12, and the day suffixes
        /// at 13 to 16. Months start at 17 (jan) and weekdays at 29 (sun); the readout asserts
        /// index into this order.
        /// </summary>
        static readonly string[] Keys = "0 1 2 3 4 5 6 7 8 9 colon am pm st nd rd th jan feb mar apr may jun jul aug sep oct nov dec sun mon tue wed thu fri sat".Split(' ');

        static Color KeyColor(int i)
        {
            // Red rises by 6 with each index, so all 36 colors differ and a pixel maps back to
            // exactly one key. Alpha 255 keeps them apart from the transparent background.
            return Color.FromArgb(255, 10 + i * 6, 200 - i * 5, 50 + i * 3);
        }

        /// <summary>Draws a datetime item and reads back, row by row, each key it drew and where ("x:key").</summary>
        static List<string> DrawKeys(Sprite sprite, int rows)
        {
            var read = new List<string>();
            using (var bmp = new Bitmap(80, rows * 2))
            using (var g = Graphics.FromImage(bmp))
            {
                // Nearest-neighbor sampling keeps a scaled key image from blending into colors
                // that match no key.
                g.InterpolationMode = InterpolationMode.NearestNeighbor;
                sprite.draw(g);
                // Each readout row is two pixels tall, so only the top pixel row of each is
                // sampled.
                for (int y = 0; y < rows * 2; y += 2)
                {
                    var line = new List<string>();
                    for (int x = 0; x < bmp.Width; x++)
                    {
                        var c = bmp.GetPixel(x, y);
                        // Transparent pixels are the gaps between keys.
                        if (c.A == 0) continue;
                        // First throws if a pixel's color matches no key, so a stray color fails
                        // the test instead of being skipped.
                        line.Add(x + ":" + Keys[Enumerable.Range(0, Keys.Length).First(k => KeyColor(k).ToArgb() == c.ToArgb())]);
                        // Keys are two pixels wide, so the second column of the key just found is
                        // skipped.
                        x++;
                    }
                    read.Add(string.Join(" ", line));
                }
            }
            return read;
        }

        /// <summary>The keys laid out from x, two pixels wide each, space pixels apart.</summary>
        static string Expect(int x, IEnumerable<string> keys, int space = 0)
        {
            // For x = 1, keys "2","0" and space 3, this gives "1:2 6:0".
            return string.Join(" ", keys.Select((k, i) => (x + i * (2 + space)) + ":" + k));
        }

        static IEnumerable<string> Digits(string value)
        {
            return value.Select(c => c.ToString());
        }

        [Fact]
        public void DigitalReadoutsDrawTheKeysOfTheCurrentValue()
        {
            var form = ClockWithImages();
            // The item sits at x = 1, so every readout's own x is shifted by one in the expected
            // strings.
            var xml = "<item type=\"datetime\"><position x=\"1\" y=\"0\" /><imageset>";
            for (int i = 0; i < Keys.Length; i++)
            {
                // Key image i is a 2x2 square in KeyColor(i), named in the imageset by its key.
                Clock.Image("pendulum", "k" + i + ".png", KeyColor(i), 2, 2);
                xml += "<image rel=\"" + Keys[i] + "\">k" + i + ".png</image>";
            }
            xml += "</imageset>";
            var rels = new[] {
                "year", "month format='month-name'", "month format='zero-suppress'", "month", "day format='suffix'",
                "hour format='24-hours' align='right'", "hour format='zero-suppress' align='center'", "minute",
                "second format='zero-suppress'", "week", "suffix", "ampm", "colon", "colon blink='true'" };
            for (int i = 0; i < rels.Length; i++)
            {
                var name = rels[i].Split(' ')[0];
                // Hours are placed at x = 40 so right and center alignment have room to the left.
                // Each readout gets its own two-pixel row at y = i*2.
                var x = name == "hour" ? 40 : 0;
                xml += "<" + rels[i] + "><position x='" + x + "' y='" + i * 2 + "' />" + (name == "minute" ? "<spacing horizontal='3' />" : "") + "</" + name + ">";
            }
            var sprite = Clock.Item(form, xml + "</item>");

            // Drawing between 100 and 400 ms into a second keeps the second from rolling over
            // before now is read. It also lands in the half of the second where the blinking colon
            // shows.
            Clock.PumpUntil(() => DateTime.Now.Millisecond > 100 && DateTime.Now.Millisecond < 400);
            var now = DateTime.Now;
            var read = DrawKeys(sprite, rels.Length);
            var hour12 = now.ToString("%h");
            var suffix = DigitItem.getSuffix(now.Day);

            Assert.Equal(Expect(1, Digits(now.Year.ToString())), read[0]);
            // Keys[17] is jan, so 16 + Month picks the month name.
            Assert.Equal("1:" + Keys[16 + now.Month], read[1]);
            Assert.Equal(Expect(1, Digits(now.Month.ToString())), read[2]);
            Assert.Equal(Expect(1, Digits(now.Month.ToString("D2"))), read[3]);
            Assert.Equal(Expect(1, Digits(now.Day.ToString("D2")).Concat(new[] { suffix })), read[4]);
            // Right-aligned at 41, two digits of two pixels each start at 41 - 4 = 37.
            Assert.Equal(Expect(41 - 4, Digits(now.ToString("HH"))), read[5]);
            // Centered on 41, one digit starts at 40 and two start at 39.
            Assert.Equal(Expect(41 - hour12.Length, Digits(hour12)), read[6]);
            Assert.Equal(Expect(1, Digits(now.Minute.ToString("D2")), 3), read[7]);
            Assert.Equal(Expect(1, Digits(now.Second.ToString())), read[8]);
            // Keys[29] is sun, and DayOfWeek counts Sunday as 0.
            Assert.Equal("1:" + Keys[29 + (int)now.DayOfWeek], read[9]);
            Assert.Equal("1:" + suffix, read[10]);
            Assert.Equal("1:" + (now.Hour < 12 ? "am" : "pm"), read[11]);
            Assert.Equal("1:colon", read[12]);
            Assert.Equal("1:colon", read[13]);

            // 点滅するコロンは 1 秒の後半に消える
            Clock.PumpUntil(() => DateTime.Now.Millisecond > 600 && DateTime.Now.Millisecond < 900);
            read = DrawKeys(sprite, rels.Length);
            Assert.Equal("1:colon", read[12]);
            Assert.Equal("", read[13]);
            Clock.Stop(form);
        }
    }
}
