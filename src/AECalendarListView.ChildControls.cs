/*
 * Builds the web part's child controls on each request. Settings come from the web part properties
 * or, on an asynchronous request, from a cached argument string, and the pipe-separated option
 * string is then parsed into fields that OnPreRender reads later. When navigation buttons are on,
 * it restores the current view and date from ViewState and adds previous, next, day, week and
 * month buttons whose click handlers move them, and it always adds the SPGridView that OnPreRender
 * fills. ResolveADGroup expands a group name into GroupMemberNames entries of the form "display
 * name|mailbox local part", recursing into nested security groups.
 */
using System;
using System.Security;
using System.Security.Principal;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Globalization;
using System.Web;
using System.Configuration;
using System.Net.Security;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Exchange = Microsoft.Exchange.WebServices.Data;
using System.Web.Services.Protocols;

namespace AECalendarListViewWebpart
{
    public partial class AECalendarListView : System.Web.UI.WebControls.WebParts.WebPart
    {
        protected override void CreateChildControls()
        {
            // debugLog is reset here rather than appended to, so the trace output of a request
            // starts with this method.
            debugLog = "<li><b>CreateChildControls</b>";
            string wpClass = "";

            // Either query string flag, or a title ending in "/disabled", disables the part. The
            // early return adds no child controls, and OnPreRender also returns on isDisabled.
            isDisabled = this.Page.Request.QueryString["AEdisabled"] == "1" || this.Page.Request.QueryString["AEECdisabled"] == "1" || this.Title.EndsWith("/disabled");
            if (isDisabled)
                return;

            // The query string sets trace first. On an asynchronous request the passed options
            // replace it, and the "trace" option below can change it again.
            trace = HttpContext.Current.Request.QueryString["AEtrace"] == "1";
            base.CreateChildControls();

            // Retrieve arguments if using ASYNC
            if (HttpContext.Current.Request.QueryString["tik"] != null)
            {
                // asyncMode makes firstLoad false further down, so this request reads events
                // instead of stopping after the first-load setup.
                asyncMode = true;
                // The cache key suffix comes from the aecvkey query value. If nothing is cached
                // under it, every property keeps its configured value.
                string argKey = "AECVArgs_" + HttpContext.Current.Request.QueryString["aecvkey"];
                debugLog += "<li>Cache Key=" + argKey;
                if (HttpContext.Current.Cache[argKey] != null)
                {
                    try
                    {
                        string args = (string)HttpContext.Current.Cache[argKey];
                        debugLog += "<li>Passed arguments:";
                        // Arguments are separated by '¬' and read by position, so their order must
                        // match the string that was cached. A missing index or an unparsable
                        // number throws into the catch, and properties assigned before the failure
                        // keep their new values.
                        string[] arguments = args.Split(new Char[] { '¬' });
                        for (int i = 0; i < arguments.Length; i++)
                            debugLog += "<br>- " + i + "=" + (i == 1 || i == 2 ? "****" : arguments[i]);
                        _Username = arguments[0];
                        _Password = arguments[1];
                        _InnerPassword = arguments[2];
                        _Domain = arguments[3];
                        _Users = arguments[4];
                        _PublicFolders = arguments[5];
                        _MailDomain = arguments[6];
                        _TimeZoneOffset = int.Parse(arguments[7]);
                        _Template = arguments[8];
                        _SortBy = arguments[9];
                        _PropertyFilter = arguments[10];
                        _PageSize = int.Parse(arguments[11]);
                        _ShowPager = bool.Parse(arguments[12]);
                        _ShowHeaderRow = bool.Parse(arguments[13]);
                        _ShowButtons = bool.Parse(arguments[14]);
                        _BusyTypeColor = arguments[15];
                        _Localization = arguments[16];
                        _PageReload = int.Parse(arguments[17]);
                        _CacheDuration = int.Parse(arguments[18]);
                        _Options = arguments[19];
                        _LicenseKey = arguments[20];
                        _InstallDate = DateTime.Parse(arguments[21]);
                        _CategoryColors = arguments[22];

                        // Only the text "trace=1" turns tracing on here. A value of 2 is handled
                        // by the option loop, which also sets detailedTrace.
                        trace = _Options.Contains("trace=1");
                    }
                    catch (Exception e1)
                    {
                        // The failure is recorded in errorLog only, and processing continues with
                        // whatever values were already assigned.
                        errorLog += "<br>Passed Parameters Error: " + e1.Message;
                    }
                }
            }

            int defaultView = AEFC_VIEW_MONTH;
            bool enableJQuery = true;
            // The empty-data text comes from the AEGV_EmptyDataText app setting or the built-in
            // sentence, and the "empty" option below overrides both.
            string empty = ConfigurationSettings.AppSettings["AEGV_EmptyDataText"];
            if (string.IsNullOrEmpty(empty))
                empty = "Currently no events.";
            bool enableSecureHTTP = true;
            navButtons = _ShowButtons;
            // A "wp" query value marks a tile request. A tile can take its options and page size
            // from the query string, and it hides the header row and the navigation buttons.
            isTile = HttpContext.Current.Request.QueryString["wp"] != null;
            string options = _Options;
            if (isTile && HttpContext.Current.Request.QueryString["options"] != null)
                options = HttpContext.Current.Request.QueryString["options"];
            // isSPFx is true whenever the "ifr" query value is non-empty. This method does not
            // read it further.
            string squery = this.Page.Request.QueryString["ifr"];
            isSPFx = !string.IsNullOrEmpty(squery);
            pageSize = _PageSize;
            // If "max" is not a number, TryParse sets pageSize to 0, which turns paging off
            // further down.
            if (isTile && HttpContext.Current.Request.QueryString["max"] != null)
                int.TryParse(HttpContext.Current.Request.QueryString["max"], out pageSize);

            // The Upcoming and List templates default to a seven-day range. The "nbrdays" option
            // can change that, and SetRange uses this range unless a button chose a date.
            if (_Template == "Upcoming" || _Template == "List")
                nbrDaysToShow = 7;

            currentLCID = CultureInfo.CurrentUICulture.LCID;
            categoryColors = _CategoryColors;
            catColors = categoryColors.Split(';');
            debugLog += "<li>Current Locale=" + currentLCID;

            // process params
            foreach (string p in options.Split('|'))
            {
                // Each option is "key=value" or a bare key, split at the first '='. For example,
                // "regex=a=b~c" gives the key "regex" and the value "a=b~c". A key that starts
                // with '=' is not split.
                string key = p;
                string val = "";
                int pos = key.IndexOf("=");
                if (pos > 0)
                {
                    val = key.Substring(pos + 1);
                    key = key.Substring(0, pos);
                }
                // Keys are matched case-insensitively, while values are compared exactly. Unknown
                // keys are ignored but still written to the debug log.
                switch (key.ToLower())
                {
                    case "defaulttimezone":
                        defaultTimeZone = val;
                        break;
                    case "defaultfreebusy":
                        // A non-numeric value makes TryParse set the field to 0 rather than leave
                        // its earlier value.
                        int.TryParse(val, out defaultFreeBusy);
                        break;
                    case "regex":
                        regex = val;
                        // The replacement follows the first '~'. For example, "x+~y" gives regex
                        // "x+" and regexReplaceBy "y". Without a '~', regexReplaceBy keeps its
                        // previous value.
                        if (regex.Contains("~"))
                        {
                            int i = regex.IndexOf("~");
                            regexReplaceBy = regex.Substring(i + 1);
                            regex = regex.Substring(0, i);
                        }
                        break;
                    case "periods":
                        int.TryParse(val, out nbrPeriods);
                        break;
                    case "groupbymonth":
                        groupByMonth = val == "1";
                        break;
                    case "groupbycalendar":
                        groupByCalendar = val == "1";
                        break;
                    case "groupstyle":
                        groupStyle = val;
                        break;
                    case "groupby":
                        groupBy = val;
                        break;
                    case "collapsegroups":
                        collapseGroups = val == "1";
                        break;
                    case "expand":
                        expandLocale = val;
                        break;
                    case "buttons":
                        navButtons = val == "1";
                        break;
                    case "view":
                        // Any view value other than "day" or "week" selects the month view.
                        if (val == "day")
                            defaultView = AEFC_VIEW_DAY;
                        else if (val == "week")
                            defaultView = AEFC_VIEW_WEEK;
                        else
                            defaultView = AEFC_VIEW_MONTH;
                        break;
                    case "css":
                        cssStyle = val;
                        break;
                    case "header":
                        header = val;
                        break;
                    case "footer":
                        footer = val;
                        break;
                    case "nbrdays":
                        int.TryParse(val, out nbrDaysToShow);
                        break;
                    case "office365":
                        office365 = val == "1";
                        break;
                    case "dst":
                        correctDST = val == "1";
                        break;
                    case "trace":
                        // A value of 2 sets detailedTrace and also trace. Any other value except 1
                        // turns tracing off, even if the query string turned it on.
                        trace = val == "1";
                        detailedTrace = val == "2";
                        if (detailedTrace)
                            trace = true;
                        break;
                    case "wpclass":
                        wpClass = val;
                        break;
                    case "currentyear":
                        showCurrentYear = val == "1";
                        break;
                    case "empty":
                        empty = val;
                        break;
                    case "itemlink":
                        itemLink = val;
                        break;
                    case "rootweb":
                        useGroupsInRootWeb = val == "1";
                        break;
                    case "ajax":
                        ajax = val == "1";
                        break;
                    case "jquery":
                        enableJQuery = val == "1";
                        break;
                    case "https":
                        enableSecureHTTP = val == "1";
                        break;
                }
                // Angle brackets are escaped because debugLog is HTML.
                debugLog += "<li>Option " + key + "=" + val.Replace("<", "&lt;").Replace(">", "&gt;");
            }
            if (ajax)
            {
                // jQuery is added only for ajax with a positive reload interval. The script URL is
                // also the registration key, so a second instance on the same page does not add it
                // again.
                if (enableJQuery && _PageReload > 0)
                {
                    // include jQuery with an http or https access
                    string jqsrc = "https://ajax.aspnetcdn.com/ajax/jQuery/jquery-1.10.2.js";
                    // The "https" option set to anything but 1 switches the script URL to plain
                    // http.
                    if (!enableSecureHTTP)
                        jqsrc = jqsrc.Replace("https", "http");
                    if (!Page.ClientScript.IsClientScriptBlockRegistered(jqsrc))
                    {
                        string jsrc = String.Format("<script language='javascript' src='{0}'></script>", jqsrc);
                        Page.ClientScript.RegisterClientScriptBlock(this.GetType(), jqsrc, jsrc);
                    }
                }
            }

            // On the first ajax load (reload interval above 0, not async), the method stops here
            // and OnPreRender returns too, so no events are read. The later request carrying "tik"
            // sets asyncMode and passes this check.
            firstLoad = (ajax) && (_PageReload > 0 && !asyncMode);
            if (firstLoad)
                return;

            // detect SP version
            SPVersion = SPFarm.Local.BuildVersion.Major;
            if (trace)
                debugLog += "<li>SP Version=" + SPVersion;
            // A farm build major version of 15 or higher selects the version-15 image folder.
            // Otherwise imagePath keeps its existing value.
            if (SPVersion >= 15)
                imagePath = "/_layouts/15/images/AECalendarListViewWebpart/";

            // define web part main class
            if (!string.IsNullOrEmpty(wpClass))
            {
                this.CssClass = wpClass;
            }
            else
            {
                this.CssClass = "AEEL AEWebpart";
            }

            // The instance number is the counter modulo 100, so 123 gives 23. Here it is only
            // written to the trace.
            AECLVInstanceCounter++;
            int instance = AECLVInstanceCounter % 100;
            if (trace)
                debugLog += "<li>Instance=" + instance;

            if (trace)
                debugLog += "<li>WPID=" + this.ID;

            // Add CSS file to Head
            // as named file under _layout/styles
            if (cssStyle.EndsWith(".css"))
            {
                try
                {
                    // Only a css value ending in ".css" is registered as a stylesheet file. A
                    // missing file is caught and logged.
                    CssRegistration.Register(cssStyle);
                }
                catch (Exception e)
                {
                    errorLog += "<br>CSS file not found:" + cssStyle + "<br>" + e.Message;
                }
            }

            if (trace)
                debugLog += "<li>Regex=" + regex + "~" + regexReplaceBy;

            // Localization
            string loc = _Localization;
            // The list is read by position: indices 0 to 3 are busy-type names, 4 is the "Week of"
            // label, 5 is working elsewhere, 6 all day, 7 today and 8 tomorrow. A shorter list
            // leaves the later fields unchanged.
            if (string.IsNullOrEmpty(loc))
                loc = "free;tentative;busy;out of office;Week of;working elsewhere;all day;Today;Tomorrow";
            busyTypes = loc.Split(';');
            if (busyTypes.Length > 4)
                weekOf = busyTypes[4];
            // Index 4 is first copied to weekOf and then overwritten with index 5, so busyTypes[4]
            // names the working-elsewhere status, matching LegacyFreeBusyStatus value 4. With the
            // default list, busyTypes[4] becomes "working elsewhere".
            if (busyTypes.Length > 5)
                busyTypes[4] = busyTypes[5];
            if (busyTypes.Length > 6)
                allday = busyTypes[6];
            if (busyTypes.Length > 7)
                today = busyTypes[7];
            if (busyTypes.Length > 8)
                tomorrow = busyTypes[8];

            if (isTile)
            {
                // A tile never shows navigation, so its curDate is set to today in the else branch
                // below.
                navButtons = false;
            }

            // Add nav. buttons
            if (navButtons)
            {
                // The ViewState keys include the title, so renaming the part loses the stored view
                // and date.
                vsCurDate = "curDate" + this.Title;
                vsCurView = "curView" + this.Title;
                if (trace)
                {
                    try
                    {
                        debugLog += "<li>" + vsCurDate + "=" + this.ViewState[vsCurDate] + "<li>" + vsCurView + "=" + this.ViewState[vsCurView];
                        // Session access is inside the try because it throws when session state is
                        // unavailable. The error only goes to the debug log.
                        debugLog += "<li>curViewSession=" + HttpContext.Current.Session[vsCurView];
                    }
                    catch (Exception e)
                    {
                        debugLog += "Session Error 1:" + e.Message;
                    }
                }

                int viewsession = 0;
                DateTime datesession = DateTime.Today;
                bool dateSessionSet = false;
                if (viewsession > 0)
                {
                    curView = viewsession;
                    this.ViewState[vsCurView] = curView;
                    if (trace)
                        debugLog += "<li>fetched View from session:" + viewsession;
                }
                else if (this.ViewState[vsCurView] == null)
                {
                    // With no stored view, the "view" option's default is used and saved, so later
                    // postbacks keep it.
                    curView = defaultView;
                    if (trace)
                        debugLog += "<li>using default View:" + curView;

                    this.ViewState[vsCurView] = curView;
                }
                else
                {
                    // The view is stored as an object and read back through its string form.
                    curView = int.Parse(this.ViewState[vsCurView].ToString());
                    if (trace)
                        debugLog += "<li>fetched View from viewstate:" + curView;
                }

                if (dateSessionSet)
                {
                    curDate = datesession;
                    if (curView == AEFC_VIEW_WEEK)
                        curDate = curDate.AddDays(-(((int)curDate.DayOfWeek + 6) % 7));
                    if (curView == AEFC_VIEW_MONTH)
                        curDate = new DateTime(curDate.Year, curDate.Month, 1, 0, 0, 0);
                    this.ViewState[vsCurDate] = curDate.ToShortDateString();
                    if (trace)
                        debugLog += "<li>fetched Date from session:" + curDate;
                }
                else if (this.ViewState[vsCurDate] == null)
                {
                    curDate = DateTime.Today;
                    // A new date is moved to the start of its period. For a week, (DayOfWeek + 6)
                    // % 7 counts the days since Monday: Sunday (0) gives 6 and Wednesday (3) gives
                    // 2. For a month, the first of the month is used.
                    if (curView == AEFC_VIEW_WEEK)
                        curDate = curDate.AddDays(-(((int)curDate.DayOfWeek + 6) % 7));
                    if (curView == AEFC_VIEW_MONTH)
                        curDate = new DateTime(curDate.Year, curDate.Month, 1, 0, 0, 0);
                    // The date is stored as a short date string in the current culture, and
                    // DateTime.Parse reads it back on the next postback.
                    this.ViewState[vsCurDate] = curDate.ToShortDateString();
                }
                else
                {
                    // The click handlers run after this method, so this value is the date before
                    // any navigation click in the current request.
                    curDate = DateTime.Parse(this.ViewState[vsCurDate].ToString());
                    if (trace)
                        debugLog += "<li>fetched Date from viewstate:" + curDate;
                }

                // The navigation controls are wrapped in a div and table with the AEECnavigation
                // and AEECnavtable classes.
                this.Controls.Add(new LiteralControl("<div class=AEECnavigation><table cellpadding=4 class=AEECnavtable><tr><td>"));

                ImageButton prevButton = new ImageButton();
                // The fixed IDs let ASP.NET route a postback to this button and raise Click. The
                // buttons must be recreated with the same IDs on every request for that to work.
                prevButton.ID = "AEECcalprev";
                prevButton.ToolTip = "previous..";
                prevButton.ImageUrl = imagePath + "prevbuttonltr.gif";
                prevButton.Click += new ImageClickEventHandler(prevButton_Click);
                this.Controls.Add(prevButton);
                this.Controls.Add(new LiteralControl("&nbsp;&nbsp;"));

                ImageButton nextButton = new ImageButton();
                nextButton.ID = "AEECcalnext";
                nextButton.ToolTip = "next..";
                nextButton.ImageUrl = imagePath + "nextbuttonltr.gif";
                nextButton.Click += new ImageClickEventHandler(nextButton_Click);
                this.Controls.Add(nextButton);
                this.Controls.Add(new LiteralControl("&nbsp;&nbsp;"));

                ImageButton dayViewButton = new ImageButton();
                dayViewButton.ID = "AEECcaldayview";
                dayViewButton.ImageUrl = imagePath + "day.png";
                dayViewButton.ToolTip = "Day View";
                dayViewButton.Click += new ImageClickEventHandler(dayView_Click);
                this.Controls.Add(dayViewButton);
                this.Controls.Add(new LiteralControl("&nbsp;&nbsp;"));

                ImageButton weekViewButton = new ImageButton();
                weekViewButton.ID = "AEECcalweekview";
                weekViewButton.ImageUrl = imagePath + "week.png";
                weekViewButton.ToolTip = "Week View";
                weekViewButton.Click += new ImageClickEventHandler(weekView_Click);
                this.Controls.Add(weekViewButton);
                this.Controls.Add(new LiteralControl("&nbsp;&nbsp;"));

                ImageButton monthViewButton = new ImageButton();
                monthViewButton.ID = "AEECcalmonthview";
                monthViewButton.ImageUrl = imagePath + "month.png";
                monthViewButton.ToolTip = "Month View";
                monthViewButton.Click += new ImageClickEventHandler(monthView_Click);
                this.Controls.Add(monthViewButton);

                // navTitle starts empty. SetRange fills it in OnPreRender, after any click has
                // moved the date.
                navTitle = new LiteralControl();
                this.Controls.Add(navTitle);

                this.Controls.Add(new LiteralControl("</tr></table></div>"));
            }
            else
            {
                // Without buttons the date is always today. SetRange uses it when nbrDaysToShow is
                // not positive.
                curDate = DateTime.Today;
            }

            // Add grid view control
            gridView = new SPGridView();
            // ViewState is off because the grid gets its columns and data again in every
            // OnPreRender.
            gridView.EnableViewState = false;
            gridView.AutoGenerateColumns = false;
            if (isTile)
            {
                gridView.ShowHeader = false;
            }
            else
            {
                gridView.ShowHeader = _ShowHeaderRow;
            }
            gridView.RowStyle.VerticalAlign = VerticalAlign.Middle;
            gridView.AlternatingRowStyle.BackColor = Color.Transparent;
            if (!string.IsNullOrEmpty(empty))
            {
                // The value "none" gives an empty text. HtmlEncode makes any markup in the text
                // appear literally.
                if (empty == "none")
                    empty = "";
                gridView.EmptyDataText = HttpUtility.HtmlEncode(empty);
            }

            // Paging is on only for a positive page size. A tile's "max" value can set that size.
            if (pageSize > 0)
            {
                gridView.AllowPaging = true;
                gridView.PageSize = pageSize;
                gridView.PageIndexChanging += new GridViewPageEventHandler(gv_PageIndexChanging);
            }

            // RowDataBound fires once for each row while OnPreRender binds the data.
            gridView.RowDataBound += new GridViewRowEventHandler(gv_RowDataBound);
            this.Controls.Add(gridView);

            if (_ShowPager && pageSize > 0)
                gridView.PagerTemplate = null;
        }

