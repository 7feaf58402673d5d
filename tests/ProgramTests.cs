using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace TFS_Timesheet.Tests
{
    // Runs the program's own Main on stubs/collection.xml in a temporary working directory. The
    // tests change the process's working directory and console, so they stay in one class, which
    // xunit runs one test at a time.
    public class ProgramTests : IDisposable
    {
        private static readonly string Collection = Path.Combine(AppContext.BaseDirectory, "collection.xml");
        private readonly string original = Directory.GetCurrentDirectory();
        private readonly string directory = Directory.CreateTempSubdirectory().FullName;

        private string ReportPath
        {
            get { return Path.Combine(directory, "timesheet_report.html"); }
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(original);
            Directory.Delete(directory, true);
        }

        private string Run(params string[] args)
        {
            // The day headers follow the culture: the invariant one writes them as MM/dd/yyyy.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Directory.SetCurrentDirectory(directory);
            var output = new StringWriter();
            Console.SetOut(output);
            typeof(RequestData).Assembly.EntryPoint.Invoke(null, new object[] { args });
            return output.ToString();
        }

        private List<string[]> ReportRows()
        {
            var html = File.ReadAllText(ReportPath);
            return Regex.Matches(html, "<tr>(.*?)</tr>")
                .Select(row => Regex.Matches(row.Groups[1].Value, "<t[hd][^>]*>(.*?)</t[hd]>").Select(cell => cell.Groups[1].Value).ToArray())
                .ToList();
        }

        [Fact]
        public void ReportHasADayColumnATotalsRowAndARowPerItemFromTheRaisesInTheRange()
        {
            Run("/collection:" + Collection, "/from:2012-03-01", "/to:2012-03-31");

            var rows = ReportRows();
            // Item 1 falls on 03/08 and is left unchanged on 03/09; item 2 was raised on 02/20,
            // before the range; item 2's 03/31 raise is late on the /to day: only raises inside
            // the range have columns.
            Assert.Equal(new[] { "ID", "Title", "&nbsp;", "03/05/2012", "03/07/2012", "03/31/2012" }, rows[0]);
            Assert.Equal(new[] { "&nbsp;", "&nbsp;", "&nbsp;", "3", "4", "2" }, rows[1]);
            // Two raises on 03/05 add up; the title is the item's last one.
            Assert.Equal(new[] { "1", "Build the login form", "6", "3", "3", "&nbsp;" }, rows[2]);
            Assert.Equal(new[] { "2", "Fix &lt;header&gt; &amp; footer", "3", "&nbsp;", "1", "2" }, rows[3]);
            // Item 3 has no title and item 4 was last changed after the range.
            Assert.Equal(4, rows.Count);
            Assert.Contains("border-collapse:collapse;", File.ReadAllText(ReportPath));
        }

        [Fact]
        public void WithoutFromAndToTheRangeIsOpen()
        {
            Run("/collection:" + Collection);

            var rows = ReportRows();
            Assert.Equal(new[] { "02/20/2012", "03/05/2012", "03/07/2012", "03/20/2012", "03/31/2012", "04/02/2012" }, rows[0].Skip(3));
            Assert.Equal(new[] { "1", "2", "4" }, rows.Skip(2).Select(row => row[0]));
            Assert.Equal("7", rows[3][2]);
        }

        [Fact]
        public void WithoutCollectionTheUsageIsPrintedAndNoReportIsWritten()
        {
            var output = Run("/from:2012-03-01", "/to:2012-03-31");

            Assert.Contains("TFS_Timesheet.exe /collection:<TFSURL> /from:<StartDate> /to:<EndDate>", output);
            Assert.False(File.Exists(ReportPath));
        }
    }
}
