using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;
using static Aim.Tests.Data;

namespace Aim.Tests
{
    public class RuleTests
    {
        [Theory]
        [InlineData(5, "5 days left")]
        [InlineData(1, "1 day left")]
        [InlineData(0, "Last day")]
        [InlineData(-2, "Past deadline")]
        public void DeadlineWords(int offset, string words)
        {
            Assert.Equal(words, Logic.DeadlineText(Goal("'Deadline':'" + Day(offset) + "'")));
        }

        [Fact]
        public void NoDeadlineWithoutADayKey()
        {
            DateTime day;
            Assert.False(Logic.ParseDate("31/12/2026", out day));
            Assert.False(Logic.ParseDate(null, out day));
            Goal g = Goal("'Deadline':'soon'");
            Assert.Null(Logic.DaysLeft(g));
            Assert.Equal("", Logic.DeadlineText(g));
        }

        [Fact]
        public void StreakStopsAtAGap()
        {
            Goal g = Goal("'Type':'habit','Days':['" + Day(-1) + "','" + Day(-2) + "','" + Day(-4) + "']");
            Assert.Equal(2, Logic.Streak(g));
            g.Days.Add(Day(0));
            Assert.Equal(3, Logic.Streak(g));
            g.Days.Remove(Day(-1));
            Assert.Equal(1, Logic.Streak(g));
        }

        [Fact]
        public void TimerAddsTheRunningStretchAndFoldsItIn()
        {
            Goal g = Goal("'Type':'timer','Seconds':600");
            g.RunningSince = DateTime.UtcNow.AddMinutes(-30).ToString("o", CultureInfo.InvariantCulture);
            Assert.Equal(2400, Logic.TotalSeconds(g), 0);
            Logic.StopTimer(g);
            Assert.Null(g.RunningSince);
            Assert.Equal(2400, g.Seconds, 0);
            Logic.StopTimer(g);
            Assert.Equal(2400, g.Seconds, 0);
        }

        [Fact]
        public void SeriesCarriesValuesOverEmptyDays()
        {
            Goal g = Goal("'Type':'counter','Current':6,'History':[{'D':'" + Day(-5) + "','V':2},{'D':'" + Day(-2) + "','V':5}]");
            Assert.Equal(new double[] { 2, 2, 2, 5, 5, 6 }, Logic.Series(g, 30));
            Assert.Equal(new double[] { 5, 6 }, Logic.Series(g, 2));
            Assert.Equal(0.8, Logic.DailyPace(g).Value, 6);
        }

        [Fact]
        public void NoPaceFromOneDay()
        {
            Goal g = Goal("'Type':'counter','Current':6");
            Assert.Single(Logic.Series(g, 8));
            Assert.Null(Logic.DailyPace(g));
        }

        [Fact]
        public void ReminderIsDueOnceOnADayWithoutProgress()
        {
            DateTime nine = DateTime.Today.AddHours(9);
            Goal g = Goal("'Type':'counter','Current':3,'Remind':'08:30','History':[{'D':'" + Day(-1) + "','V':3}]");
            Assert.True(Logic.ReminderDue(g, nine));
            Assert.False(Logic.ReminderDue(g, nine.AddHours(-1)));
            g.Reminded = Day(0);
            Assert.False(Logic.ReminderDue(g, nine));
            g.Reminded = Day(-1);
            g.Current = 4;
            Logic.Record(g);
            Assert.False(Logic.ReminderDue(g, nine));
            g.Remind = null;
            g.Current = 3;
            Logic.Record(g);
            Assert.False(Logic.ReminderDue(g, nine));
        }

        [Fact]
        public void HabitReminderWaitsForToday()
        {
            Goal g = Goal("'Type':'habit','Remind':'08:30'");
            DateTime nine = DateTime.Today.AddHours(9);
            Assert.True(Logic.ReminderDue(g, nine));
            g.Days.Add(Day(0));
            Assert.False(Logic.ReminderDue(g, nine));
        }

        [Fact]
        public void CorruptDataFileGivesEmptyData()
        {
            AppData data = Load("{'Goals':[{'Type':");
            Assert.Empty(data.Goals);
            Assert.Equal("en", data.Language);
            // The next save does not take the unreadable goals with it, and the error is logged.
            Store.Save();
            Assert.Equal("{\"Goals\":[{\"Type\":", File.ReadAllText(Store.DataPath + ".broken"));
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(Store.DataPath), "error.log")));
        }

        [Fact]
        public void DataFileOverTwoMegabytesLoadsAndSaves()
        {
            string days = string.Join(",", Enumerable.Repeat("{'D':'2020-01-01','V':1}", 100000));
            Assert.Equal(100001, Load("{'Goals':[{'History':[" + days + "]}]}").Goals[0].History.Count);
            Store.Data.Size = "large";
            Store.Save();
            Store.Data = null;
            Store.Load();
            Assert.Equal("large", Store.Data.Size);
        }

        [Fact]
        public void NumbersFollowTheLanguage()
        {
            Load("{'Language':'es'}");
            Assert.Equal("1,5", Logic.Number(1.5));
            Assert.Equal("Objetivo sin título", Logic.Title(new Goal()));
            Store.Data.Language = "en";
            Assert.Equal("1.5", Logic.Number(1.499));
            Assert.Equal("2", Logic.Number(2));
        }
    }
}
