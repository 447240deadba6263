using System;
using System.Linq;
using Xunit;
using static Aim.Tests.Data;

namespace Aim.Tests
{
    // One goal type each, loaded from a data file and read as the card reads it.
    public class GoalTests
    {
        [Fact]
        public void Counter()
        {
            Goal g = Goal("'Type':'counter','Title':'  Read ','Current':3,'Target':10,'Deadline':'" + Day(4) + "'");
            Assert.Equal("Read", Logic.Title(g));
            Assert.Equal(0.3, Logic.Fraction(g), 6);
            Assert.Equal("4 days left", Logic.DeadlineText(g));
            Assert.Equal("3 / 10", Logic.Summary(g));
            Assert.True(Logic.Celebrates(g));
            // Store.Load records today; a later change replaces that entry.
            Assert.Equal(3, g.History.Single(e => e.D == Day(0)).V);
            g.Current = 4;
            Logic.Record(g);
            Assert.Equal(4, g.History.Single(e => e.D == Day(0)).V);
        }

        [Fact]
        public void ChecklistCountsOnlyWrittenTasks()
        {
            Goal g = Goal("'Type':'checklist','Items':[{'Text':'Call','Done':true},{'Text':'  ','Done':true},{'Text':'Write'}]");
            Assert.Equal(2, Logic.Tasks(g).Count);
            Assert.Equal(0.5, Logic.Fraction(g), 6);
            Assert.Equal(1, Logic.Metric(g));
            Assert.Equal("1 / 2", Logic.Summary(g));
            Assert.Equal(0, Logic.Fraction(Goal("'Type':'checklist'")));
        }

        [Fact]
        public void HabitFillsTheWeekAndKeepsNoHistory()
        {
            Goal g = Goal("'Type':'habit','Days':['" + Day(0) + "','" + Day(-1) + "','" + Day(-3) + "','" + Day(-7) + "']");
            Assert.Equal(3 / 7.0, Logic.Fraction(g), 6);
            Assert.Equal(2, Logic.Streak(g));
            Assert.Equal("2 day streak", Logic.Summary(g));
            Assert.Null(Logic.Metric(g));
            Assert.Empty(g.History);
        }

        [Fact]
        public void CountdownRunsFromStartToDate()
        {
            Goal g = Goal("'Type':'countdown','Start':'" + Day(-6) + "','Deadline':'" + Day(3) + "'");
            Assert.Equal(3, Logic.DaysLeft(g));
            Assert.Equal(6 / 9.0, Logic.Fraction(g), 6);
            Assert.Equal("3 days to go", Logic.Summary(g));
            Assert.False(Logic.Celebrates(g));
        }

        [Fact]
        public void TimerShowsLoggedHours()
        {
            Goal g = Goal("'Type':'timer','Seconds':5409,'Target':3");
            Assert.Equal("1:30:09", Logic.Clock(g));
            Assert.Equal(5409 / 10800.0, Logic.Fraction(g), 6);
            Assert.Equal(1.5, Logic.Metric(g));
        }

        [Fact]
        public void LimitPassesOneWithoutCelebrating()
        {
            Goal g = Goal("'Type':'limit','Current':12,'Target':10");
            Assert.Equal(1.2, Logic.Fraction(g), 6);
            Assert.False(Logic.Celebrates(g));
            Assert.Equal("12 / 10", Logic.Summary(g));
        }

        [Fact]
        public void RangeWorksInEitherDirection()
        {
            Goal down = Goal("'Type':'range','From':82,'To':75,'Value':80,'Unit':' kg '");
            Assert.Equal(2 / 7.0, Logic.Fraction(down), 6);
            Assert.Equal("80 → 75 kg", Logic.Summary(down));
            Assert.Equal(0.1, Logic.Step(down), 6);
            Goal up = Goal("'Type':'range','From':0,'To':5000,'Value':1250");
            Assert.Equal(0.25, Logic.Fraction(up), 6);
            Assert.Equal(100, Logic.Step(up), 6);
        }
    }
}
