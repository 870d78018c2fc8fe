/*
 * Turns the settings collected in CreateChildControls into grid content during OnPreRender.
 * ReadTemplate decides the grid columns, ReadCalendars decides which mailboxes are read, and
 * SetRange fixes the date range from the current view and date. LoadEvents fetches the events
 * through Exchange Web Services into a DataTable, which is cached per web part and range when a
 * cache duration is set, and the table is then sorted, filtered and bound to the grid. Each step
 * records problems in errorLog instead of throwing, so the remaining calendars still appear.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.Exchange.WebServices.Data;

namespace AECalendarListViewWebpart
{
    public partial class AECalendarListView : System.Web.UI.WebControls.WebParts.WebPart
    {
        /// <summary>
        /// Used only when the Domain property is empty and the "office365" option is on.
        /// </summary>
        private const string Office365ServiceURL = "https://outlook.office365.com/EWS/Exchange.asmx";
        /// <summary>
        /// The "defaulttimezone" option replaces this zone in LoadEvents. It is also the zone that
        /// ShiftTime checks for daylight saving.
        /// </summary>
        private TimeZoneInfo serviceTimeZone = TimeZoneInfo.Local;

        /// <summary>
        /// Loads the events of every calendar in the current range and binds them to the grid. It
        /// runs after the button events, so a click has already moved curDate and curView.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // firstLoad means only the setup ran in CreateChildControls, so this request shows no
            // events.
            if (isDisabled || firstLoad) return;
            if (trace) debugLog += "<li><b>PreRender</b>";

            ReadTemplate();
            for (int i = 0; i < columns.Length; i++)
            {
                BoundField field = new BoundField();
                field.DataField = columns[i];
                field.HeaderText = headers[i];
                // The last hiddens.Length columns are the hidden ones, because ReadTemplate
                // appends them at the end.
                if (i >= columns.Length - hiddens.Length)
                    field.ItemStyle.CssClass = field.HeaderStyle.CssClass = "AEELhidden";
                gridView.Columns.Add(field);
            }
            // A CSS rule that hides the AEELhidden class is appended to cssStyle.
            if (hiddens.Length > 0) cssStyle += " .AEELhidden {display:none}";
            if (!string.IsNullOrEmpty(groupBy))
            {
                // headers equal the column names, so the group's display name is the column name,
                // or groupBy itself when no column has that name.
                int g = Array.IndexOf(columns, groupBy);
                groupDisplayName = g >= 0 ? headers[g] : groupBy;
                gridView.AllowGrouping = true;
                gridView.GroupField = groupBy;
                gridView.GroupFieldDisplayName = groupDisplayName;
            }
            // Busy colours are split by ';' in the same way as the busy-type names.
            busyColors = _BusyTypeColor.Split(';');
            mailDomain = _MailDomain;
            string[] mailboxes = ReadCalendars();
            // SetRange has to run before the cache key is built, because the key contains the
            // range.
            SetRange();

            // The key combines the web part ID with the range ticks, so each navigated period is
            // cached separately.
            string cacheKey = "AECVData_" + this.ID + "_" + date1.Ticks + "_" + date2.Ticks;
            DataTable table = _CacheDuration > 0 ? (DataTable)HttpContext.Current.Cache[cacheKey] : null;
            if (table == null)
            {
                table = LoadEvents(mailboxes);
                // Only an error-free load is cached, so a failed calendar is retried on the next
                // request rather than staying missing for the cache duration.
                if (_CacheDuration > 0 && errorLog == "")
                    HttpContext.Current.Cache.Insert(cacheKey, table, null, DateTime.Now.AddMinutes(_CacheDuration), TimeSpan.Zero);
            }
            else if (trace) debugLog += "<li>Events from cache " + cacheKey;
            // This flag records whether any loaded event has the working-elsewhere status.
            freeBusyElsewhere = table.Select("BusyType = " + (int)LegacyFreeBusyStatus.WorkingElsewhere).Length > 0;

            try
            {
                DataView view = new DataView(table);
                string sort = _SortBy.Replace(';', ',');
                // The grouping column is sorted first so that each group's rows are adjacent.
                // SortBy "StartTime;Subject" with groupbycalendar gives
                // "Calendar,StartTime,Subject".
                string first = groupByCalendar ? "Calendar" : groupBy;
                if (!string.IsNullOrEmpty(first)) sort = string.IsNullOrEmpty(sort) ? first : first + "," + sort;
                view.Sort = sort;
                // RowFilter uses DataView expression syntax. An invalid sort or filter throws, is
                // logged below, and leaves the grid unbound.
                view.RowFilter = _PropertyFilter;
                gridView.DataSource = view;
                gridView.DataBind();
            }
            catch (Exception ex)
            {
                errorLog += "<br>Sort or Filter Error: " + ex.Message;
            }
            // noErrors also counts errors logged earlier in CreateChildControls.
            noErrors = errorLog == "";
        }

        /// <summary>
        /// Splits the field template into columns, formats (":format" or "=html") and headers, and
        /// appends as hidden columns what an "=html" entry reads but the template lacks.
        /// </summary>
        private void ReadTemplate()
        {
            string template = _Template;
            if (template == "Upcoming")
            {
                // Upcoming shows a date box column next to an HTML subject.
                template = "StartTime=datebox;Subject=<div class=AEELupcoming><b>{Subject}</b><br>[time][until]</div>";
                showUpcomingEvents = true;
            }
            else if (template == "List")
            {
                template = "StartTime;EndTime;Subject;Location";
            }

            List<string> names = new List<string>();
            List<string> forms = new List<string>();
            // A template starting with '<' is a whole HTML template. Its columns are the names in
            // {Name} or {Name:format}, each taken once, in order of first appearance, with no
            // format.
            if (template.StartsWith("<"))
            {
                customTemplate = template;
                foreach (Match m in Regex.Matches(template, @"\{(\w+)(:[^}]*)?\}"))
                {
                    if (!names.Contains(m.Groups[1].Value)) { names.Add(m.Groups[1].Value); forms.Add(""); }
                }
            }
            else
            {
                foreach (string entry in template.Split(';'))
                {
                    // The entry is split at the first ':' or '='. For example, "StartTime:HH:mm"
                    // gives the name "StartTime" and the format ":HH:mm". An entry starting with
                    // either character keeps its whole text as the name.
                    int pos = entry.IndexOfAny(new char[] { ':', '=' });
                    names.Add(pos > 0 ? entry.Substring(0, pos) : entry);
                    forms.Add(pos > 0 ? entry.Substring(pos) : "");
                }
            }
            // When grouping by calendar, the Calendar column is placed first unless it already is.
            if (groupByCalendar && names[0] != "Calendar") { names.Insert(0, "Calendar"); forms.Insert(0, ""); }

            List<string> hidden = new List<string>();
            for (int i = 0; i < names.Count; i++)
            {
                if (!forms[i].StartsWith("=")) continue;
                string needs = "";
                foreach (Match m in Regex.Matches(forms[i], @"\{(\w+)\}")) needs += m.Groups[1].Value + ";";
                // For example, "Subject=<b>{Subject}</b>[time][until]" needs Subject, StartTime
                // and EndTime.
                if (forms[i].Contains("[time]") || forms[i].Contains("[date]")) needs += "StartTime;";
                if (forms[i].Contains("[until]")) needs += "EndTime;";
                if (forms[i] == "=datebox") needs += "StartTime;Calendar;";
                // An "=html" column's cell is replaced by its html, so only its own entry or a
                // column without html still holds the value.
                foreach (string name in needs.Split(';'))
                {
                    // A need is skipped when it is empty, "v", the entry's own column, or a column
                    // without HTML. Otherwise it is appended once per entry as a hidden column.
                    if (name == "" || name == "v" || name == names[i] || Enumerable.Range(0, names.Count).Any(j => names[j] == name && !forms[j].StartsWith("="))) continue;
                    names.Add(name);
                    forms.Add("");
                    hidden.Add(name);
                }
            }

            // Headers are the column names themselves.
            columns = names.ToArray();
            headers = names.ToArray();
            formats = forms.ToArray();
            hiddens = hidden.ToArray();
            // These flags record whether the template uses the BusyType or Category column.
            usesBusyColumn = names.Contains("BusyType");
            usesCategory = names.Contains("Category");
            if (trace) debugLog += "<li>Columns=" + string.Join(";", columns) + " hidden=" + string.Join(";", hiddens);
        }

        /// <summary>
        /// Reads the calendars, "[Display name|]mailbox[=colour]" separated by semicolons, from the
        /// connection value or else from Users. A group is replaced by its members. Fills users and
        /// userColors and returns the mailbox addresses.
        /// </summary>
        private string[] ReadCalendars()
        {
            // The connection value, myField, takes precedence over the Users property.
            string list = string.IsNullOrEmpty(myField) ? _Users : myField;
            List<string[]> calendars = new List<string[]>();
            foreach (string entry in list.Split(';'))
            {
                if (entry.Trim() == "") continue;
                string[] calendar = SplitCalendar(entry.Trim());
                // The list is cleared for every entry, so the members found belong only to this
                // entry.
                GroupMemberNames.Clear();
                ResolveADGroup(SPContext.Current.Web, calendar[1], false);
                // An entry that resolves to no members stays as one calendar. Group members get no
                // colour, because their "name|local part" entries carry none.
                if (GroupMemberNames.Count == 0) calendars.Add(calendar);
                foreach (string member in GroupMemberNames) calendars.Add(SplitCalendar(member));
            }

            users = new string[calendars.Count];
            userColors = new string[calendars.Count];
            string[] mailboxes = new string[calendars.Count];
            for (int u = 0; u < calendars.Count; u++)
            {
                users[u] = calendars[u][0];
                userColors[u] = calendars[u][2];
                // A mailbox without '@' gets mailDomain appended, so "bob" becomes "bob@" plus
                // mailDomain.
                mailboxes[u] = calendars[u][1].Contains("@") ? calendars[u][1] : calendars[u][1] + "@" + mailDomain;
                if (trace) debugLog += "<li>Calendar " + users[u] + "=" + mailboxes[u] + "|" + userColors[u];
            }
            return mailboxes;
        }

        /// <summary>Splits "[Display name|]mailbox[=colour]" into name, mailbox and colour.</summary>
        private static string[] SplitCalendar(string entry)
        {
            string color = "";
            // Only an '=' after the first character starts the colour. "Sales|sales=red" gives the
            // name "Sales", the mailbox "sales" and the colour "red".
            int pos = entry.IndexOf('=');
            if (pos > 0)
            {
                color = entry.Substring(pos + 1);
                entry = entry.Substring(0, pos);
            }
            pos = entry.IndexOf('|');
            // Without '|', pos is -1 and Substring(0) returns the whole entry, so "bob" is both
            // the name and the mailbox.
            return new string[] { pos >= 0 ? entry.Substring(0, pos) : entry, entry.Substring(pos + 1), color };
        }

        /// <summary>
        /// Sets date1 and date2: the next nbrDaysToShow days, unless a button chose a date; else
        /// a day, a week or a month from curDate, times nbrPeriods. Also sets the navigation title.
        /// </summary>
        private void SetRange()
        {
            // A positive day count, with no override set, shows today plus that many days, so 7
            // gives today up to today + 7.
            if (nbrDaysToShow > 0 && !overrideDateFilter)
            {
                date1 = DateTime.Today;
                date2 = date1.AddDays(nbrDaysToShow);
            }
            else
            {
                date1 = curDate;
                // nbrPeriods multiplies the period. For example, a week view with 2 periods spans
                // 14 days from curDate.
                if (curView == AEFC_VIEW_DAY) date2 = curDate.AddDays(nbrPeriods);
                else if (curView == AEFC_VIEW_WEEK) date2 = curDate.AddDays(7 * nbrPeriods);
                else date2 = curDate.AddMonths(nbrPeriods);
            }
            if (navTitle != null)
            {
                string title;
                // The month title adds the year only for another year, or when the "currentyear"
                // option is set.
                if (curView == AEFC_VIEW_DAY) title = string.Format("{0:D}", curDate);
                else if (curView == AEFC_VIEW_WEEK) title = weekOf + " " + string.Format("{0:d}", curDate);
                else title = string.Format("{0:MMMM}", curDate) + (curDate.Year != DateTime.Today.Year || showCurrentYear ? " " + curDate.Year : "");
                navTitle.Text = "&nbsp;&nbsp;" + title;
            }
            if (trace) debugLog += "<li>Range=" + date1 + " - " + date2;
        }

        /// <summary>
        /// Connects to Exchange and reads the events of every mailbox and public folder calendar.
        /// A calendar that fails adds a line to errorLog and the others still load.
        /// </summary>
        private DataTable LoadEvents(string[] mailboxes)
        {
            // Column names match the template field names used in the sort, filter and group
            // expressions.
            DataTable table = new DataTable();
            table.Columns.Add("Calendar");
            table.Columns.Add("Subject");
            table.Columns.Add("StartTime", typeof(DateTime));
            table.Columns.Add("EndTime", typeof(DateTime));
            table.Columns.Add("Location");
            table.Columns.Add("BusyType", typeof(int));
            table.Columns.Add("Recurring", typeof(bool));
            table.Columns.Add("Meeting", typeof(bool));
            table.Columns.Add("Category");
            table.Columns.Add("Email");
            table.Columns.Add("Presence");

            ExchangeService service;
            try
            {
                if (!string.IsNullOrEmpty(defaultTimeZone)) serviceTimeZone = TimeZoneInfo.FindSystemTimeZoneById(defaultTimeZone);
                // The service requests Exchange2010_SP2, with times given in serviceTimeZone.
                service = new ExchangeService(ExchangeVersion.Exchange2010_SP2, serviceTimeZone);
                service.Credentials = new WebCredentials(_Username, _Password);
                // This callback is set on ServicePointManager, so it applies to every HTTPS
                // connection in the process, not only to this service.
                ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
                // The Domain property holds the service URL here, and the Office 365 address is
                // used only when it is empty.
                ExchWebServiceURL = _Domain;
                if (string.IsNullOrEmpty(ExchWebServiceURL) && office365) ExchWebServiceURL = Office365ServiceURL;
                // An account without '@' is completed with mailDomain before the lookup. The
                // result is kept in ServiceUrlFound.
                ServiceUrlFound = GetAutoDiscoverURL(service, _Username.Contains("@") ? _Username : _Username + "@" + mailDomain);
                if (trace) debugLog += "<li>Web Service URL=" + service.Url + " (autodiscovered: " + ServiceUrlFound + ")";
            }
            catch (Exception ex)
            {
                errorLog += "<br>Exchange Service Error: " + ex.Message;
                // A setup failure returns the empty table, so the grid shows its empty-data text.
                return table;
            }

            // The same date range applies to every calendar.
            CalendarView view = new CalendarView(date1, date2);
            for (int u = 0; u < mailboxes.Length; u++)
            {
                try
                {
                    // users and mailboxes share their indices because ReadCalendars fills both in
                    // one loop.
                    AddEvents(table, service.FindAppointments(new FolderId(WellKnownFolderName.Calendar, new Mailbox(mailboxes[u])), view), users[u], mailboxes[u]);
                }
                catch (Exception ex)
                {
                    errorLog += "<br>Calendar Error (" + users[u] + "): " + ex.Message;
                }
            }

            dump = "";
            foreach (string path in _PublicFolders.Split(';'))
            {
                if (path.Trim() == "") continue;
                try
                {
                    // A path such as "A/B/C" is walked down from the public folders root one level
                    // at a time. A missing level throws into the catch, and the calendar is named
                    // after its last segment.
                    string[] names = path.Trim().Split('/');
                    FolderId folder = new FolderId(WellKnownFolderName.PublicFoldersRoot);
                    foreach (string name in names)
                    {
                        folder = FindPublicFolder(service, folder, name);
                        if (folder == null) throw new Exception("public folder '" + name + "' not found");
                    }
                    AddEvents(table, service.FindAppointments(folder, view), names[names.Length - 1], "");
                }
                catch (Exception ex)
                {
                    errorLog += "<br>Public Folder Error (" + path + "): " + ex.Message;
                }
            }
            // dump is reset before the public folder loop and added to the log only when tracing.
            if (trace) debugLog += dump;
            return table;
        }

        /// <summary>
        /// Appends one row per appointment, with the values in the order of the table's columns.
        /// The email value fills both Email and Presence, and public folders pass an empty one.
        /// </summary>
        private void AddEvents(DataTable table, IEnumerable<Appointment> appointments, string calendar, string email)
        {
            int count = 0;
            foreach (Appointment a in appointments)
            {
                int busy = (int)a.LegacyFreeBusyStatus;
                // A NoData status is replaced by defaultFreeBusy, unless that value is 100, which
                // keeps NoData.
                if (a.LegacyFreeBusyStatus == LegacyFreeBusyStatus.NoData && defaultFreeBusy != 100) busy = defaultFreeBusy;
                // Only the first category is kept, or an empty string when there is none.
                table.Rows.Add(calendar, a.Subject, ShiftTime(a.Start), ShiftTime(a.End), a.Location, busy, a.IsRecurring, a.IsMeeting,
                    a.Categories.Count > 0 ? a.Categories[0] : "", email, email);
                count++;
            }
            if (trace) debugLog += "<li>" + calendar + ": " + count + " events";
        }

        /// <summary>Adds the time zone offset, and one hour in daylight saving time when dst=1.</summary>
        private DateTime ShiftTime(DateTime time)
        {
            // With an offset of 60, the "dst" option on and a summer date, 10:00 becomes 12:00. A
            // negative offset moves the time earlier.
            time = time.AddMinutes(_TimeZoneOffset);
            if (correctDST && serviceTimeZone.IsDaylightSavingTime(time)) time = time.AddHours(1);
            return time;
        }
    }
}
