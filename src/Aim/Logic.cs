using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Aim
{
    /// <summary>The goal rules: dates, progress, streaks, time and history.
    /// No WPF here, so the rules run and are tested anywhere.</summary>
    internal static class Logic
    {
        // Day keys: yyyy-MM-dd, whatever the culture.
        public static string Day(DateTime day)
        {
            return day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public static bool ParseDate(string text, out DateTime day)
        {
            return DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day);
        }

        public static string Title(Goal g)
        {
            return string.IsNullOrWhiteSpace(g.Title) ? T.Get("untitled") : g.Title.Trim();
        }

        // Whole days from today to the deadline: 0 on the day, negative after.
        public static int? DaysLeft(Goal g)
        {
            DateTime deadline;
            if (!ParseDate(g.Deadline, out deadline)) return null;
            return (deadline - DateTime.Today).Days;
        }

        public static string DeadlineText(Goal g)
        {
            int? days = DaysLeft(g);
            if (days == null) return "";
            if (days > 1) return T.Get("daysLeft", days.Value);
            if (days == 1) return T.Get("dayLeft");
            return T.Get(days == 0 ? "lastDay" : "overdue");
        }

        static double Ratio(double part, double whole)
        {
            return whole > 0 ? part / whole : 0;
        }

        // Progress for the ring: 1 is done, and it may pass 1.
        public static double Fraction(Goal g)
        {
            switch (g.Type)
            {
                case "checklist":
                    List<ChecklistItem> tasks = Tasks(g);
                    return Ratio(tasks.Count(i => i.Done), tasks.Count);
                case "habit":
                    // The seven days of the card's week strip.
                    return Enumerable.Range(0, 7).Count(i => g.Days.Contains(Day(DateTime.Today.AddDays(-i)))) / 7.0;
                case "countdown":
                    DateTime start, deadline;
                    if (!ParseDate(g.Deadline, out deadline)) return 0;
                    if (!ParseDate(g.Start, out start)) start = DateTime.Today;
                    double span = (deadline - start).Days;
                    if (span <= 0) return DateTime.Today >= deadline ? 1 : 0;
                    return Math.Max(0, (DateTime.Today - start).Days) / span;
                case "timer":
                    return Ratio(TotalSeconds(g) / 3600, g.Target);
                case "range":
                    if (g.To == g.From) return g.Value == g.To ? 1 : 0;
                    return (g.Value - g.From) / (g.To - g.From);
                default:
                    return Ratio(g.Current, g.Target);
            }
        }

        public static double Second(Goal g)
        {
            return Ratio(g.SecondCurrent, g.SecondTarget);
        }

        // Reaching a limit is no win, and a countdown only waits for its day.
        public static bool Celebrates(Goal g)
        {
            return g.Type != "limit" && g.Type != "countdown";
        }

        // The editor keeps blank rows while one types; they are not tasks.
        public static List<ChecklistItem> Tasks(Goal g)
        {
            return g.Items.Where(i => !string.IsNullOrWhiteSpace(i.Text)).ToList();
        }

        // Days in a row up to today, or up to yesterday while today is still open.
        public static int Streak(Goal g)
        {
            DateTime day = DateTime.Today;
            if (!g.Days.Contains(Day(day))) day = day.AddDays(-1);
            int streak = 0;
            while (g.Days.Contains(Day(day.AddDays(-streak)))) streak++;
            return streak;
        }

        public static double TotalSeconds(Goal g)
        {
            DateTime since;
            if (g.RunningSince == null || !DateTime.TryParse(g.RunningSince, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out since))
                return g.Seconds;
            return g.Seconds + Math.Max(0, (DateTime.UtcNow - since.ToUniversalTime()).TotalSeconds);
        }

        public static void StopTimer(Goal g)
        {
            if (g.RunningSince == null) return;
            g.Seconds = TotalSeconds(g);
            g.RunningSince = null;
        }

        public static string Clock(Goal g)
        {
            long total = (long)TotalSeconds(g);
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", total / 3600, total / 60 % 60, total % 60);
        }

        public static string Number(double value)
        {
            return Math.Round(value, 2).ToString("0.##", T.Culture);
        }

        // A power of ten about a hundredth of the span: 82 → 75 kg steps by 0.1.
        public static double Step(Goal g)
        {
            double span = Math.Abs(g.To - g.From);
            if (span <= 0) return 1;
            return Math.Max(0.01, Math.Pow(10, Math.Floor(Math.Log10(span)) - 1));
        }

        // The one number that history tracks; none for habits and countdowns.
        public static double? Metric(Goal g)
        {
            switch (g.Type)
            {
                case "counter":
                case "limit": return g.Current;
                case "checklist": return Tasks(g).Count(i => i.Done);
                case "timer": return Math.Round(TotalSeconds(g) / 3600, 2);
                case "range": return g.Value;
                default: return null;
            }
        }

        // One entry a day: today's is replaced.
        public static void Record(Goal g)
        {
            double? metric = Metric(g);
            if (metric == null) return;
            string today = Day(DateTime.Today);
            g.History.RemoveAll(e => e.D == today);
            g.History.Add(new Entry { D = today, V = metric.Value });
        }

        // The last days of history, oldest first, from the first recorded day on;
        // a day without an entry carries the value before it.
        public static List<double> Series(Goal g, int days)
        {
            List<double> series = new List<double>();
            Entry before = Before(g, Day(DateTime.Today.AddDays(1 - days)));
            double? value = before == null ? (double?)null : before.V;
            for (int i = days - 1; i >= 0; i--)
            {
                string day = Day(DateTime.Today.AddDays(-i));
                Entry entry = g.History.LastOrDefault(e => e.D == day);
                if (entry != null) value = entry.V;
                if (value != null) series.Add(value.Value);
            }
            return series;
        }

        // The latest entry before the given day.
        static Entry Before(Goal g, string day)
        {
            return g.History.Where(e => string.CompareOrdinal(e.D, day) < 0).OrderBy(e => e.D).LastOrDefault();
        }

        // The average change a day over the last week; null until two days compare.
        public static double? DailyPace(Goal g)
        {
            List<double> week = Series(g, 8);
            if (week.Count < 2) return null;
            return (week[week.Count - 1] - week[0]) / (week.Count - 1);
        }

        // The short state after the title in the tray's tooltip.
        public static string Summary(Goal g)
        {
            switch (g.Type)
            {
                case "checklist":
                    List<ChecklistItem> tasks = Tasks(g);
                    return tasks.Count(i => i.Done) + " / " + tasks.Count;
                case "habit":
                    return Streak(g) + " " + T.Get("dayStreak");
                case "countdown":
                    int? left = DaysLeft(g);
                    if (left == null) return "–";
                    if (left == 0) return T.Get("isToday");
                    return Math.Abs(left.Value) + " " + T.Get(left < 0 ? "daysAgo" : left == 1 ? "dayToGo" : "daysToGo");
                case "timer":
                    return Clock(g);
                case "range":
                    string unit = string.IsNullOrWhiteSpace(g.Unit) ? "" : " " + g.Unit.Trim();
                    return Number(g.Value) + " → " + Number(g.To) + unit;
                default:
                    return g.Current + " / " + g.Target;
            }
        }

        // The daily reminder is due once its time has come, once a day, and only
        // while the goal has made no progress today.
        public static bool ReminderDue(Goal g, DateTime now)
        {
            TimeSpan at;
            string today = Day(now);
            if (!TimeSpan.TryParseExact(g.Remind ?? "", "hh\\:mm", CultureInfo.InvariantCulture, out at)) return false;
            if (now.TimeOfDay < at || g.Reminded == today) return false;
            if (g.Type == "habit") return !g.Days.Contains(today);
            if (Metric(g) == null) return true;
            Entry latest = g.History.LastOrDefault(e => e.D == today);
            Entry before = Before(g, today);
            return latest == null || before != null && before.V == latest.V;
        }
    }
}
