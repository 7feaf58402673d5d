/*
 * Builds an HTML timesheet from Team Foundation Server work item history. Main reads the
 * /collection, /from and /to switches into a RequestData, queries the work items changed in that
 * date range, and walks every revision of each one. Each rise in the "Completed Work" field
 * becomes a TimeEntry. WriteTimesheet then pivots those entries into a table with one row per work
 * item and one column per day, adds per-day and per-item totals, and writes it to
 * timesheet_report.html. If no collection URL is given, it prints usage instead of querying.
 */
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using TFS_Timesheet.Properties;

namespace TFS_Timesheet
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("TFS Timesheet Report Builder.");

            var data = new RequestData();
            
            foreach (var arg in args)
            {
                if (arg.StartsWith("/collection:"))
                {
                    data.Collection = new Uri(arg.Substring("/collection:".Length));
                }
                else if (arg.StartsWith("/from:"))
                {
                    // Appending a midnight time makes From the start of the given day, so
                    // /from:2012-03-01 becomes 2012-03-01 00:00.
                    data.From = DateTime.Parse(arg.Substring("/from:".Length) + "T00:00:00.0000000");
                }
                else if (arg.StartsWith("/to:"))
                {
                    // To is also midnight of its day. The query and the revision filter both use
                    // To.AddDays(1) as an exclusive bound, so /to:2012-03-31 keeps changes made
                    // before 2012-04-01 00:00.
                    data.To = DateTime.Parse(arg.Substring("/to:".Length) + "T00:00:00.0000000");
                }
            }

            // Only a missing collection stops the run. A missing /from or /to falls back to the
            // RequestData defaults.
            if (data.Collection == null)
            {
                WriteHelp();
            }
            else
            {
                var timeEntries = new List<TimeEntry>();

                var teamProjectCollection = new TfsTeamProjectCollection(data.Collection, true);
                var workItemStore = teamProjectCollection.GetService<WorkItemStore>();
                // Items are picked by their current ChangedDate. The bounds are written with
                // ToLongDateString, so the query compares whole days only.
                var queryResult = workItemStore.Query(
                  string.Format(@"SELECT [System.Id], [System.ChangedDate], [System.Title], [System.State] 
                  FROM WorkItems 
                  WHERE [System.ChangedDate] >= '{0}' AND [System.ChangedDate] < '{1}'
                  ORDER BY [System.ChangedDate]",
                  data.From.ToLongDateString(), data.To.AddDays(1).ToLongDateString()));

                foreach (WorkItem item in queryResult)
                {
                    // Null or invalid items are skipped before their revisions are read.
                    if (item == null || !item.IsValid())
                    {
                        continue;
                    }

                    // Each revision's fields are checked for a change to Completed Work made in
                    // that revision.
                    foreach (Revision rev in item.Revisions)
                    {
                        foreach (Field field in rev.Fields)
                        {
                            // The ChangedDate check is repeated per revision because the query
                            // filters on the item's current date, not on each revision's date.
                            if (field.Name == "Completed Work"                            
                            && field.OriginalValue != field.Value
                            && Convert.ToDateTime(rev.Fields[CoreField.ChangedDate].Value) >= data.From
                            && Convert.ToDateTime(rev.Fields[CoreField.ChangedDate].Value) < data.To.AddDays(1))
                            {
                                var te = new TimeEntry();
                                te.Id = item.Id;
                                te.Date = Convert.ToDateTime(rev.Fields[CoreField.ChangedDate].Value);
                                te.Name = rev.Fields[CoreField.ChangedBy].Value.ToString();
                                te.Title = item.Title;
                                // Hours is the increase in that revision, so 3 to 5.5 gives 2.5. A
                                // null original value converts to 0, so a first entry of 4 gives
                                // 4.
                                te.Hours = Convert.ToDouble(field.Value) - Convert.ToDouble(field.OriginalValue);

                                // Decreases and zero changes are dropped, so corrections that
                                // lower Completed Work never subtract time.
                                if (te.Hours > 0)
                                {
                                    timeEntries.Add(te);
                                }
                            }
                        }
                    }
                }

                WriteTimesheet(timeEntries);
            }
        }

        static void WriteHelp()
        {
            Console.WriteLine("TFS_Timesheet.exe /collection:<TFSURL> /from:<StartDate> /to:<EndDate>");
            Console.WriteLine("TFS_Timesheet.exe /collection:http://server:8080/tfs/defaultcollection /from:2012-03-01 /to:2012-03-31");
        }

        static void WriteTimesheet(List<TimeEntry> timeEntries)
        {
            // The sorted ids and days set the row and column order. Date.Date makes entries from
            // the same day share one column.
            List<int> ids = timeEntries.Select(t => t.Id).Distinct().OrderBy(t => t).ToList();
            List<DateTime> dates = timeEntries.Select(t => t.Date.Date).Distinct().OrderBy(t => t).ToList();

            // File.CreateText replaces any existing report in the working directory.
            using (StreamWriter writer = File.CreateText("timesheet_report.html"))
            {
                writer.Write("<html><head><title>TFS Timesheet Report</title><style>\n" + Resources.Css + "\n</style>");
                writer.Write("<meta content=\"text/html; charset=utf-8\" http-equiv=\"content-type\" />");
                writer.Write("</head><body><table><thead><tr><th class='id'>ID</th><th class='title'>Title</th><th>&nbsp;</th>");
                foreach (DateTime date in dates)
                {
                    writer.Write("<th>" + date.ToShortDateString() + "</th>");
                }
                writer.WriteLine("</tr></thead><tbody>");

                // The first body row holds each day's total over all items. Its three blank cells
                // line up under the ID, Title and item-total columns.
                writer.Write("<tr><td>&nbsp;</td><td>&nbsp;</td><td>&nbsp;</td>");
                foreach (var date in dates)
                {
                    var items = timeEntries.Where(t => t.Date.Date == date).ToList();
                    double sum = items.Aggregate(0.0, (t, i) => t + i.Hours);
                    writer.Write("<td class='total'>" + sum + "</td>");
                }
                writer.Write("</tr>");

                foreach (var wid in ids)
                {
                    writer.Write("<tr>");
                    writer.Write("<td class='id'>" + wid + "</td>");
                    // The title comes from the first entry for this id. Every entry from one work
                    // item carries the same item.Title.
                    var title = timeEntries.First(t => t.Id == wid).Title;
                    writer.Write("<td class='title'>" + WebUtility.HtmlEncode(title) + "</td>");

                    var items = timeEntries.Where(t => t.Id == wid).ToList();
                    double sum = items.Aggregate(0.0, (t, i) => t + i.Hours);
                    // This cell, under the blank header, is the item's total across all days.
                    writer.Write("<td class='total'>" + sum + "</td>");

                    foreach (var date in dates)
                    {
                        items = timeEntries.Where(t => t.Id == wid && t.Date.Date == date).ToList();
                        sum = items.Aggregate(0.0, (t, i) => t + i.Hours);
                        writer.Write("<td>");
                        // Days with no hours for this item show a blank cell instead of 0.
                        if (sum > 0)
                        {
                            writer.Write(sum);
                        }
                        else
                        {
                            writer.Write("&nbsp;");
                        }
                        writer.Write("</td>");
                    }
                    writer.WriteLine("</tr>");
                }
                writer.WriteLine("</tbody></table></body></html>");
            }
        }
    }

    /// <summary>
    /// Holds the parsed command-line switches.
    /// </summary>
    public class RequestData
    {
        /// <summary>
        /// These wide defaults leave a side of the range open in practice when /from or /to is
        /// omitted.
        /// </summary>
        public RequestData()
        {
            From = new DateTime(1900, 1, 1);
            To = new DateTime(2500, 1, 1);
        }

        public Uri Collection { get; set; }
        public DateTime From { get; set; }
        public DateTime To { get; set; }
    }

    /// <summary>
    /// Records one positive Completed Work increase from a single revision of a work item.
    /// </summary>
    public class TimeEntry
    {
        public string Name { get; set; }
        public DateTime Date { get; set; }
        public int Id { get; set; }
        public string Title { get; set; }
        public double Hours { get; set; }
        public string Comments { get; set; }
    }
}
