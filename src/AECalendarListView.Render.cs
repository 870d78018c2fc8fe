/*
 * Renders the calendar list web part's HTML together with the page scripts it relies on. On a
 * first load, RenderContents joins the configuration fields into one '¬'-separated string and
 * caches it under a key built from the part's ID. It then writes only a loading spinner and a
 * script that fetches the rendered list from a layouts page, passing the same ID. Later renders
 * write the header, child controls, busy and category legends, group-collapse, reload and dialog
 * scripts, CSS and footer. Two certificate callbacks accept a server certificate only when it has
 * no policy errors, and an editor part shows fixed product and license text without copying any
 * settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Globalization;
using System.Resources;

using Microsoft.Exchange.WebServices.Data;
using ExWs = Microsoft.Exchange.WebServices.Data;

using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;


using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.Security;

namespace AECalendarListViewWebpart
{
    public partial class AECalendarListView : System.Web.UI.WebControls.WebParts.WebPart
    {
        protected string _Username = "";
        protected string _Password = "";
        protected string _Domain = "";
        protected string _Users = "";
        protected string _PublicFolders = "";
        protected string _MailDomain = "";

        /// <summary>
        /// Semicolon-separated default; in RenderContents it becomes one positional field of the
        /// cached argument string.
        /// </summary>
        protected string _Template = "Subject;StartTime;Location";
        protected string _SortBy = "StartTime";
        protected string _PropertyFilter = "";

        /// <summary>
        /// Semicolon-separated colors, one per free/busy legend position, read through busyColors
        /// when the legend is drawn.
        /// </summary>
        protected string _BusyTypeColor = "#00cc00;#60D0F9;#ee0000;#ffcc33;purple";
        protected string _CategoryColors = "";
        protected string _Localization = "free;tentative;busy;out of office;Week of;working elsewhere;all day;Today;Tomorrow";

        protected string _Options = "";
        protected string _LicenseKey = "";

        string errorLog = "";
        /// <summary>
        /// The static fields are shared by every instance of the part and every request in the
        /// process, not held per page.
        /// </summary>
        private static string dump = "";
        private static int AECLVInstanceCounter = 0;
        private static int EwsListViewInstanceCounter = 0;
        private string debugLog = "";
        private string licenseData = "";
        /// <summary>
        /// Public and static so that MyEditor can show it without a reference to a particular web
        /// part instance.
        /// </summary>
        public static string licenseInfo = "";

        private string cssStyle = "";
        private string defaultTimeZone = "";
        private string regex = "";
        private string regexReplaceBy = "";
        private int nbrPeriods = 1;
        private string tempGroup = "";
        private string groupStyle = "font-weight:bold";
        private string imagePath = "/_layouts/images/AECalendarListViewWebpart/";
        private const int AEFC_VIEW_DAY = 1;
        private const int AEFC_VIEW_WEEK = 2;
        private const int AEFC_VIEW_MONTH = 3;
        /// <summary>
        /// Starts on the month view constant, 3.
        /// </summary>
        private int curView = AEFC_VIEW_MONTH;
        private string vsCurView = "";
        private string vsCurDate = "";
        private string groupBy = "";
        private string groupDisplayName = "";
        private bool collapseGroups = true;
        private string expandLocale = "";
        private string header = "";
        private string footer = "";

        private int nbrDaysToShow = -1;
        private string ExchWebServiceURL = "";
        private bool office365 = true;
        private string weekOf = "Week of";
        private string mailDomain = "";
        private string allday = "all day";
        private string today = "Today";
        private string tomorrow = "Tomorrow";

        private string customTemplate = "";
        private string itemLink = "";

        ArrayList GroupMemberNames = new ArrayList();
        private string categoryColors = "";
        private bool ajax = true;
        private string myField = "";

        /// <summary>
        /// Render this Web Part to the output parameter specified.
        /// </summary>
        /// <param name="writer"> The HTML writer to write out to </param>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            if (isDisabled) return;

            if (trace) debugLog += "<li><b>Render</b>";

            // On a first load the part renders only a placeholder, and the real list is pulled in
            // asynchronously by the script below.
            if (firstLoad)
            {
                // get args
                string args = "";
                // Fields are told apart only by position, so the order here must not change;
                // HidePassword relies on positions 1 and 2 holding the password.
                args += _Username;
                args += "¬" + _Password;
                args += "¬" + _Password;
                args += "¬" + _Domain;
                args += "¬" + _Users;
                args += "¬" + _PublicFolders;
                args += "¬" + _MailDomain;
                args += "¬" + _TimeZoneOffset;
                args += "¬" + _Template;
                args += "¬" + _SortBy;
                args += "¬" + _PropertyFilter;
                args += "¬" + _PageSize;
                args += "¬" + _ShowPager;
                args += "¬" + _ShowHeaderRow;
                args += "¬" + _ShowButtons;
                args += "¬" + _BusyTypeColor;
                args += "¬" + _Localization;
                args += "¬" + _PageReload;
                args += "¬" + _CacheDuration;
                args += "¬" + _Options;
                args += "¬" + _LicenseKey;
                args += "¬" + _InstallDate;
                args += "¬" + _CategoryColors;

                // Masks the password fields so they never appear in the trace output.
                if (trace) debugLog += "<li>Popup Arguments=" + HidePassword(args);

                // write args to a cache
                string CacheKey = "AECVArgs_" + this.ID;
                if (trace) debugLog += "<li>Parms Cache Key=" + CacheKey;
                // The key ends in the part's ID, which the load URL below also passes as aecvkey.
                if (HttpContext.Current.Cache[CacheKey] == null)
                {
                    // The entry has a fixed 24-hour absolute expiry; TimeSpan.Zero is the value
                    // for no sliding expiration, so reads do not extend it.
                    HttpContext.Current.Cache.Insert(CacheKey, args, null, DateTime.Now.AddMinutes(1440 /*24h*/), TimeSpan.Zero);
                    if (trace) debugLog += "<li>Parameters added to cache:" + CacheKey;
                }
                else
                {
                    string oldArgs = (string)HttpContext.Current.Cache[CacheKey];
                    if (trace) debugLog += "<li>Parms Cache=" + HidePassword(oldArgs);
                    // The entry is replaced only when the settings changed, for example after the
                    // part was edited; identical strings leave the existing entry and its expiry
                    // untouched.
                    if (oldArgs != args)
                    {
                        HttpContext.Current.Cache.Remove(CacheKey);
                        HttpContext.Current.Cache.Insert(CacheKey, args, null, DateTime.Now.AddMinutes(1440 /*24h*/), TimeSpan.Zero);
                        if (trace) debugLog += "<li>Parameters updated in cache:" + CacheKey;
                    }
                }

                // errorLog is reused here as the output buffer for the spinner and the loader
                // script.
                errorLog = "<div id='AECVajax'><img src='/_layouts/images/loadingcirclests16.gif'></div>";

                errorLog += "<script type=\"text/javascript\">\n";
                // SharePoint calls every function in this array once the page body has loaded, so
                // AECVAsync runs after the page is ready.
                errorLog += "  _spBodyOnLoadFunctionNames.push('AECVAsync');\n";
                errorLog += "  function AECVAsync() {\n";
                if (trace) errorLog += "    console.log('..loading WP')\n";
                errorLog += "    var tik = new Date().getTime();\n";
                // The tik timestamp makes each URL unique, so cached responses are not reused, and
                // the trailing ' #AECVajax' selector makes .load insert only that element of the
                // returned page.
                errorLog += "    $('#AECVajax').load('" + SPContext.Current.Web.Url + "/_layouts/15/AECalendarListViewWebpart/AECalendarListView.aspx?IsDlg=1&aecvkey=" + this.ID + "&tik=' + tik + ' #AECVajax')\n";
                errorLog += "  }\n";
                // _PageReload is given in minutes; for example 5 gives
                // setInterval(AECVAsync,300000), which re-fetches the fragment every five minutes
                // without reloading the page.
                if (_PageReload > 0) errorLog += "  var slideInterval = setInterval(AECVAsync," + (_PageReload * 60000) + ");\n";
                errorLog += "</script>\n";

                writer.Write(errorLog);
                if (trace) writer.Write("<hr><ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em;clear:both'>" + debugLog + "</ul>");

                // Returning here skips the header, legends, scripts and footer, which the
                // asynchronously loaded page supplies.
                return;
            }

            if (!string.IsNullOrEmpty(header))
            {
                // {0:D} is the long date pattern of the current culture. The field itself is
                // overwritten, so later renders of the same instance find no placeholder left.
                if (header.Contains("{date}")) header = header.Replace("{date}", string.Format("{0:D}", DateTime.Today));
                writer.Write(header);
            }

            // When this check fails, only the accumulated errorLog text is written in place of the
            // list and legends.
            if (noErrors && (Licensed > 0 || isTile == true)) // checklicense
            {
                this.EnsureChildControls();
                this.RenderChildren(writer);

                // Busy status color legend
                if (!string.IsNullOrEmpty(_BusyTypeColor) && usesBusyColumn == true)
                {
                    writer.Write("<p style='width:100%;margin-top:7px;margin-bottom:3px;border-bottom:1px solid silver'></p>");
                    writer.Write("<table cellpadding=0 cellspacing=2><tr>");
                    // Only the first four free/busy entries are shown, and the fifth is added when
                    // freeBusyElsewhere is set. busyColors must therefore hold at least nbr
                    // entries; a shorter localization shows fewer.
                    int nbr = 4;
                    if (freeBusyElsewhere == true) nbr = 5;
                    for (int i = 0; i < nbr && i < busyTypes.Length; i++)
                    {
                        writer.Write("<td style='width:14px;padding-left:5px'><span style='background-color:" + busyColors[i] + ";display:inline-block;height:11px;width:11px;vertical-align:sub'>&nbsp;&nbsp;&nbsp;</span></td><td style='font-size:12px'>&nbsp;" + busyTypes[i] + "&nbsp;&nbsp;</td>");
                    }
                    writer.Write("</tr></table>");
                }

                // Category color legend
                if (!string.IsNullOrEmpty(categoryColors) && usesCategory == true)
                {
                    // When the busy legend is shown, its rule already drew the separator line, so
                    // this one is written without a border.
                    if (usesBusyColumn == true)
                    {
                        writer.Write("<p style='width:100%;margin-top:7px;margin-bottom:3px'></p>");
                    }
                    else
                    {
                        writer.Write("<p style='width:100%;margin-top:7px;margin-bottom:3px;border-bottom:1px solid silver'></p>");
                    }
                    for (int i = 0; i < catColors.Length; i++)
                    {
                        // Each entry has the form label=color; for "Holiday=#ff0000", p is 7, the
                        // swatch color is "#ff0000" and the label is "Holiday".
                        int p = catColors[i].IndexOf("=");
                        writer.Write("<div style='display:inline-block;height:11px;width:11px;margin-left:5px;border-radius:50%;background-color:" + catColors[i].Substring(p + 1) + "'></div>&nbsp;<span style='font-size:12px'>" + catColors[i].Substring(0, p) + "</span>&nbsp;&nbsp;");

                    }
                }
            }
            else
            {
                writer.Write(errorLog + "<br>");
            }

            // uniqueness in page
            EwsListViewInstanceCounter++;
            // Because the counter is static, the suffix comes from a running count across all
            // renders; the modulo keeps it between 0 and 9, so the 12th render gets 2.
            int pageUnique = EwsListViewInstanceCounter % 10;

            // Collapse group rows if option selected
            if (!string.IsNullOrEmpty(groupBy) && collapseGroups == true)
            {
                // The collapse script is registered only on the first GET or when the pager
                // changed page, not on other postbacks.
                if (pageIndexChanged || !this.Page.IsPostBack)
                {
                    // get default locale
                    int locale = (int)SPContext.Current.Web.Language;
                    if (trace) debugLog += "<li>Default Locale=" + locale;
                    string getLocale = "expand/collapse";
                    if (!string.IsNullOrEmpty(expandLocale))
                    {
                        getLocale = expandLocale;
                    }
                    else
                    {
                        // Each localized title is exactly 15 characters long, because the script
                        // compares only the first 15 characters of a link's title.
                        if (currentLCID == 1031) getLocale = "erweitern/reduz";
                        if (currentLCID == 1034) getLocale = "expandir o cont";
                        if (currentLCID == 1036) getLocale = "développer/rédu";
                        if (currentLCID == 1040) getLocale = "espandi/comprim";
                        if (currentLCID == 1043) getLocale = "uitvouwen/samen";
                    }

                    string collapse = "";

                    // The newer branch looks for the anchor inside rows marked isexp='true', while
                    // the older branch clicks any link whose whole title equals the English text
                    // and never gets a localized title.
                    if (SPVersion >= 14)
                    {
                        collapse = @"<script type='text/javascript'>
                        var rows = document.getElementsByTagName('tr');
                        var numRows = rows.length;
                        for (var i = 0; i < numRows; ++i)
                        {
                            if (rows[i].getAttribute('isexp') != null && rows[i].getAttribute('isexp').toLowerCase() == 'true')
                            {
                                  var tag = rows[i].firstChild.firstChild;
                                  if (tag != null && tag.tagName.toLowerCase() == 'a')
                                  {
                                      if (tag.title.substring(0,15).toLowerCase() == 'expand/collapse')
                                      {
                                            tag.fireEvent('onclick');
                                      }
                                  }
                            }
                        }
                        </script>";
                        // The replacement runs only when currentLCID is not 1033, so with LCID
                        // 1033 the script keeps the English title even if expandLocale is set.
                        if (currentLCID != 1033) collapse = collapse.Replace("expand/collapse", getLocale);
                    }
                    else
                    {
                        collapse = @"<script type='text/javascript'>
                        var aeRows = document.getElementsByTagName('a');
                        var numRows = aeRows.length;
                        for (var i=0; i<numRows; ++i) {
                          if (aeRows[i].title.toLowerCase() == 'expand/collapse') aeRows[i].fireEvent('onclick');
                        }</script>";
                    }
                    // ClientScriptManager ignores a second registration with the same type and
                    // key, so the script is emitted once per page even when several parts group
                    // their rows.
                    this.Page.ClientScript.RegisterStartupScript(typeof(string), "collapseGroups", collapse);
                }
            }

            // Reload page
            if ((_PageReload > 0) && (_PageReload != 9999))
            {
                string js = "";
                js += "<script type=\"text/javascript\">\n";
                js += "function AEECLVpageReload" + pageUnique + "() {\n";
                js += "  u = location.href;";
                js += "  location.href = u;";
                js += "}\n";
                // setTimeout fires once; assigning location.href to itself reloads the whole page,
                // and the next render sets a new timer.
                js += "setTimeout(\"AEECLVpageReload" + pageUnique + "();\"," + (_PageReload * 60000) + ");\n";
                js += "</script>\n";

                writer.Write(js);
            }

            // SP2013 dialog boxes don't respond without this
            if (SPVersion >= 15)
            {
                writer.Write("<script type=\"text/javascript\">\n");
                // Loads sp.ui.dialog.js on demand so the modal dialog function exists before any
                // item link calls it.
                writer.Write("SP.SOD.executeFunc('sp.ui.dialog.js', 'SP.UI.ModalDialog.showModalDialog', null);\n");
                writer.Write("</script>\n");
            }

            if (!string.IsNullOrEmpty(footer))
            {
                // DateTime.Now.ToString() uses the server's current culture and general date/time
                // format.
                if (footer.Contains("{time}")) footer = footer.Replace("{time}", DateTime.Now.ToString());
                writer.Write(footer);
            }

            // The base rule is placed first, so rules in cssStyle come after it and can override
            // its font-size.
            cssStyle = ".AEELupcoming {font-size:12px;margin:2px 0 0 0 !important;line-height:16px !important} " + cssStyle;

            // hack to fix overjumpy calendar icon
            if (showsPresence) cssStyle += " .ms-imnImg {margin-right:0 !important}";

            // display evaluation level until license is purchased
            if (isTile && Licensed == 0)
            {
                writer.Write("<div style='clear:both;font-size:12px;line-height:17px;box-sizing:border-box;width:100%;margin-top:6px;background:#eee;padding:8px'><a href='http://www.vendor.example/apps/page.asp?Q=5913' target=_blank><font color=#c00>Evaluation Version</font></a><br>&copy; 2020 <a href='http://www.vendor.example' target=_blank>EXAMPLE SOFTWARE LTD</a></div>");
            }

            writer.Write("<style>" + cssStyle + "</style>");

            if (isSPFx)
            {
                // The iframe name from the query string is JavaScript-string-encoded before it is
                // placed inside the quoted id.
                string ifr = HttpContext.Current.Request.QueryString["ifr"];
                string listresize = "<script type=\"text/javascript\">\n";
                // On load, the parent page's iframe named AEIF_ plus the ifr value is sized to
                // this control's scrollHeight, so the list shows without an inner scrollbar.
                listresize += "window.onload=function() {window.parent.document.getElementById('AEIF_" + HttpUtility.JavaScriptStringEncode(ifr) + "').height=document.getElementById('" + this.ClientID + "').scrollHeight};\n";
                listresize += "</script>\n";
                writer.Write(listresize);
            }
            if (trace) writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em;clear:both'>" + debugLog + "</ul>");

        }

        /// <summary>
        /// Splits on '¬' and replaces fields 1 and 2 with asterisks; "u¬p¬p¬d" becomes
        /// "u¬******¬******¬d". A string with fewer fields masks only the fields it has, and a null
        /// or empty string is returned unchanged.
        /// </summary>
        private static string HidePassword(string args)
        {
            if (string.IsNullOrEmpty(args)) return args;
            string[] parts = args.Split('¬');
            for (int i = 1; i < parts.Length && i <= 2; i++) parts[i] = "******";
            return string.Join("¬", parts);
        }

        /// <summary>
        /// Matches the RemoteCertificateValidationCallback signature and returns true only when
        /// neither the chain nor the host name check reported an error.
        /// </summary>
        private static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            return errors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Same rule as ValidateServerCertificate: the certificate is accepted only when
        /// SslPolicyErrors is None.
        /// </summary>
        private static bool AcceptValidCertificate(object obj, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            return errors == SslPolicyErrors.None;
        }

    }

    //######################
    // Edit Tool Part
    //######################
    [Guid("a63eb559-1d63-4316-ae65-43859e819327")]

    public class MyEditor : EditorPart
    //####################################

    {

        /// <summary>
        /// Writes fixed product text and, when licenseInfo has been set by any instance, that text
        /// in green.
        /// </summary>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write("ALTEVEL Calendar List View Web Part<br>&copy; 2021 <a href='http://www.vendor.example/sharepoint' title='Example Software Sharepoint Homepage'>EXAMPLE SOFTWARE LTD</a>");
            writer.Write("<br><span style='color:gray'>Version 1.0.44</span>");
            writer.Write("&nbsp;<a href='http://www.vendor.example/apps/page.asp?Q=5913' target=_blank>(Details..)</a>");
            if (AECalendarListView.licenseInfo != "")
            {
                writer.Write("<br/><font color=green>" + AECalendarListView.licenseInfo + "</font>");
            }
        }

        /// <summary>
        /// Left empty, so no values are copied from the web part into this editor.
        /// </summary>
        public override void SyncChanges()
        {
        }

        /// <summary>
        /// Returning true reports success to the web part framework even though nothing is written
        /// back to the web part.
        /// </summary>
        public override bool ApplyChanges()
        {
            return true;
        }

    }

}
