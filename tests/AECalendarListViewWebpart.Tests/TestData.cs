/*
 * Builds the data that the host serves: a site directory of users and groups, an Exchange store
 * whose events are placed relative to today, and helpers that format expected values. Store is
 * built once, when the class is first used, so its times are fixed from that moment. Event writes
 * UTC times with a Z suffix, so the part has to convert them back to local time, and Range and US
 * give expected strings that do not depend on the machine's culture.
 */
using System;
using System.Globalization;
using System.Linq;

namespace AECalendarListViewWebpart.Tests
{
    /// <summary>The site data and the Exchange store that the tests serve, with events from today on.</summary>
    public static class TestData
    {
        /// <summary>
        /// One user at top level and a group holding a user and a nested group with one more user,
        /// so group expansion must recurse.
        /// </summary>
        public const string SiteData = @"<Site Title='Team Site'>
  <User Login='i:0#.w|contoso\anna' Name='Anna Berg' Email='anna@contoso.test'/>
  <Group Login='c:0+.w|s-1-5-21-7' Name='Sales'>
    <User Login='i:0#.w|contoso\ben' Name='Ben Ross' Email='ben@contoso.test'/>
    <Group Login='c:0+.w|s-1-5-21-8' Name='Sales Leads'><User Login='i:0#.w|contoso\carla' Name='Carla Diaz' Email='carla@contoso.test'/></Group>
  </Group>
</Site>";

        /// <summary>
        /// The account entry matches Host.Account; eleven Archive folders come before Events, so
        /// finding Events/Holidays needs more than the first page of results.
        /// </summary>
        public static readonly string Store = "<Exchange><Account Name='svc' Password='secret'/><Mailbox Address='anna@contoso.test'>" +
            Event("Team meeting", Day(0, 9), 1, "Location='Room 1' Status='Busy' Recurring='true' Meeting='true' Categories='Internal'") +
            Event("Customer visit", Day(2, 13), 2.5, "Location='Berlin' Status='OOF' Categories='Customer;Internal'") +
            "</Mailbox><Mailbox Address='ben@contoso.test'>" + Event("Sales review", Day(1, 11), 1, "Location='Room 2' Status='Tentative'") +
            "</Mailbox><Mailbox Address='carla@contoso.test'>" + Event("Training", Day(0, 0), 24, "Status='Free'") +
            Event("Trade fair", Day(3, 0), 24, "Location='Hall &lt;b&gt;4&lt;/b&gt;' Status='WorkingElsewhere'") + "</Mailbox>" +
            string.Concat(Enumerable.Range(1, 11).Select(i => "<PublicFolder Name='Archive " + i + "'/>")) +
            "<PublicFolder Name='Events'><PublicFolder Name='Holidays'>" + Event("Company holiday", Day(5, 0), 24, "Status='NoData'") +
            "</PublicFolder></PublicFolder></Exchange>";

        /// <summary>
        /// Fixed culture for expected dates and times, whatever the test machine's culture is.
        /// </summary>
        public static readonly CultureInfo US = CultureInfo.GetCultureInfo("en-US");

        /// <summary>The range as the trace shows it.</summary>
        public static string Range(DateTime from, DateTime to)
        {
            // DateTime.ToString with a culture uses the general pattern, a short date plus long
            // time, for both ends.
            return "Range=" + from.ToString(US) + " - " + to.ToString(US);
        }

        /// <summary>A local time, days from today.</summary>
        public static DateTime Day(int days, double hour)
        {
            // Day(2, 13) is 1 PM local time two days from today, and Day(0, 0) is midnight today.
            return DateTime.Today.AddDays(days).AddHours(hour);
        }

        public static string Event(string subject, DateTime start, double hours, string attributes)
        {
            // Local start and end are converted to UTC in the sortable "s" format plus Z, and the
            // end is start plus hours, so 2.5 gives 2 h 30 min; subject and attributes go in
            // unescaped, so callers escape markup themselves.
            return "<Appointment Subject='" + subject + "' Start='" + start.ToUniversalTime().ToString("s") + "Z' End='" +
                start.AddHours(hours).ToUniversalTime().ToString("s") + "Z' " + attributes + "/>";
        }
    }
}
