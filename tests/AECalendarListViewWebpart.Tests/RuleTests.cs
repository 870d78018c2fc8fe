/*
 * Checks the web part's core rules through pages that the shared host serves: the date range each
 * view produces, how template entries are parsed, how busy types fall back, sorting and filtering,
 * and how failures are reported. Each test writes pages with their own ids and looks for fragments
 * of the returned HTML. The trace=1 option makes the page print its range, which TestData.Range
 * formats the same way.
 */
using System;
using Xunit;

namespace AECalendarListViewWebpart.Tests
{
    /// <summary>The rules that the web part's features rest on: date ranges, the template, busy types, sorting and errors.</summary>
    [Collection("host")]
    public class RuleTests
    {
        /// <summary>
        /// Injected by xUnit from the collection fixture and shared with every other class in the
        /// collection.
        /// </summary>
        private readonly Host host;

        public RuleTests(Host host)
        {
            this.host = host;
        }

        [Fact]
        public void TheRangeFollowsNbrdaysViewAndPeriods()
        {
            DateTime today = DateTime.Today;
            // The expected ranges: nbrdays=3 gives today to today+3, the Upcoming template 7 days,
            // view=day with periods=2 two days, and the default view with periods=2 two months.
            Assert.Contains(TestData.Range(today, today.AddDays(3)), host.Get("nbrdays", host.Exchange + "Users='anna' Options='nbrdays=3|trace=1'"));
            Assert.Contains(TestData.Range(today, today.AddDays(7)), host.Get("upcomingrange", host.Exchange + "Users='anna' Template='Upcoming' Options='trace=1'"));
            Assert.Contains(TestData.Range(today, today.AddDays(2)), host.Get("days", host.Exchange + "Users='anna' ShowButtons='true' Options='view=day|periods=2|trace=1'"));
            Assert.Contains(TestData.Range(today, today.AddMonths(2)), host.Get("months", host.Exchange + "Users='anna' Options='periods=2|trace=1'"));
        }

        [Fact]
        public void TemplateEntriesSplitAtTheirFirstMarkAndGetTheirHiddenColumns()
        {
            // The first entry splits at its '=' before the ':' inside the title attribute, and
            // "StartTime:yyyy" splits at ':' into field and format; Location appears only in a
            // template, so it also gets a hidden column.
            string html = host.Get("entries", host.Exchange + "Users='anna;carla' Template='Subject=<u title=a:b>{Subject}</u> in {Location};StartTime:yyyy'", "?wp=1");
            Assert.Contains("<td style=\"padding-top:3px\"><u title=a:b>Team meeting</u> in Room 1</td><td>Today 9 AM</td><td class=\"AEELhidden\">Room 1</td>", html);
            // The Trade fair event starts two or three days ahead, so this checks the "yyyy"
            // format rather than a fixed year.
            Assert.Contains("<td>" + DateTime.Today.AddDays(2).Year + "</td>", html);
            // Markup in the template stays raw, while the location value's markup is HTML-encoded.
            Assert.Contains("<u title=a:b>Trade fair</u> in Hall &lt;b&gt;4&lt;/b&gt;</td>", html);
        }

        [Fact]
        public void BusyTypesFallBackToTheDefaultAndAllDayTimesStayEmpty()
        {
            // The holiday's status is NoData, so defaultfreebusy=0 maps it to "free"; being all
            // day, its StartTime:t cell is empty.
            string html = host.Get("nodata", host.Exchange + "PublicFolders='Events/Holidays' Template='Subject;BusyType;StartTime:t' Options='defaultfreebusy=0'", "?wp=1");
            Assert.Contains("<td>Company holiday</td><td>free</td><td></td>", html);
            // Without that option, BusyType:color on a NoData row gives a row error naming column
            // 1.
            html = host.Get("nodefault", host.Exchange + "PublicFolders='Events/Holidays' Template='Subject;BusyType:color'", "?wp=1");
            Assert.Contains("Row Error in column 1/BusyType", html);
        }

        [Fact]
        public void SortByAndPropertyFilterApplyToTheRows()
        {
            // Sorting by Location descending puts Room 2 (Sales review) before Room 1 (Team
            // meeting), and the Room* filter drops the event located in Berlin.
            string html = host.Get("sorted", host.Exchange + "Users='anna;ben' Template='Subject' SortBy='Location DESC;Subject' PropertyFilter=\"Location LIKE 'Room*'\"", "?wp=1");
            Assert.True(html.IndexOf("Sales review") < html.IndexOf("Team meeting"));
            Assert.DoesNotContain("Customer visit", html);
            // An incomplete filter expression gives the sort or filter error text instead of rows.
            Assert.Contains("Sort or Filter Error", host.Get("badfilter", host.Exchange + "Users='anna' PropertyFilter='Location ='", "?wp=1"));
        }

        [Fact]
        public void FailuresAreReportedWhileTheOtherCalendarsStillLoad()
        {
            // The unknown user gets its own calendar error, while anna's mailbox still loads and
            // the trace counts its two events.
            string html = host.Get("unknown", host.Exchange + "Users='anna;nobody' Options='trace=1'", "?wp=1");
            Assert.Contains("Calendar Error (nobody): The SMTP address has no mailbox associated with it: nobody@contoso.test", html);
            Assert.Contains("<li>anna: 2 events", html);
            Assert.DoesNotContain("<td>Team meeting</td>", html);

            // Replacing the account password in the attributes makes the store refuse the login
            // with 401.
            Assert.Contains("(401) Unauthorized", host.Get("password", host.Exchange.Replace("secret", "wrong") + "Users='anna'", "?wp=1"));
            Assert.Contains("Public Folder Error (Events/Nope): public folder 'Nope' not found", host.Get("nofolder", host.Exchange + "PublicFolders='Events/Nope'", "?wp=1"));
            // With no users the default empty text shows, and a custom empty text is HTML-encoded.
            Assert.Contains("Currently no events.", host.Get("nousers", host.Exchange + "Users=''", "?wp=1"));
            Assert.Contains("&lt;b&gt;None&lt;/b&gt; yet", host.Get("emptytext", host.Exchange + "Users='' Options='empty=<b>None</b> yet'", "?wp=1"));
        }
    }
}
