/*
 * Draws one date or time field of a sprite as a row of images, looked up by string key in the
 * parent sprite's imageSet. draw picks a per-field method from rel. That method reads the current
 * time and turns it into keys: one per digit, or a name such as "jan", "mon", "colon", "am" or an
 * ordinal suffix. It then passes the keys to drawString, which measures them, shifts the start
 * point by align and draws them in order. Entries in format such as "zero-suppress", "month-name",
 * "suffix" and "24-hours" choose the text form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Drawing2D;

namespace Horologram {
    public class DigitItem
    {
        /// <summary>
        /// Chooses the draw method in draw; a value matching no case draws nothing.
        /// </summary>
        public string rel;

        /// <summary>
        /// "right" makes x the right edge of the row and "center" its middle; any other value draws
        /// from x like "left".
        /// </summary>
        public string align = "left";
        /// <summary>
        /// Only drawColon reads this.
        /// </summary>
        public bool blink = false;

        /// <summary>
        /// Offsets from the parent sprite's x and y, added on every draw, so moving the sprite
        /// moves the item.
        /// </summary>
        public int x;
        public int y;

        /// <summary>
        /// hSpace is added between neighbouring images; vSpace moves each following image down, so
        /// a nonzero value gives a slanted row.
        /// </summary>
        public int hSpace;
        public int vSpace;

        public Sprite parentSprite;

        /// <summary>
        /// Read only with Contains, so order and repeats do not matter.
        /// </summary>
        public List<string> format = new List<string>(); 

        public Dictionary<string, Image> imageset = new Dictionary<string, Image>();

        public DigitItem(Sprite parent,string rel)
        {
            parentSprite = parent;
            this.rel = rel;
        }

        /// <summary>
        /// Called once per frame; each field method reads DateTime.Now itself, so the value drawn
        /// is the time of that frame.
        /// </summary>
        internal void draw(Graphics g)
        {
            switch (rel)
            {
                case "year":
                    drawYear(g);
                    break;
                case "month":
                    drawMonth(g);
                    break;
                case "day":
                    drawDay(g);
                    break;
                case "hour":
                    drawHour(g);
                    break;
                case "minute":
                    drawMinute(g);
                    break;
                case "second":
                    drawSecond(g);
                    break;
                case "colon":
                    drawColon(g);
                    break;
                case "week":
                    drawWeek(g);
                    break;
                case "suffix":
                    drawSuffix(g);
                    break;
                case "ampm":
                    drawAmPm(g);
                    break;
                default:
                    break;
            }
        }

        private void drawString(Graphics g, string key)
        {
            var strings = new List<string>();
            strings.Add(key);
            drawString(g, strings);
        }

        /// <summary>
        /// Works in two passes over the same keys: first it sums the width, then it draws from a
        /// start x moved by align. Keys with no entry in imageSet add no image width and draw
        /// nothing. Example: keys "1","2" with images 10 and 12 wide and hSpace 2 give w = 10 + 2 +
        /// 12 = 24; "right" moves x back 24 and "center" moves it back 12.
        /// </summary>
        private void drawString(Graphics g ,List<string> strings)
        {
                int x = this.parentSprite.x + this.x;
                int y = this.parentSprite.y + this.y;
                int w = 0, h = 0;

                for (int i = 0; i < strings.Count; i++)
                {
                    var key = strings[i];
                    if (this.parentSprite.imageSet.ContainsKey(key))
                    {
                        var img = this.parentSprite.imageSet[key];
                        w += img.Width;
                        // Spacing goes only between images, not after the last one.
                        if (i + 1 < strings.Count)
                        {
                            w += this.hSpace;
                            h += this.vSpace;
                        }
                    }
                }

                switch (align)
				{
					case "left":
                        break;
					case "right":
                        x -= w;
                        break;
					case "center":
                        // Integer division: an odd width such as 25 moves x back 12.
                        x -= w / 2;
                        break;
                 }

                // Each image is drawn at its own pixel size, so digits of different widths stay in
                // line.
                for(int i = 0; i < strings.Count; i++)
                {
                    var key = strings[i];
                    if (this.parentSprite.imageSet.ContainsKey(key))
                    {
                        var img = this.parentSprite.imageSet[key];
                        g.DrawImage(img, x, y, img.Width, img.Height);
                        // The next image starts right after this one plus hSpace.
                        x += img.Width + this.hSpace;
                        y += this.vSpace;
                    }
                }

        }
        
        // 年
        private void drawYear(Graphics g)
        {
            var year = DateTime.Now.Year;
            // Each digit of the year becomes its own key, with no padding.
            var keys = year.ToString().ToCharArray().Select(c => c.ToString()).ToList();
            drawString(g, keys);
        }

        // 月
        private void drawMonth(Graphics g)
        {
            var month = DateTime.Now.Month;

            // "month-name" wins over "zero-suppress". For March it draws the single key "mar";
            // with "zero-suppress" it draws "3", and otherwise "0","3".
            if (format.Contains("month-name"))
            {
                var monthName = "";
                switch (month)
                {
                    case 1:
                        monthName = "jan";
                        break;
                    case 2:
                        monthName = "feb";
                        break;
                    case 3:
                        monthName = "mar";
                        break;
                    case 4:
                        monthName = "apr";
                        break;
                    case 5:
                        monthName = "may";
                        break;
                    case 6:
                        monthName = "jun";
                        break;
                    case 7:
                        monthName = "jul";
                        break;
                    case 8:
                        monthName = "aug";
                        break;
                    case 9:
                        monthName = "sep";
                        break;
                    case 10:
                        monthName = "oct";
                        break;
                    case 11:
                        monthName = "nov";
                        break;
                    case 12:
                        monthName = "dec";
                        break;
                }
                // The whole name is one key, so the image set needs an image named "jan", "feb"
                // and so on.
                drawString(g, monthName);
            }
            else if (format.Contains("zero-suppress"))
            {
                var keys = month.ToString().ToCharArray().Select(c => c.ToString()).ToList();
                drawString(g, keys);
            }
            else
            {
                var keys = month.ToString("D2").ToCharArray().Select(c => c.ToString()).ToList();
                drawString(g, keys);
            }
        }

        // 日
        private void drawDay(Graphics g)
        {
            var day = DateTime.Now.Day;
            var keys = new List<string>();
            if (format.Contains("zero-suppress"))
            {
                keys = day.ToString().ToCharArray().Select(c => c.ToString()).ToList();
            }
            else
            {
                keys = day.ToString("D2").ToCharArray().Select(c => c.ToString()).ToList();
            }

            // The suffix key comes after the digits; day 22 gives "2","2","nd".
            if (format.Contains("suffix"))
            {
                keys.Add(getSuffix(day));
            }

            drawString(g, keys);
        }

        // 時
        private void drawHour(Graphics g)
        {
            int hour;
            List<string> keys;

            // "HH" gives 0–23. "hh" gives 1–12, so midnight and noon both become 12. Parsing back
            // to int lets the zero-suppress and D2 branches below format both cases alike.
            if (format.Contains("24-hours"))
            {
                hour = int.Parse(DateTime.Now.ToString("HH"));
            }
            else 
            {
                hour = int.Parse(DateTime.Now.ToString("hh"));
            }

            // Hour 9 gives "9" here and "0","9" otherwise.
            if (format.Contains("zero-suppress"))
            {
                keys = hour.ToString().ToCharArray().Select(c => c.ToString()).ToList();
            }
            else
            {
                keys = hour.ToString("D2").ToCharArray().Select(c => c.ToString()).ToList();
            }

            drawString(g, keys);
        }

        // 分
        private void drawMinute(Graphics g)
        {
            var keys = new List<string>();
            // Same zero-suppress rule as the hour: 5 gives "5", and by default "0","5".
            if (format.Contains("zero-suppress"))
            {
                var minute = DateTime.Now.Minute;
                keys = minute.ToString().ToCharArray().Select(c => c.ToString()).ToList();
            }
            else
            {
                keys = DateTime.Now.Minute.ToString("D2").ToCharArray().Select(c => c.ToString()).ToList();
            }
            drawString(g, keys);
        }

        // 秒
        private void drawSecond(Graphics g)
        {
            var keys = new List<string>();
            // Same formatting as drawMinute, applied to the seconds.
            if (format.Contains("zero-suppress"))
            {
                var second = DateTime.Now.Second;
                keys = second.ToString().ToCharArray().Select(c => c.ToString()).ToList();
            }
            else
            {
                keys = DateTime.Now.Second.ToString("D2").ToCharArray().Select(c => c.ToString()).ToList();
            }
            drawString(g, keys);
        }

        // コロン
        private void drawColon(Graphics g)
        {
            var milSec = DateTime.Now.Millisecond;
            // With blink on, the colon shows during the first 500 ms of each second and is hidden
            // for the rest. With blink off it is always drawn.
            if (!blink || milSec < 500)
            {
                drawString(g,"colon");
            }
        }

        private void drawWeek(Graphics g)
        {
            // DayOfWeek counts from Sunday = 0 to Saturday = 6, which matches the cases below.
            var week = (int)DateTime.Now.DayOfWeek;
            string weekName = "";

            switch(week)
            {
                case 0:
                    weekName = "sun";
                    break;
                case 1:
                    weekName = "mon";
                    break;
                case 2:
                    weekName = "tue";
                    break;
                case 3:
                    weekName = "wed";
                    break;
                case 4:
                    weekName = "thu";
                    break;
                case 5:
                    weekName = "fri";
                    break;
                case 6:
                    weekName = "sat";
                    break;
            }
            drawString(g, weekName);
        }

        /// <summary>
        /// Draws only the ordinal suffix of today's day, for themes that place it apart from the
        /// digits.
        /// </summary>
        private void drawSuffix(Graphics g)
        {
            var day = DateTime.Now.Day;
            var suffix = getSuffix(day);
            drawString(g, suffix);
        }

        private void drawAmPm(Graphics g)
        {
            // Hours 0–11 are "am" and 12–23 are "pm", whatever the hour item's 24-hours setting.
            var hour = DateTime.Now.Hour;
            var s = (hour < 12) ? "am" : "pm";
            drawString(g, s);
        }

        public void setAlign(string value)
        {
            // An empty string is ignored, so the previous alignment stays.
            if (value != "")
            {
                this.align = value;
            }
        }

        public void setSpacing(int h, int v)
        {
            this.hSpace = h;
            this.vSpace = v;
        }

        public void setPosition(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        /// <summary>
        /// Keeps the caller's list itself, so later changes to that list show up in this item.
        /// </summary>
        public void setFormat(List<string> format)
        {
            this.format = format;
        }

        /// <summary>
        /// Copies the array into a new list, so later changes to the array do not reach this item.
        /// </summary>
        public void setFormat(string[] format)
        {
            var f = new List<string>();
            foreach (var s in format)
            {
                f.Add(s);
            }
            this.format = f;
        }

        /// <summary>
        /// The % 100 checks send 11, 12 and 13 to "th". For example 1 → "st", 11 → "th", 21 → "st",
        /// 22 → "nd", 112 → "th".
        /// </summary>
        public static string getSuffix(int num)
        {
            string suffix = "";
            if(num % 10 == 1 && num % 100 != 11)
            {
                suffix = "st";
            }
            else if (num % 10 == 2 && num % 100 != 12)
            {
                suffix = "nd";
            }
            else if (num % 10 == 3 && num % 100 != 13)
            {
                suffix = "rd";
            }
            else
            {
                suffix = "th";
            }
            return suffix;
        }
    }
}