        /// <summary>
        /// On version 15 or higher, a name that does not start with "c:" is first matched
        /// case-insensitively against the display names of domain groups among the web's users, and
        /// the first match replaces it with the login name. SPUtility.GetPrincipalsInGroup then
        /// lists up to 3999 members. Nested security groups recurse, and people with an e-mail
        /// address add an entry. When nothing is added, ReadCalendars keeps the name as a single
        /// mailbox.
        /// </summary>
        private void ResolveADGroup(SPWeb web, string name, bool suppressDomain)
        {
            string n = name;
            if (trace)
                debugLog = debugLog + "<li>calling resolve.. " + n;

            if (SPVersion >= 15 && !n.StartsWith("c:"))
            {
                if (trace)
                    debugLog = debugLog + "<li>searching for domain group " + n;
                try
                {
                    string domainGrp = n.ToLower();

                    SPWeb searchWeb = SPContext.Current.Web;
                    // The "rootweb" option searches the users of the site's root web instead of
                    // the current web.
                    if (useGroupsInRootWeb)
                        searchWeb = SPContext.Current.Site.RootWeb;
                    if (trace)
                        debugLog = debugLog + "<br>searching in Web:" + searchWeb.Title;
                    foreach (SPUser u in searchWeb.AllUsers)
                    {
                        if (u.IsDomainGroup)
                        {
                            if (trace)
                                debugLog += "<br>Domain Group=" + u.LoginName + " | " + u.Name;
                            if (u.Name.ToLower() == domainGrp)
                            {
                                n = u.LoginName;
                                if (trace)
                                    debugLog += "<br>Domain Group SID found..";
                                // The first group whose display name matches wins, and later
                                // groups are not examined.
                                break;
                            }
                        }
                        else
                        {
                            if (trace)
                                debugLog += "<br>Member=" + u.LoginName;
                        }
                    }
                }
                catch (Exception e)
                {
                    // A lookup error is logged only when tracing, and resolution continues with
                    // the unchanged name.
                    if (trace)
                        debugLog = debugLog + "<li>SPUser Error:" + e.Message;
                }
            }
            bool notFound;
            // 3999 is the largest number of principals requested for one group.
            SPPrincipalInfo[] g = SPUtility.GetPrincipalsInGroup(web, n, 3999, out notFound);
            if (g == null)
            {
                if (trace)
                    debugLog += "<br>..group is empty";
                return;
            }
            foreach (SPPrincipalInfo p in g)
            {
                // A nested security group is expanded with the same web and appends to the same
                // GroupMemberNames list.
                if (p.PrincipalType == SPPrincipalType.SecurityGroup)
                {
                    try
                    {
                        if (trace)
                            debugLog = debugLog + "<li>recursive resolving.. " + p.LoginName;
                        ResolveADGroup(web, p.LoginName, suppressDomain);
                    }
                    catch (Exception e)
                    {
                        // A failure in one nested group is logged, and the remaining members are
                        // still processed.
                        errorLog += "<br>Resolve Error:" + e.Message;
                    }
                }
                else
                {
                    string name2 = p.LoginName;
                    if (trace)
                        debugLog += "<li> - group user (" + n + ")=" + name2 + "|" + p.Email + "|" + p.DisplayName;
                    if (name2.Contains("w|"))
                    {
                        int j = name2.LastIndexOf("w|");
                        name2 = name2.Substring(j + 2);
                    }
                    // A member without an e-mail address, or whose '@' is the first character, is
                    // skipped. Display name "Ann Lee" with local part "ann" gives "Ann Lee|ann",
                    // which ReadCalendars later completes with mailDomain.
                    if (!string.IsNullOrEmpty(p.Email))
                    {
                        int j1 = p.Email.IndexOf("@");
                        if (j1 > 0)
                            GroupMemberNames.Add((p.DisplayName + "|" + p.Email.Remove(j1)));
                    }
                }
            }
        }
    }
}
