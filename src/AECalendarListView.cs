/*
 * Partial SharePoint web part class that reads Exchange calendar data through EWS and lists it in
 * an SPGridView. Its settings are personalizable properties edited through one custom editor part,
 * and a field value can come in over a web part connection. Before talking to Exchange, the EWS
 * endpoint is resolved in three steps: Autodiscover, then an anonymous HTTP redirect probe, then a
 * static URL. The navigation and view button handlers change curDate and curView and copy them
 * into ViewState so they survive postbacks. Trace output from every step is appended as HTML list
 * items to debugLog or dump.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Net;
using System.Net.Security;
using System.Data;
using System.Globalization;
using Microsoft.Exchange.WebServices.Data;
using System.Security.Principal;
using System.Web;

namespace AECalendarListViewWebpart
{
    public partial class AECalendarListView : System.Web.UI.WebControls.WebParts.WebPart
    {
        #region constructor

        #endregion

        #region private fields

        /// <summary>
        /// Used in two places: to build the plain-HTTP probe URL, and as the exact path (compared
        /// without regard to case) that a redirect target must have to be accepted.
        /// </summary>
        private const string AutodiscoverPath = "/autodiscover/autodiscover.xml";

        /// <summary>
        /// These protected fields back the int, bool and DateTime properties below, so the web part
        /// framework persists them through those properties.
        /// </summary>
        protected string _InnerPassword;
        protected int _TimeZoneOffset;
        protected int _PageSize;
        protected bool _ShowPager;
        protected bool _ShowHeaderRow;
        protected bool _ShowButtons;
        protected int _PageReload;
        protected int _CacheDuration;
        protected DateTime _InstallDate;
        int Licensed = 0;

        bool trace = false;
        string[] users;
        string[] folders;
        string[] busyTypes;
        string[] busyColors;
        DateTime date1;
        DateTime date2;
        bool noErrors = false;
        SPGridView gridView;
        string[] columns;
        string[] headers;
        string[] hiddens;
        string[] formats;
        bool usesBusyColumn = false;
        bool isDisabled = false;
        bool detailedTrace = false;
        int defaultFreeBusy = 100;

        bool groupByMonth = false;
        bool groupByCalendar = false;
        int SPVersion = 0;

        bool navButtons = false;

        /// <summary>
        /// Starts as today on each request; the button handlers move it and write it to ViewState
        /// as a short date string.
        /// </summary>
        DateTime curDate = DateTime.Today;
        /// <summary>
        /// Set by the previous, next, week and month handlers to mark that the date came from
        /// navigation.
        /// </summary>
        bool overrideDateFilter = false;
        LiteralControl navTitle;
        /// <summary>
        /// Set only by gv_PageIndexChanging, so it is true on a postback that changed the grid
        /// page.
        /// </summary>
        bool pageIndexChanged = false;
        bool ServiceUrlFound = true;
        bool correctDST = false;
        bool showCurrentYear = false;
        bool freeBusyElsewhere = false;

        bool isTile = false;
        bool showUpcomingEvents = false;
        int currentLCID = -1;

        string[] userColors;

        /// <summary>
        /// Reapplied to the grid whenever the page index changes.
        /// </summary>
        int pageSize = 0;

        bool isSPFx = false;
        bool useGroupsInRootWeb = false;

        string[] catColors;
        bool usesCategory = false;

        bool showsPresence = false;
        bool asyncMode = false;
        bool firstLoad = true;

        /// <summary>
        /// Holds the connected provider passed in by SetConnectionInterface.
        /// </summary>
        IWebPartField myProvider;
        #endregion

        #region WebPart Web Editor properties

        /// <summary>
        /// Personalizable makes the framework store the value per web part, and WebBrowsable(true)
        /// shows it in the tool pane under the given category and display name.
        /// </summary>
        [WebDescription("Enter the Windows User ID")]
        [Category("Mailbox Settings")]
        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("User ID")]
        public string Username
        {
            get { return _Username; }
            set { _Username = value; }
        }

        [WebBrowsable(true)]
        [WebDescription("Enter the User password")]
        [WebDisplayName("User Password")]
        [Category("Mailbox Settings")]
        [Personalizable]
        public string Password
        {
            get { return _Password; }
            set { _Password = value; }
        }

        /// <summary>
        /// WebBrowsable(false) keeps this out of the tool pane, but Personalizable still makes the
        /// framework persist it.
        /// </summary>
        [WebBrowsable(false)]
        [WebDisplayName("Hidden Password")]
        [Personalizable]
        public string InnerPassword
        {
            get { return _InnerPassword; }
            set { _InnerPassword = value; }
        }

        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("Exchange Server URL")]
        [WebDescription("Enter the Domain of your Exchange server")]
        [Category("Mailbox Settings")]
        public string Domain
        {
            get { return _Domain; }
            set { _Domain = value; }
        }

        [Personalizable]
        [WebDescription("Enter the user calendar(s) to be displayed")]
        [Category("Mailbox Settings")]
        [WebBrowsable(true)]
        [WebDisplayName("Mailbox Calendar(s)")]
        public string Users
        {
            get { return _Users; }
            set { _Users = value; }
        }

        [Category("Mailbox Settings")]
        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("Public Folder Calendar(s)")]
        [WebDescription("Enter the public folder calendar(s) to be displayed")]
        public string PublicFolders
        {
            get { return _PublicFolders; }
            set { _PublicFolders = value; }
        }

        [WebBrowsable(true)]
        [WebDisplayName("Mail Domain")]
        [WebDescription("Enter the user mail domain")]
        [Personalizable]
        [Category("Mailbox Settings")]
        public string MailDomain
        {
            get { return _MailDomain; }
            set { _MailDomain = value; }
        }

        /// <summary>
        /// The value is a number of minutes, according to its description.
        /// </summary>
        [Personalizable]
        [Category("Mailbox Settings")]
        [WebDescription("Enter the optional desired time zone offest in minutes")]
        [WebBrowsable(true)]
        [WebDisplayName("Time Zone Offset")]
        public int TimeZoneOffset
        {
            get { return _TimeZoneOffset; }
            set { _TimeZoneOffset = value; }
        }

        [WebDescription("Enter the Calendar fields (separated by semicolons) to be displayed")]
        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("Field Template")]
        public string Template
        {
            get { return _Template; }
            set { _Template = value; }
        }

        [WebBrowsable(true)]
        [Personalizable]
        [WebDisplayName("Sort By")]
        [WebDescription("enter the desired Sort column names (separated by semicolons)")]
        public string SortBy
        {
            get { return _SortBy; }
            set { _SortBy = value; }
        }

        [WebDescription("Enter the optional Property Filter expression for filtering")]
        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("Property Filter")]
        public string PropertyFilter
        {
            get { return _PropertyFilter; }
            set { _PropertyFilter = value; }
        }

        /// <summary>
        /// The description gives 0 as showing all rows.
        /// </summary>
        [WebDisplayName("Rows per page")]
        [Personalizable]
        [WebDescription("Enter the number of rows per page (enter '0' to show all rows)")]
        [WebBrowsable(true)]
        public int PageSize
        {
            get { return _PageSize; }
            set { _PageSize = value; }
        }

        [WebDescription("Show or hide the paging control")]
        [WebDisplayName("Show Pager")]
        [WebBrowsable(true)]
        [Personalizable]
        public bool ShowPager
        {
            get { return _ShowPager; }
            set { _ShowPager = value; }
        }

        [Personalizable]
        [WebDescription("Show or hide the column headers")]
        [WebDisplayName("Show Column Headers")]
        [WebBrowsable(true)]
        public bool ShowHeaderRow
        {
            get { return _ShowHeaderRow; }
            set { _ShowHeaderRow = value; }
        }

        [WebDisplayName("Show Navigation Buttons")]
        [WebDescription("Show or hide the calendar navigation buttons")]
        [WebBrowsable(true)]
        [Personalizable]
        public bool ShowButtons
        {
            get { return _ShowButtons; }
            set { _ShowButtons = value; }
        }

        [WebDescription("Enter the desired Busy Type color codings (free, tentative, busy, out of office, working elsewhere)")]
        [WebBrowsable(true)]
        [WebDisplayName("Busy Type Colors")]
        [Personalizable]
        public string BusyTypeColor
        {
            get { return _BusyTypeColor; }
            set { _BusyTypeColor = value; }
        }

        [WebBrowsable(true)]
        [Personalizable]
        [WebDisplayName("Category Colors")]
        [WebDescription("Optionally enter the desired Category color codings")]
        public string CategoryColors
        {
            get { return _CategoryColors; }
            set { _CategoryColors = value; }
        }

        [WebBrowsable(true)]
        [WebDisplayName("Localization")]
        [WebDescription("Enter the localized UI strings")]
        [Personalizable]
        public string Localization
        {
            get { return _Localization; }
            set { _Localization = value; }
        }

        [WebDisplayName("Page Refresh Interval")]
        [WebDescription("Enter the page refresh interval in minutes (0 = no page refresh)")]
        [WebBrowsable(true)]
        [Personalizable]
        public int PageReload
        {
            get { return _PageReload; }
            set { _PageReload = value; }
        }

        [WebDescription("Enter the cache retention time in minutes")]
        [WebBrowsable(true)]
        [Personalizable]
        [WebDisplayName("Cache Retention Time")]
        public int CacheDuration
        {
            get { return _CacheDuration; }
            set { _CacheDuration = value; }
        }

        [Personalizable]
        [WebDescription("Enter additional web part options as needed")]
        [WebBrowsable(true)]
        [WebDisplayName("Options")]
        public string Options
        {
            get { return _Options; }
            set { _Options = value; }
        }

        [WebDescription("Enter your Product License Key")]
        [WebBrowsable(true)]
        [WebDisplayName("License Key")]
        [Personalizable]
        public string LicenseKey
        {
            get { return _LicenseKey; }
            set { _LicenseKey = value; }
        }

        /// <summary>
        /// Hidden from the tool pane but persisted like the other personalizable settings.
        /// </summary>
        [WebDisplayName("Install Date")]
        [WebBrowsable(false)]
        [Personalizable]
        public DateTime InstallDate
        {
            get { return _InstallDate; }
            set { _InstallDate = value; }
        }

        /// <summary>
        /// Returns a collection holding one MyEditor. Its ID is built from this part's ID, so two
        /// instances on one page get distinct editor IDs.
        /// </summary>
        public override EditorPartCollection CreateEditorParts()
        {
            ArrayList dynamicEditors = new ArrayList();

            MyEditor editor = new MyEditor();
            editor.ID = this.ID + "_editorPart";
            dynamicEditors.Add(editor);

            return new EditorPartCollection(dynamicEditors);
        }

        /// <summary>
        /// Callback handed to the provider. A null value is ignored and myField keeps its earlier
        /// value; a non-null value is cast to string. Every call adds a line to debugLog, whether
        /// or not trace is on.
        /// </summary>
        private void ReceiveField(object objField)
        {
            debugLog += "<li>ReceiveField";
            if (objField != null)
            {
                myField = (string)objField;
                debugLog += "<li>Connection Value=" + myField;
            }
        }
        /// <summary>
        /// The framework calls this when the connection is set up. The value is requested straight
        /// away, and ReceiveField receives it.
        /// </summary>
        [ConnectionConsumer("Field")]
        public void SetConnectionInterface(IWebPartField provider)
        {
            myProvider = provider;
            debugLog += "<li>SetConnectionInterface";
            provider.GetFieldValue(new FieldCallback(ReceiveField));
        }
        #endregion

        #region Exchange EWS code, AutoDiscover, finding public folders
        /// <summary>
        /// Pages through the folders under baseFolderId ten at a time and returns the Id of the
        /// first one whose display name equals folderName, ignoring case. With FolderView's default
        /// shallow traversal only direct subfolders are searched. Returns null when no page has a
        /// match.
        /// </summary>
        public static FolderId FindPublicFolder(ExchangeService myService, FolderId baseFolderId, string folderName)
        {
            int folderCount = 10;
            FolderView folderView = new FolderView(folderCount, 0);
            folderView.OffsetBasePoint = OffsetBasePoint.Beginning;

            // Set the properties on the folder object to return. Only the display
            // name is needed for this search.
            folderView.PropertySet = new PropertySet( FolderSchema.DisplayName, FolderSchema.Id );

            // dump is written from this static method, so it is a static member, and its text is
            // shared by every instance in the process.
            dump += "<li>Search Exchange Public Folder Path:";

            FindFoldersResults findFoldersResults;
            do
            {
                findFoldersResults = myService.FindFolders(baseFolderId, folderView);
                foreach (Folder folder in findFoldersResults)
                {
                    dump += "<br>- " + folder.DisplayName;

                    if (string.Compare(folder.DisplayName, folderName, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        return folder.Id;
                    }
                }
                // Moves the view offset to the start of the next page. The loop stops once the
                // server reports that no more folders are available.
                if (findFoldersResults.NextPageOffset.HasValue)
                    folderView.Offset = findFoldersResults.NextPageOffset.Value;
            }
            while (findFoldersResults.MoreAvailable);
            return null;
        }

        /// <summary>
        /// Autodiscover follows a redirect only when this returns true, which happens only for an
        /// absolute URL whose scheme is https. A relative URL or an http URL is refused.
        /// </summary>
        private bool RedirectionUrlValidationCallback(string redirectionUrl)
        {
            if (trace) debugLog += "<li>Redirection Url=" + redirectionUrl;
            Uri redirectionUri;
            return Uri.TryCreate(redirectionUrl, UriKind.Absolute, out redirectionUri) &&
                String.Equals(redirectionUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sends an anonymous GET to the http autodiscover address of mailDomain and reads any
        /// redirect itself. It returns the Location header only for a 301 or 302 whose target uses
        /// https and whose path is exactly the autodiscover path. Any other status, target or
        /// WebException gives null.
        /// </summary>
        protected string GetSSLRedirectUrl()
        {
            string uriCheck = "http://autodiscover." + mailDomain + AutodiscoverPath;
            if (trace) debugLog += "<li>Trying GET redirect URL on non-SSL URL '" + uriCheck + "'";
            try
            {
                HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(uriCheck);
                httpRequest.Method = "GET";
                httpRequest.AuthenticationLevel = AuthenticationLevel.None;
                httpRequest.ImpersonationLevel = TokenImpersonationLevel.Anonymous;
                // Without this, the 301 or 302 would be followed automatically, and the Location
                // header would never reach the code below.
                httpRequest.AllowAutoRedirect = false;
                httpRequest.PreAuthenticate = false;

                // Get response handle.
                using (HttpWebResponse httpResponse = (HttpWebResponse)httpRequest.GetResponse())
                {
                    if ((httpResponse.StatusCode == HttpStatusCode.MovedPermanently) || (httpResponse.StatusCode == HttpStatusCode.Found))
                    {
                        string redirectUri = httpResponse.Headers["Location"];
                        bool redirection = false;
                        if (!String.IsNullOrEmpty(redirectUri))
                        {
                            // UriBuilder throws UriFormatException for a Location it cannot parse.
                            // That exception is not a WebException, so the catch below does not
                            // handle it.
                            UriBuilder builder = new UriBuilder(redirectUri);
                            redirection =
                                (String.Compare(builder.Scheme, "https", true) == 0) &&
                                (String.Compare(builder.Path, AutodiscoverPath, true) == 0);
                        }
                        if (redirection)
                        {
                            if (trace) debugLog += "<li>'" + uriCheck + "' returns valid redirect url '" + redirectUri + "'";
                            return redirectUri;
                        }
                        else if (trace) debugLog += "<li>'" + uriCheck + "' returns invalid redirect url '" + redirectUri + "'";
                    }
                    else if (trace) debugLog += "<li>'" + uriCheck + "' is not configured for redirection";
                }
            }
            catch (WebException e)
            {
                if (trace) debugLog += "<li>Get SSL Redirect Url Error: " + e.ToString();
            }
            return null;
        }

        /// <summary>
        /// Sets ExchService.Url by Autodiscover first. If that fails, it uses the HTTP redirect
        /// probe, storing the redirect URL in ExchWebServiceURL and pointing the service at it.
        /// Otherwise it falls back to the existing ExchWebServiceURL. Returns true for the first
        /// two cases and false for the static fallback.
        /// </summary>
        protected bool GetAutoDiscoverURL(ExchangeService ExchService, string SmtpAddress)
        {
            string url = "";
            bool OK = true;

            try
            {
                // On success this sets ExchService.Url. Any exception, including a redirect
                // refused by the callback, counts as failure.
                ExchService.AutodiscoverUrl(SmtpAddress, new AutodiscoverRedirectionUrlValidationCallback(RedirectionUrlValidationCallback));
            }
            catch (Exception e)
            {
                OK = false;
                if (trace) debugLog += "<li>Error Autodiscover Url first method: " + e.Message;
            }
            if (!OK)
            {
                if (trace) debugLog += "<li>First Autodiscover Url failed, try SSL redirection ..";
                url = GetSSLRedirectUrl();
                if (string.IsNullOrEmpty(url))
                {
                    // ExchWebServiceURL must hold an absolute URI here, or the Uri constructor
                    // throws, and that exception is not caught in this method.
                    ExchService.Url = new Uri(ExchWebServiceURL);
                    if (trace) debugLog += "<li>Second Autodiscover Url failed, use static Web Service URL";
                }
                else
                {
                    ExchWebServiceURL = url;
                    ExchService.Url = new Uri(ExchWebServiceURL);
                    OK = true;
                }
            }
            else
            {
                if (trace) debugLog += "<li>Web Service URL: Autodiscover URL found: " + ExchService.Url;
            }
            return OK;
        }

        #endregion

        #region button events
        /// <summary>
        /// Steps curDate back by one view period. AddMonths clamps the day, so in month view 31
        /// March becomes 28 or 29 February.
        /// </summary>
        private void prevButton_Click(object sender, ImageClickEventArgs e)
        {
            if (trace) { debugLog += "<li><b>PrevButton clicked</b>"; }
            // Any view other than the day and the week view is treated as the month view.
            if (curView == AEFC_VIEW_DAY)
            {
                curDate = curDate.AddDays(-1);
            }
            else if (curView == AEFC_VIEW_WEEK)
            {
                curDate = curDate.AddDays(-7);
            }
            else
            {
                curDate = curDate.AddMonths(-1);
            }
            if (trace) debugLog += "<br>" + curDate + "|" + curView;
            // Kept in ViewState so the new date survives the postback; it is written in the
            // current culture's short date format.
            ViewState[vsCurDate] = curDate.ToShortDateString();
            overrideDateFilter = true;
        }

        /// <summary>
        /// Steps curDate forward by one period of the current view, the mirror of prevButton_Click.
        /// In month view, 31 January becomes the last day of February.
        /// </summary>
        private void nextButton_Click(object sender, ImageClickEventArgs e)
        {
            if (trace) { debugLog += "<li><b>NextButton clicked</b>"; }
            if (curView == AEFC_VIEW_DAY)
            {
                curDate = curDate.AddDays(1);
            }
            else if (curView == AEFC_VIEW_WEEK)
            {
                curDate = curDate.AddDays(7);
            }
            else
            {
                curDate = curDate.AddMonths(1);
            }
            if (trace) debugLog += "<li>" + curDate + "|" + curView;
            ViewState[vsCurDate] = curDate.ToShortDateString();
            overrideDateFilter = true;
        }

        /// <summary>
        /// Resets to today, whatever date was shown before, and stores both the date and the view
        /// in ViewState.
        /// </summary>
        private void dayView_Click(object sender, ImageClickEventArgs e)
        {
            curView = AEFC_VIEW_DAY;
            curDate = DateTime.Today;
            ViewState[vsCurDate] = curDate.ToShortDateString();
            ViewState[vsCurView] = AEFC_VIEW_DAY;
            if (trace) debugLog += "<li><b>DayView clicked:</b>" + curDate;
        }

        private void weekView_Click(object sender, ImageClickEventArgs e)
        {
            curView = AEFC_VIEW_WEEK;
            // Moves to the Monday of the current week: a Sunday goes back six days, a Wednesday two.
            curDate = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
            ViewState[vsCurDate] = curDate.ToShortDateString();
            ViewState[vsCurView] = AEFC_VIEW_WEEK;
            overrideDateFilter = true;
            if (trace) debugLog += "<li><b>WeekView clicked:</b>" + curDate;
        }

        /// <summary>
        /// Snaps the date currently shown, not today, to the first of its month; for example, 17
        /// May becomes 1 May at midnight.
        /// </summary>
        private void monthView_Click(object sender, ImageClickEventArgs e)
        {
            curView = AEFC_VIEW_MONTH;
            curDate = new DateTime(curDate.Year, curDate.Month, 1, 0, 0, 0);
            ViewState[vsCurDate] = curDate.ToShortDateString();
            ViewState[vsCurView] = AEFC_VIEW_MONTH;
            overrideDateFilter = true;
            if (trace) debugLog += "<li><b>MonthView clicked:</b>" + curDate;
        }
        #endregion

        /// <summary>
        /// Applies the new page index and reapplies pageSize to the grid, then flags the change
        /// with pageIndexChanged.
        /// </summary>
        protected void gv_PageIndexChanging(object sender, GridViewPageEventArgs e)
        {
            if (trace) debugLog += "<li>PageIndexChanging=" + e.NewPageIndex;
            pageIndexChanged = true;
            gridView.PageIndex = e.NewPageIndex;
            gridView.PageSize = pageSize;
        }

    }
}
