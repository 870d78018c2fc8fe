// Replacement of the Exchange Web Services client and of the Exchange server in one, with only the
// members that the web part calls. Every answer is computed from a store document read from
// ExchangeService.Url (file: or http:), for example:
// <Exchange>
//   <Account Name="svc" Password="pw"/>
//   <Mailbox Address="anna@contoso.test">
//     <Appointment Subject="Review" Start="2026-12-14T09:00:00Z" End="2026-12-14T10:00:00Z" Location="Room 1"
//       Status="Busy" Recurring="true" Meeting="true" Categories="Red;Blue"/>
//   </Mailbox>
//   <PublicFolder Name="Events"><PublicFolder Name="Holidays"><Appointment .../></PublicFolder></PublicFolder>
// </Exchange>
// When the store lists any Account, the credentials must match one of them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion
    {
        Exchange2010_SP2
    }

    public enum WellKnownFolderName
    {
        Calendar,
        PublicFoldersRoot
    }

    public enum OffsetBasePoint
    {
        Beginning
    }

    public enum LegacyFreeBusyStatus
    {
        Free,
        Tentative,
        Busy,
        OOF,
        WorkingElsewhere,
        NoData
    }

    public delegate bool AutodiscoverRedirectionUrlValidationCallback(string redirectionUrl);

    public class WebCredentials
    {
        internal readonly string Username;
        internal readonly string Password;

        public WebCredentials(string username, string password)
        {
            Username = username;
            Password = password;
        }
    }

    public class Mailbox
    {
        internal readonly string Address;

        public Mailbox(string smtpAddress)
        {
            Address = smtpAddress;
        }
    }

    public class FolderId
    {
        internal readonly WellKnownFolderName Name;
        internal readonly Mailbox Mailbox;
        internal readonly XElement Folder;

        public FolderId(WellKnownFolderName folderName) : this(folderName, null)
        {
        }

        public FolderId(WellKnownFolderName folderName, Mailbox mailbox)
        {
            Name = folderName;
            Mailbox = mailbox;
        }

        internal FolderId(XElement folder)
        {
            Folder = folder;
        }
    }

    public class PropertyDefinition
    {
    }

    public static class FolderSchema
    {
        public static readonly PropertyDefinition DisplayName = new PropertyDefinition();
        public static readonly PropertyDefinition Id = new PropertyDefinition();
    }

    /// <summary>Which properties to load; this replacement always loads all of them.</summary>
    public class PropertySet
    {
        public PropertySet(params PropertyDefinition[] properties)
        {
        }
    }

    public class FolderView
    {
        internal readonly int PageSize;

        public FolderView(int pageSize, int offset)
        {
            PageSize = pageSize;
            Offset = offset;
        }

        public int Offset { get; set; }
        public OffsetBasePoint OffsetBasePoint { get; set; }
        public PropertySet PropertySet { get; set; }
    }

    public class CalendarView
    {
        internal readonly DateTime StartDate;
        internal readonly DateTime EndDate;

        public CalendarView(DateTime startDate, DateTime endDate)
        {
            StartDate = startDate;
            EndDate = endDate;
        }
    }

    public class Folder
    {
        public string DisplayName { get; internal set; }
        public FolderId Id { get; internal set; }
    }

    public class FindFoldersResults : List<Folder>
    {
        public bool MoreAvailable { get; internal set; }
        public int? NextPageOffset { get; internal set; }
    }

    public class Appointment
    {
        public string Subject { get; internal set; }
        public DateTime Start { get; internal set; }
        public DateTime End { get; internal set; }
        public string Location { get; internal set; }
        public LegacyFreeBusyStatus LegacyFreeBusyStatus { get; internal set; }
        public bool IsRecurring { get; internal set; }
        public bool IsMeeting { get; internal set; }
        public List<string> Categories { get; internal set; }
    }

    public class ExchangeService
    {
        private readonly TimeZoneInfo timeZone;
        private XElement store;

        /// <summary>
        /// The requested server version is ignored in this stub, whereas the real service uses it
        /// to choose the schema version of its requests.
        /// </summary>
        public ExchangeService(ExchangeVersion requestedServerVersion, TimeZoneInfo timeZone)
        {
            this.timeZone = timeZone;
        }

        public Uri Url { get; set; }
        public WebCredentials Credentials { get; set; }

        /// <summary>
        /// Asks the autodiscover address of the mailbox's domain for the EWS URL and sets Url to it.
        /// A redirection is followed only when the callback accepts it; throws when no URL is found.
        /// </summary>
        public void AutodiscoverUrl(string emailAddress, AutodiscoverRedirectionUrlValidationCallback validateRedirectionUrlCallback)
        {
            // This stub only tries the autodiscover host of the domain with a plain GET. The real
            // client also tries the domain's own root address and other lookups such as DNS SRV
            // records, and it posts an XML request.
            string url = "https://autodiscover." + emailAddress.Substring(emailAddress.IndexOf('@') + 1) + "/autodiscover/autodiscover.xml";
            for (int hop = 0; hop < 10; hop++)
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.AllowAutoRedirect = false;
                using (WebResponse response = request.GetResponse())
                {
                    string location = response.Headers["Location"];
                    if (location == null)
                    {
                        XElement ewsUrl = XElement.Load(response.GetResponseStream()).Descendants().FirstOrDefault(e => e.Name.LocalName == "EwsUrl");
                        if (ewsUrl == null) break;
                        Url = new Uri(ewsUrl.Value);
                        return;
                    }
                    if (!validateRedirectionUrlCallback(location)) break;
                    url = location;
                }
            }
            throw new InvalidOperationException("The Autodiscover service couldn't be located.");
        }

        /// <summary>The appointments of a calendar that overlap the view's range, by start.</summary>
        public List<Appointment> FindAppointments(FolderId parentFolderId, CalendarView calendarView)
        {
            // The real FindAppointments returns FindItemsResults<Appointment>, while this stub
            // returns a plain List sorted by start time.
            return Resolve(parentFolderId).Elements("Appointment").Select(ReadAppointment)
                .Where(a => a.Start < calendarView.EndDate && a.End > calendarView.StartDate)
                .OrderBy(a => a.Start).ToList();
        }

        /// <summary>The child folders of a folder, one page of the view at a time.</summary>
        public FindFoldersResults FindFolders(FolderId parentFolderId, FolderView view)
        {
            List<XElement> children = Resolve(parentFolderId).Elements("PublicFolder").ToList();
            FindFoldersResults results = new FindFoldersResults();
            foreach (XElement child in children.Skip(view.Offset).Take(view.PageSize))
                results.Add(new Folder { DisplayName = (string)child.Attribute("Name"), Id = new FolderId(child) });
            results.MoreAvailable = view.Offset + results.Count < children.Count;
            if (results.MoreAvailable) results.NextPageOffset = view.Offset + results.Count;
            return results;
        }

        private XElement Resolve(FolderId id)
        {
            if (id.Folder != null) return id.Folder;
            XElement root = Store();
            if (id.Name == WellKnownFolderName.PublicFoldersRoot) return root;
            XElement mailbox = root.Elements("Mailbox").FirstOrDefault(m =>
                string.Equals((string)m.Attribute("Address"), id.Mailbox.Address, StringComparison.OrdinalIgnoreCase));
            if (mailbox == null)
                throw new InvalidOperationException("The SMTP address has no mailbox associated with it: " + id.Mailbox.Address);
            return mailbox;
        }

        private XElement Store()
        {
            if (store == null)
            {
                using (WebResponse response = WebRequest.Create(Url).GetResponse())
                    store = XElement.Load(response.GetResponseStream());
            }
            List<XElement> accounts = store.Elements("Account").ToList();
            if (accounts.Count > 0 && (Credentials == null || !accounts.Any(a =>
                (string)a.Attribute("Name") == Credentials.Username && (string)a.Attribute("Password") == Credentials.Password)))
                throw new InvalidOperationException("The request failed. The remote server returned an error: (401) Unauthorized.");
            return store;
        }

        private Appointment ReadAppointment(XElement item)
        {
            return new Appointment
            {
                Subject = (string)item.Attribute("Subject") ?? "",
                Start = ReadTime(item, "Start"),
                End = ReadTime(item, "End"),
                Location = (string)item.Attribute("Location") ?? "",
                LegacyFreeBusyStatus = (LegacyFreeBusyStatus)Enum.Parse(typeof(LegacyFreeBusyStatus), (string)item.Attribute("Status") ?? "Busy"),
                IsRecurring = (bool?)item.Attribute("Recurring") ?? false,
                IsMeeting = (bool?)item.Attribute("Meeting") ?? false,
                Categories = ((string)item.Attribute("Categories") ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList()
            };
        }

        /// <summary>A UTC time of the store in the service's time zone.</summary>
        private DateTime ReadTime(XElement item, string name)
        {
            DateTime utc = DateTime.Parse((string)item.Attribute(name), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            return TimeZoneInfo.ConvertTimeFromUtc(utc, timeZone);
        }
    }
}
