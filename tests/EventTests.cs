/*
 * Checks EventSchedule. checkCond is tested against the star, single value, list, range and step
 * forms, and a zero probability must never fire. A full clock whose event matches every second
 * must start exactly one of its two tasks.
 */
using System;
using System.Linq;
using Xunit;

namespace Horologram.Tests
{
    public class EventTests
    {
        /// <summary>
        /// Steps count from the start of their range: 5/15 hits 5, 20, 35 and 50. 10-40/15 hits 10,
        /// 25 and 40, so 55 (past the range) and 26 miss.
        /// </summary>
        [Theory]
        [InlineData("*", 37, -1)]
        [InlineData("5", 5, 6)]
        [InlineData("1,3", 3, 2)]
        [InlineData("2-4", 4, 5)]
        [InlineData("*/15", 30, 31)]
        [InlineData("5/15", 20, 21)]
        [InlineData("10-40/15", 25, 55)]
        [InlineData("10-40/15", 40, 26)]
        public void CheckCondMatchesItsForms(string cond, int match, int miss)
        {
            var schedule = new EventSchedule(null);

            Assert.True(schedule.checkCond(cond, match));
            // A miss of -1 marks a form with no value to reject.
            if (miss >= 0) Assert.False(schedule.checkCond(cond, miss));
        }

        [Fact]
        public void ProbZeroNeverFires()
        {
            var schedule = new EventSchedule(null);
            schedule.prob = 0;

            Assert.DoesNotContain(true, Enumerable.Range(0, 50).Select(i => schedule.checkSchedule()));
        }

        [Fact]
        public void AMatchingEventRunsOneOfItsTasks()
        {
            var form = Clock.Start("<itemset /><eventset><event><schedule prob=\"1\"><second>*</second></schedule><taskset>" +
                "<task><item type=\"image\"><image>i.png</image></item></task>" +
                "<task><item type=\"image\"><image>i.png</image></item></task></taskset></event></eventset>");
            var schedule = form.eventList[0];
            var items = schedule.taskList.Select(t => t.itemList[0]).ToList();

            // currentCond stays empty until the event fires, so waiting on it also shows that the
            // second field * matched.
            Assert.True(Clock.PumpUntil(() => schedule.currentCond != ""));
            // The second it fired is kept on the 24-hour clock, so 13:00:00 is not taken for 01:00:00.
            var fired = DateTime.ParseExact(schedule.currentCond, "yyyy-MM-dd HH:mm:ss", null);
            Assert.InRange((DateTime.Now - fired).TotalSeconds, 0, 3);
            Clock.Pump(100);
            // Only one of the two matching tasks is started.
            Assert.Equal(1, items.Count(s => s.status == "busy"));
            Clock.Stop(form);
        }
    }
}
