/*
 * Exercises each feature of the web part end to end: mailbox, public folder, group and connected
 * calendars, navigation, column rules, legends, grouping, paging, async loading, tracing,
 * decoration, service discovery, caching, time zones, the editor part and the licence gate. Each
 * test builds attributes from host.Exchange, writes a page through host.Get under its own id, and
 * checks fragments of the HTML. The "?wp=1" query is used for tile mode, while pages without it
 * show page mode and the async loader; PostBack carries state into follow-up requests.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using Xunit;

namespace AECalendarListViewWebpart.Tests
{
    /// <summary>One test for each thing that the web part does, through pages served by the host.</summary>
    [Collection("host")]
    public class WebPartTests
    {
        /// <summary>
        /// Shared Host from the "host" collection fixture.
        /// </summary>
        private readonly Host host;

        public WebPartTests(Host host)
        {
            this.host = host;
        }

        [Fact]
        public void MailboxCalendarsAreListedInTileMode()
        {
            // Rows from all calendars are merged by start time: Team meeting today, Sales review
            // tomorrow, Customer visit in two days.
            string html = host.Get("mailboxes", host.Exchange + "Users='anna;Ben Ross|ben=#fde2e2' Template='Calendar;Subject;Location'", "?wp=1");
            Assert.Contains("<td>anna</td><td>Team meeting</td><td>Room 1</td>", html);
            Assert.True(html.IndexOf("Team meeting") < html.IndexOf("<td>Ben Ross</td><td>Sales review</td>"));
            Assert.True(html.IndexOf("Sales review") < html.IndexOf("Customer visit"));
            // Tile mode still carries the evaluation text and the dialog script loader.
            Assert.Contains("Evaluation Version", html);
            Assert.Contains("SP.SOD.executeFunc('sp.ui.dialog.js'", html);
        }

        [Fact]
        public void PublicFolderCalendarsAreFoundPathByPathPastTheFirstPage()
        {
            // AEtrace=1 lists the folders searched, and Events only appears after Archive 10 and
            // 11.
            string html = host.Get("folders", host.Exchange + "PublicFolders='Events/Holidays' Template='Calendar;Subject'", "?wp=1&AEtrace=1");
            Assert.Contains("<td>Holidays</td><td>Company holiday</td>", html);
            Assert.Contains("- Archive 10<br>- Archive 11<br>- Events<li>", html);
        }

        [Fact]
        public void GroupsAreReplacedByTheirMembersNestedGroupsIncluded()
        {
            // Sales expands to its member and to the member of its nested group, each shown by
            // display name.
            string html = host.Get("group", host.Exchange + "Users='Sales' Template='Calendar;Subject'", "?wp=1");
            Assert.Contains("<td>Ben Ross</td><td>Sales review</td>", html);
            Assert.Contains("<td>Carla Diaz</td><td>Trade fair</td>", html);
        }

        [Fact]
        public void AConnectedFieldValueReplacesTheUsers()
        {
            // The page script supplies a field provider that always returns "ben" and connects it
            // in Page_Load, before the part loads its calendars.
            string script = "<%@ Import Namespace=\"System.ComponentModel\" %><%@ Import Namespace=\"System.Web.UI.WebControls.WebParts\" %>" +
                "<script runat=\"server\">class Field : IWebPartField { public void GetFieldValue(FieldCallback callback) { callback(\"ben\"); }" +
                " public PropertyDescriptor Schema { get { return null; } } }\n" +
                "protected void Page_Load(object sender, EventArgs e) { connected.SetConnectionInterface(new Field()); }</script>";
            string html = host.Get("connected", host.Exchange + "Users='anna' Template='Calendar;Subject'", "?wp=1", script);
            Assert.Contains("<td>ben</td><td>Sales review</td>", html);
            Assert.DoesNotContain("Team meeting", html);
        }

        [Fact]
        public void NavigationButtonsMoveTheRangeBehindTheLicenceGate()
        {
            // The fifth argument goes into the Page directive; there is no query, so the page
            // renders in page mode.
            string html = host.Get("navigate", host.Exchange + "Users='anna' ShowButtons='true' Options='view=week|trace=1'", "", "",
                "EnableEventValidation=\"false\"");
            // Days back to Monday: Sunday (0) gives (0+6)%7 = 6, Wednesday (3) gives 2, Monday
            // gives 0.
            DateTime monday = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
            Assert.Contains(TestData.Range(monday, monday.AddDays(7)), html);
            // An image button posts its click coordinates as .x and .y under its unique name,
            // prefixed with the part id.
            html = host.PostBack(html, "navigate.aspx", new NameValueCollection { { "navigate$AEECcalnext.x", "3" }, { "navigate$AEECcalnext.y", "3" } });
            Assert.Contains("NextButton clicked", html);
            Assert.Contains(TestData.Range(monday.AddDays(7), monday.AddDays(14)), html);
            html = host.PostBack(html, "navigate.aspx", new NameValueCollection { { "navigate$AEECcalmonthview.x", "3" }, { "navigate$AEECcalmonthview.y", "3" } });
            // Month view takes the month of the Monday shown after the click, from its first day
            // to the first of the next month.
            DateTime first = new DateTime(monday.AddDays(7).Year, monday.AddDays(7).Month, 1);
            Assert.Contains(TestData.Range(first, first.AddMonths(1)), html);
            Assert.DoesNotContain("Team meeting</td>", html);
        }
    
        [Fact]
        public void ColumnsAreRenderedByTheirRules()
        {
            // The regex option rewrites "visit" to "call", and the Location entry wraps its value
            // in italics through {v}.
            string html = host.Get("columns", host.Exchange + "Users='anna;ben;carla' CategoryColors='Internal=#3a7bd5;Customer=#e67e22' Options='regex=visit~call' " +
                "Template='Subject;StartTime;EndTime;StartTime:yyyy-MM-dd;StartTime:fromto;EndTime;BusyType;Recurring;Meeting;Category;Email;Presence;Location=<i>{v}</i>'", "?wp=1");
            Assert.Contains("<td>Today 9 AM</td>", html);
            Assert.Contains("<td>Tomorrow 11 AM</td>", html);
            // The all-day Training event shows "all day" for its start and "Tonight" for its end.
            Assert.Contains("<td>all day</td><td>Tonight</td>", html);
            Assert.Contains(string.Format(TestData.US, "<td>{0:ddd}, {0:d}</td>", TestData.Day(3, 0)), html);
            // Customer visit starts at 13:00 and lasts 2.5 hours, so the fromto column shows 1:00
            // PM to 3:30 PM.
            Assert.Contains("<td>" + TestData.Day(2, 0).ToString("yyyy-MM-dd") + "</td><td>1:00 PM - 3:30 PM</td>", html);
            // The OOF status reads "out of office", and the Recurring and Meeting cells stay empty
            // for that event.
            Assert.Contains(">out of office</td><td></td><td></td>", html);
            Assert.Contains("recurring.gif", html);
            Assert.Contains("meeting.gif", html);
            Assert.Contains("background-color:#e67e22' title='Customer'", html);
            Assert.Contains("href='mailto:ben@contoso.test'", html);
            Assert.Contains("sip='carla@contoso.test'", html);
            Assert.Contains("<i>Berlin</i>", html);
            Assert.Contains("<td>Customer call</td>", html);

            // In itemlink, {calendar} becomes the calendar's display name, followed by the title
            // and target; the calendar colour fills the date box.
            html = host.Get("upcoming", host.Exchange + "Users='Anna|anna=#fde2e2' Template='Upcoming' Options='itemlink=/cal/{calendar},open,_blank'", "?wp=1");
            Assert.Contains("<td style=\"width:3%\"><div class=AEELdatebox style='width:50px;height:45px;border:1px solid silver;text-align:center;font:13px Segoe UI;padding-top:5px;background:#fde2e2'><p style='margin-top:7px'>Today</p></div>", html);
            Assert.Contains("<b><a href='/cal/Anna' title='open' target=_blank>Team meeting</a></b><br>9:00 AM - 10:00 AM", html);
            Assert.Contains(".AEELhidden {display:none}", html);
            Assert.Contains("</div></td><td class=\"AEELhidden\">Anna</td><td class=\"AEELhidden\">", html);

            // A template made of a single markup entry gives one cell with its placeholders
            // filled.
            html = host.Get("custom", host.Exchange + "Users='anna' Template='<div class=ev>{Subject} at {StartTime:HH:mm}</div>'", "?wp=1");
            Assert.Contains("<td><div class=ev>Team meeting at 09:00</div></td>", html);

            html = host.Get("list", host.Exchange + "Users='anna;carla' Template='List'", "?wp=1");
            // The List template's end column shows the weekday, short date and time of Team
            // meeting's end, inside nobr.
            Assert.Contains("<td>Today 9 AM</td><td>" + string.Format(TestData.US, "<nobr>{0:ddd}, {0:d} 10 AM</nobr>", DateTime.Today) + "</td><td>Team meeting</td><td>Room 1</td>", html);
            Assert.Contains("<td>Hall &lt;b&gt;4&lt;/b&gt;</td>", html);
            // Only users are listed, so the public folder holiday is absent.
            Assert.DoesNotContain("Company holiday", html);
        }

        [Fact]
        public void BusyAndCategoryLegendsFollowTheList()
        {
            string html = host.Get("legends", host.Exchange + "Users='anna;carla' Template='Subject;BusyType:color;Category' CategoryColors='Internal=#3a7bd5;Customer=#e67e22'", "?wp=1");
            // The busy legend gets a swatch per status colour, and the category legend gets a box
            // per CategoryColors entry.
            Assert.Contains("<span style='background-color:#ffcc33;display:inline-block;height:12px;cursor:pointer;vertical-align:sub'>", html);
            Assert.Contains("<td style='font-size:12px'>&nbsp;working elsewhere&nbsp;&nbsp;</td></tr></table>", html);
            Assert.Contains("background-color:#e67e22'></div>&nbsp;<span style='font-size:12px'>Customer</span>", html);
            // The four Localization names replace free, tentative, busy and out of office in that
            // order, so OOF shows the fourth.
            html = host.Get("localized", host.Exchange + "Users='anna' Template='Subject;BusyType' Localization='frei;mit Vorbehalt;belegt;abwesend'", "?wp=1");
            Assert.Contains("<td>Customer visit</td><td>abwesend</td>", html);
        }

        [Fact]
        public void RowsAreGroupedByMonthCalendarOrField()
        {
            string html = host.Get("bymonth", host.Exchange + "Users='anna' Template='Subject' Options='groupbymonth=1'", "?wp=1");
            // Month headers use the US month name of today's events.
            Assert.Contains("<span>" + DateTime.Today.ToString("MMMM", TestData.US) + "</span>", html);

            html = host.Get("bycalendar", host.Exchange + "Users='anna;ben' Template='Subject' Options='groupbycalendar=1'", "?wp=1");
            // Grouping by calendar moves the calendar name from the cells into the group headers,
            // each placed before its own events.
            Assert.DoesNotContain("<td>anna</td>", html);
            Assert.True(html.IndexOf("<span>anna</span>") < html.IndexOf("Customer visit"));
            Assert.True(html.IndexOf("Customer visit") < html.IndexOf("<span>ben</span>"));
            Assert.True(html.IndexOf("<span>ben</span>") < html.IndexOf("Sales review"));

            html = host.Get("byfield", host.Exchange + "Users='anna;ben' Template='Subject;Location' Options='groupby=Location'", "?wp=1");
            // Group rows can be expanded and collapsed through the isexp attribute, and groups are
            // ordered by their value: Berlin, Room 1, Room 2.
            Assert.Contains("<tr isexp=\"true\"><td colspan=\"3\"><a title=\"expand/collapse\"", html);
            Assert.True(html.IndexOf("Location: Berlin</td></tr>") < html.IndexOf("<td></td><td>Customer visit</td><td>Berlin</td>"));
            Assert.True(html.IndexOf("Location: Room 1") < html.IndexOf("Location: Room 2"));
            Assert.Contains("rows[i].getAttribute('isexp')", html);
        }

        [Fact]
        public void PagingShowsOnePageAtATime()
        {
            // With page size 2 the first page holds today's Training (midnight) and Team meeting
            // (9 AM); Sales review, tomorrow, comes third.
            string html = host.Get("paging", host.Exchange + "Users='anna;ben;carla' Template='Subject' PageSize='2' ShowPager='true'", "?wp=1");
            Assert.Contains("<td>Training</td>", html);
            Assert.DoesNotContain("Sales review", html);
            // The postback targets the grid by its unique name with the "Page$2" argument, as an
            // ASP.NET grid page command.
            html = host.PostBack(html, "paging.aspx?wp=1", new NameValueCollection { { "__EVENTTARGET", "paging$ctl00" }, { "__EVENTARGUMENT", "Page$2" } });
            Assert.Contains("<td>Sales review</td>", html);
            Assert.DoesNotContain("Training", html);
        }

        [Fact]
        public void AsyncModeWritesTheLoaderAndTheLayoutsPageLoadsTheList()
        {
            // Without ?wp=1 the page writes the async loader; PageReload of 5 minutes becomes 5 ×
            // 60 × 1000 = 300000 ms.
            string html = host.Get("async", host.Exchange + "Users='anna' PageReload='5' Options='trace=1'");
            Assert.Contains("/_layouts/15/AECalendarListViewWebpart/AECalendarListView.aspx?IsDlg=1&aecvkey=async&tik=' + tik + ' #AECVajax')", html);
            Assert.Contains("setInterval(AECVAsync,300000)", html);
            // The layouts page, requested with the part's id as aecvkey, reads the arguments
            // cached under that id and renders the list.
            html = new System.Net.WebClient().DownloadString(host.Url + "_layouts/15/AECalendarListViewWebpart/AECalendarListView.aspx?IsDlg=1&aecvkey=async&tik=1");
            Assert.Contains("<div id='AECVajax'>", html);
            Assert.Contains("Cache Key=AECVArgs_async", html);
            Assert.Contains("anna: 2 events", html);
            Assert.Contains("AEECLVpageReload", html);
        }

        [Fact]
        public void TileModeTakesOptionsFromTheQueryAndSPFxResizesItsFrame()
        {
            // Query options override the part's own, so nbrdays=1 keeps only today's event, and
            // ifr=7 names the frame AEIF_7 to resize.
            string html = host.Get("spfx", host.Exchange + "Users='anna' Template='Subject' Options='nbrdays=14'", "?wp=1&ifr=7&options=nbrdays=1");
            Assert.Contains("<td>Team meeting</td>", html);
            Assert.DoesNotContain("Customer visit", html);
            Assert.Contains("window.parent.document.getElementById('AEIF_7').height=document.getElementById('spfx').scrollHeight", html);
        }

        [Fact]
        public void TheDisableSwitchRendersNothing()
        {
            string html = host.Get("disabled", host.Exchange + "Users='anna'", "?wp=1&AEdisabled=1");
            // AEdisabled leaves only the part's empty wrapper div.
            Assert.Contains("<div id=\"disabled\" class=\"\"></div>", html);
        }

        [Fact]
        public void TraceMasksThePasswords()
        {
            string html = host.Get("trace", host.Exchange + "Users='anna' PageReload='5'", "?AEtrace=1");
            // The trace joins popup arguments with ¬ and writes asterisks in place of the
            // passwords, so the real password text never appears.
            Assert.Contains("<li>Popup Arguments=svc¬******¬******¬file://", html);
            Assert.DoesNotContain("secret", html);
        }

        [Fact]
        public void HeaderFooterCssAndClassAreApplied()
        {
            // {date} renders as today's long date and css is linked from /_layouts/15/styles;
            // wpclass becomes the wrapper's class.
            string html = host.Get("decor", host.Exchange + "Users='anna' Options='header=<h3>Events of {date}</h3>|footer=<small>as of {time}</small>|css=team.css|wpclass=teamcal'", "?wp=1");
            Assert.Contains("<link href=\"/_layouts/15/styles/team.css\" rel=\"stylesheet\" />", html);
            Assert.Contains("<div id=\"decor\" class=\"teamcal\"><h3>Events of " + DateTime.Today.ToString("D", TestData.US) + "</h3>", html);
            Assert.Contains("<small>as of ", html);
        }

        [Fact]
        public void TheServiceUrlFallsBackToTheStaticUrl()
        {
            // Both autodiscover methods fail for the test mail domain, so the static Domain URL is
            // used and events still load.
            string html = host.Get("discover", host.Exchange + "Users='anna' Options='trace=1'", "?wp=1");
            Assert.Contains("Error Autodiscover Url first method", html);
            Assert.Contains("Trying GET redirect URL on non-SSL URL 'http://autodiscover.contoso.test/autodiscover/autodiscover.xml'", html);
            Assert.Contains("Second Autodiscover Url failed, use static Web Service URL", html);
            Assert.Contains("<td>Team meeting</td>", html);

            // Without a Domain, and with office365=0, no service URL remains, so the service error
            // shows.
            html = host.Get("nourl", host.Account + "Users='anna' Options='office365=0'", "?wp=1");
            Assert.Contains("Exchange Service Error", html);
        }

        [Fact]
        public void CachedEventsAreKeptForTheRetentionTime()
        {
            // A private store file lets the test change events between requests.
            string store = Path.Combine(host.Site, "cache.xml");
            string attributes = host.Account + "Domain='file://" + store + "' Users='anna' Template='Subject' ";
            File.WriteAllText(store, "<Exchange><Mailbox Address='anna@contoso.test'>" + TestData.Event("Original", TestData.Day(1, 8), 1, "") + "</Mailbox></Exchange>");
            Assert.Contains("Original", host.Get("cached", attributes + "CacheDuration='5'", "?wp=1"));
            File.WriteAllText(store, "<Exchange><Mailbox Address='anna@contoso.test'>" + TestData.Event("Changed", TestData.Day(1, 8), 1, "") + "</Mailbox></Exchange>");
            // The same id with CacheDuration still returns the first event after the file changed,
            // while a page without a cache duration reads the new one.
            Assert.Contains("Original", host.Get("cached", attributes + "CacheDuration='5'", "?wp=1"));
            Assert.Contains("Changed", host.Get("uncached", attributes, "?wp=1"));
        }

        [Fact]
        public void TimesFollowTheOffsetTheDefaultTimeZoneAndDst()
        {
            TimeZoneInfo tokyo = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tokyo");
            string html = host.Get("tokyo", host.Exchange + "Users='anna' Template='Subject;StartTime:HH:mm' TimeZoneOffset='30' Options='defaulttimezone=Asia/Tokyo'", "?wp=1");
            // The expected time is the event's local start converted to Tokyo time plus the
            // 30-minute offset.
            Assert.Contains("<td>Customer visit</td><td>" + TimeZoneInfo.ConvertTime(TestData.Day(2, 13), tokyo).AddMinutes(30).ToString("HH:mm") + "</td>", html);

            // Moves the next 1 July and 1 February to at least two days ahead, so both fall within
            // nbrdays=400 of today.
            DateTime summer = new DateTime(DateTime.Today.Year, 7, 1), winter = new DateTime(DateTime.Today.Year, 2, 1);
            while (summer < DateTime.Today.AddDays(2)) summer = summer.AddYears(1);
            while (winter < DateTime.Today.AddDays(2)) winter = winter.AddYears(1);
            string store = Path.Combine(host.Site, "dst.xml");
            // Events are marked UTC at 10:00, so Event leaves them unconverted, and the expected
            // Berlin times follow from that fixed UTC hour.
            File.WriteAllText(store, "<Exchange><Mailbox Address='anna@contoso.test'>" + TestData.Event("Summer", DateTime.SpecifyKind(summer.AddHours(10), DateTimeKind.Utc), 1, "") +
                TestData.Event("Winter", DateTime.SpecifyKind(winter.AddHours(10), DateTimeKind.Utc), 1, "") + "</Mailbox></Exchange>");
            html = host.Get("dst", host.Account + "Domain='file://" + store + "' Users='anna' Template='Subject;StartTime:HH:mm' Options='nbrdays=400|defaulttimezone=Europe/Berlin|dst=1'", "?wp=1");
            Assert.Contains("<td>Summer</td><td>13:00</td>", html);
            Assert.Contains("<td>Winter</td><td>11:00</td>", html);
        }

        [Fact]
        public void TheEditorPartShowsTheProductAndVersion()
        {
            // The script overrides the page's Render to write the part's editor parts after the
            // page itself.
            string script = "<%@ Import Namespace=\"System.Web.UI.WebControls.WebParts\" %><script runat=\"server\">protected override void Render(HtmlTextWriter writer)" +
                " { base.Render(writer); foreach (EditorPart editor in editing.CreateEditorParts()) editor.RenderControl(writer); }</script>";
            string html = host.Get("editing", host.Exchange + "Users='anna'", "", script);
            Assert.Contains("id=\"editing_editorPart\"", html);
            Assert.Contains("Calendar List View Web Part", html);
            Assert.Contains("Version 1.0.44", html);
        }

        [Fact]
        public void TheLicenceGateHoldsInPageMode()
        {
            // In page mode with a licence key, the gate script is written and neither rows nor the
            // evaluation text are shown.
            string html = host.Get("gate", host.Exchange + "Users='anna' LicenseKey='ABCD-1234-EFGH'");
            Assert.Contains("<div id=\"gate\" class=\"AEEL AEWebpart\"><br><script type=\"text/javascript\">", html);
            Assert.DoesNotContain("Team meeting", html);
            Assert.DoesNotContain("Evaluation Version", html);
        }
    }
}
