using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using Xunit;

namespace AECalendarListViewWebpart.Tests
{
    /// <summary>One test for each job that the web part offers, through pages served by the host.</summary>
    [Collection("host")]
    public class JobTests
    {
        private readonly Host host;
        private readonly string exchange;

        public JobTests(Host host)
        {
            this.host = host;
            exchange = "Username='svc' Password='secret' MailDomain='contoso.test' Domain='file://" + host.Site + "/store.xml' ";
        }

        private static string Range(DateTime from, DateTime to)
        {
            CultureInfo us = CultureInfo.GetCultureInfo("en-US");
            return "Range=" + from.ToString(us) + " - " + to.ToString(us);
        }

        [Fact]
        public void MailboxCalendarsAreListedInTileMode()
        {
            string html = host.Get("mailboxes", exchange + "Users='anna;Ben Ross|ben=#fde2e2' Template='Calendar;Subject;Location'", "?wp=1");
            Assert.Contains("<td>anna</td><td>Team meeting</td><td>Room 1</td>", html);
            Assert.True(html.IndexOf("Team meeting") < html.IndexOf("<td>Ben Ross</td><td>Sales review</td>"));
            Assert.True(html.IndexOf("Sales review") < html.IndexOf("Customer visit"));
            Assert.Contains("Evaluation Version", html);
        }

        [Fact]
        public void PublicFolderCalendarsAreFoundPathByPathPastTheFirstPage()
        {
            string html = host.Get("folders", exchange + "PublicFolders='Events/Holidays' Template='Calendar;Subject'", "?wp=1&AEtrace=1");
            Assert.Contains("<td>Holidays</td><td>Company holiday</td>", html);
            Assert.Contains("- Archive 10<br>- Archive 11<br>- Events<li>", html);
        }

        [Fact]
        public void GroupsAreReplacedByTheirMembersNestedGroupsIncluded()
        {
            string html = host.Get("group", exchange + "Users='Sales' Template='Calendar;Subject'", "?wp=1");
            Assert.Contains("<td>Ben Ross</td><td>Sales review</td>", html);
            Assert.Contains("<td>Carla Diaz</td><td>Trade fair</td>", html);
        }

        [Fact]
        public void AConnectedFieldValueReplacesTheUsers()
        {
            string script = "<%@ Import Namespace=\"System.ComponentModel\" %><%@ Import Namespace=\"System.Web.UI.WebControls.WebParts\" %>" +
                "<script runat=\"server\">class Field : IWebPartField { public void GetFieldValue(FieldCallback callback) { callback(\"ben\"); }" +
                " public PropertyDescriptor Schema { get { return null; } } }\n" +
                "protected void Page_Load(object sender, EventArgs e) { connected.SetConnectionInterface(new Field()); }</script>";
            string html = host.Get("connected", exchange + "Users='anna' Template='Calendar;Subject'", "?wp=1", script);
            Assert.Contains("<td>ben</td><td>Sales review</td>", html);
            Assert.DoesNotContain("Team meeting", html);
        }

        [Fact]
        public void NavigationButtonsMoveTheRangeBehindTheLicenceGate()
        {
            string html = host.Get("navigate", exchange + "Users='anna' ShowButtons='true' Options='view=week|trace=1'", "", "",
                "EnableEventValidation=\"false\"");
            DateTime monday = DateTime.Today.AddDays(1 - (int)DateTime.Today.DayOfWeek);
            Assert.Contains(Range(monday, monday.AddDays(7)), html);
            html = host.PostBack(html, "navigate.aspx", new NameValueCollection { { "navigate$AEECcalnext.x", "3" }, { "navigate$AEECcalnext.y", "3" } });
            Assert.Contains("NextButton clicked", html);
            Assert.Contains(Range(monday.AddDays(7), monday.AddDays(14)), html);
            html = host.PostBack(html, "navigate.aspx", new NameValueCollection { { "navigate$AEECcalmonthview.x", "3" }, { "navigate$AEECcalmonthview.y", "3" } });
            DateTime first = new DateTime(monday.AddDays(7).Year, monday.AddDays(7).Month, 1);
            Assert.Contains(Range(first, first.AddMonths(1)), html);
            Assert.DoesNotContain("Team meeting</td>", html);
        }
    }
}
