/*
 * Checks the clock's message balloon: placeholder expansion in setMessage, showing and hiding on
 * status and click, and its position beside the scaled clock for each side. Every test starts from
 * Dialog, a 40x20 balloon placed on the right with 5 pixels of spacing.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Horologram.Tests
{
    public class MessageTests
    {
        const string Dialog = "<dialog><size width=\"40\" height=\"20\" /><layout side=\"right\" spacing=\"5\" /><image>i.png</image>" +
            "<textarea><size width=\"30\" height=\"10\" /><position x=\"2\" y=\"2\" /><font color=\"#102030\" size=\"6\" /></textarea></dialog><itemset />";

        [Fact]
        public void PlaceholdersGiveTheDate()
        {
            var form = Clock.Start(Dialog);
            var now = DateTime.Now;

            // {:nope[]} names no placeholder and adds nothing to the message. week[] gives the
            // weekday number with Sunday as 0, and en-abbr gives an invariant short name followed
            // by a period.
            form.mDialog.setMessage("{:year[]}/{:month[]} {:month[lang=en]} {:month[lang=ja]} {:week[]} {:week[lang=en-abbr]} {:hour_24[]}:{:minute[]}{:nope[]}|{:suffix[]}");
            var day = now.Day;
            // 11, 12 and 13 take th despite their last digit, so 22 gives nd while 12 gives th.
            var suffix = (day % 10 == 1 && day != 11) ? "st" : (day % 10 == 2 && day != 12) ? "nd" : (day % 10 == 3 && day != 13) ? "rd" : "th";
            // These are the month names the ja form is expected to give, January first.
            var months = "睦月 如月 弥生 卯月 皐月 水無月 文月 葉月 長月 神無月 霜月 師走".Split(' ');
            Assert.Equal(now.Year + "/" + now.Month + " " + now.ToString("MMMM", System.Globalization.CultureInfo.InvariantCulture) + " " + months[now.Month - 1] +
                " " + (int)now.DayOfWeek + " " + now.ToString("ddd", System.Globalization.CultureInfo.InvariantCulture) + ". " +
                now.ToString("HH") + ":" + now.Minute + "|" + day + suffix, form.mDialog.message);

            form.mDialog.setMessage("{:hour[]}|{:hour_12[]} {:ampm[lang=en]} {:ampm[lang=en-abbr]} {:ampm[lang=ja]} {:ampm[lang=fr]} {:ampm[]}");
            var am = now.Hour < 12;
            var hour = now.Hour % 12 == 0 ? 12 : now.Hour % 12;
            // Hours 0 and 12 both read 12, and the fr and plain forms fall back to a.m. and p.m.
            Assert.Equal(hour + "|" + hour + " " + (am ? "AM a.m. 午前 a.m. a.m." : "PM p.m. 午後 p.m. p.m."), form.mDialog.message);
            Clock.Stop(form);
        }

        [Fact]
        public void BalloonShowsOnlyWhenHiddenAndAClickHidesIt()
        {
            var form = Clock.Start(Dialog);
            var dialog = form.mDialog;
            dialog.setDuration(60000);

            // A balloon that is already busy ignores showMessage and stays fully transparent.
            dialog.status = "busy";
            dialog.showMessage();
            Clock.Pump(200);
            Assert.Equal("busy", dialog.status);
            Assert.Equal(0, dialog.dialogAlpha);

            dialog.status = "hide";
            dialog.showMessage();
            Assert.True(Clock.PumpUntil(() => dialog.status == "show"));
            Assert.Equal(255, dialog.dialogAlpha);

            // OnClick is protected, so it is invoked through reflection.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dialog, new object[] { EventArgs.Empty });
            Assert.Equal("hide", dialog.status);
            Assert.Equal(0, dialog.dialogAlpha);
            Clock.Stop(form);
        }

        [Fact]
        public void BalloonSitsBesideTheScaledClockOnItsSide()
        {
            var form = Clock.Start(Dialog);
            form.scale = 0.5;
            form.Left = 100;
            form.Top = 200;

            // With the form at (100,200), these positions fit a clock 10 pixels square after
            // scaling. Right is 100 + 10 + 5 and top is 200 - 20 - 5. Top and bottom center the 40
            // wide balloon at 100 + 5 - 20 = 85.
            var expected = new[] { "top 85,175", "right 115,195", "bottom 85,215", "left 55,195" };
            foreach (var side in expected)
            {
                form.mDialog.side = side.Split(' ')[0];
                form.adjustMessageDialogLocation();
                Assert.Equal(side, form.mDialog.side + " " + form.mDialog.Left + "," + form.mDialog.Top);
            }
            Clock.Stop(form);
        }
    }
}
