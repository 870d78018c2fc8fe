/*
 * Formats each row of the event GridView as it is bound. Header rows only log the column names
 * when tracing and hide the first cell under calendar grouping. For data rows, the handler first
 * inserts a group header row whenever the month or calendar changes. It keeps the last group in
 * the shared field tempGroup, so rows must arrive sorted by that key. A first pass over the
 * columns rewrites each cell, or fills the custom template, using the parallel columns and formats
 * arrays. A second pass applies "=" patterns that can pull in other cells' values, and failures go
 * to errorLog or debugLog instead of stopping the row.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.ComponentModel;
using System.Data;
using System.Web.UI.HtmlControls;

using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;




using Microsoft.Exchange.WebServices;
using Microsoft.Exchange.WebServices.Data;


namespace AECalendarListViewWebpart
{
    public partial class AECalendarListView : WebPart
    {       

        protected void gv_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            if (e.Row.RowType == DataControlRowType.Header)
            {
                for (int i = 0; i < columns.Length; i++)
                {
                    if (trace) { debugLog += "<br>Column " + i + "=" + columns[i]; }
                }

                // Hidden so the header lines up with the data rows, which hide the same cell when
                // grouping by calendar.
                if (groupByCalendar) { e.Row.Cells[0].Visible = false; }

            }
            else if (e.Row.RowType == DataControlRowType.DataRow)
            {

                // Each row starts from a fresh copy of customTemplate, and every column's
                // placeholders are filled into this copy in turn.
                string template = customTemplate;
                // Set in the first pass from the Calendar column's cell; the datebox colour and
                // the item link use it in the second pass.
                string cal = "";
                if (groupByMonth)
                {

                    DataRowView data = (DataRowView)e.Row.DataItem;

                    // The month name comes from the raw StartTime of the bound data, parsed with
                    // the current culture. Only the month is compared, so rows dated 3 January, 20
                    // January and 1 February produce a "January" header before the first row and a
                    // "February" header before the third.
                    DateTime date = DateTime.Parse(data["StartTime"].ToString());
                    string group = date.ToString("MMMM");
                    if (tempGroup != group)
                    {
                        tempGroup = group;

                        Table parent = e.Row.Parent as Table;
                        if (parent != null)
                        {
                            GridViewRow row = new GridViewRow(-1, -1, DataControlRowType.DataRow, DataControlRowState.Normal);

                            TableCell cell = new TableCell();
                            cell.ColumnSpan = gridView.Columns.Count;
                            cell.Width = Unit.Percentage(100);
                            cell.Attributes.Add("style", groupStyle);

                            HtmlGenericControl span = new HtmlGenericControl("span");
                            span.InnerHtml = tempGroup;
                            cell.Controls.Add(span);

                            row.Cells.Add(cell);
                            // At RowDataBound time the row being bound is already the last row of
                            // the table, so inserting at Count - 1 puts the header directly above
                            // it.
                            parent.Rows.AddAt(parent.Rows.Count - 1, row);
                        }
                    }

                }
                else if (groupByCalendar)
                {

                    DataRowView data = (DataRowView)e.Row.DataItem;

                    string group = data["Calendar"].ToString();
                    if (tempGroup != group)
                    {
                        tempGroup = group;

                        Table parent = e.Row.Parent as Table;
                        if (parent != null)
                        {
                            GridViewRow row = new GridViewRow(-1, -1, DataControlRowType.DataRow, DataControlRowState.Normal);

                            TableCell cell = new TableCell();
                            cell.ColumnSpan = gridView.Columns.Count;
                            cell.Width = Unit.Percentage(100);
                            cell.Attributes.Add("style", groupStyle);

                            HtmlGenericControl span = new HtmlGenericControl("span");
                            span.InnerHtml = tempGroup;
                            cell.Controls.Add(span);

                            row.Cells.Add(cell);
                            parent.Rows.AddAt(parent.Rows.Count - 1, row);
                        }
                    }

                    // The calendar name already appears in the group header, so the row's own
                    // first cell is hidden.
                    e.Row.Cells[0].Visible = false;
                }

                for (int i = 0; i < columns.Length; i++)
                {
                    try
                    {

                        // Column i maps to cell i, or to cell i + 1 when gridView.AllowGrouping is
                        // set.
                        int x = i;
                        if (gridView.AllowGrouping) { x = i + 1; }
                        string value = e.Row.Cells[x].Text;
                        if (columns[i] == "Calendar") { cal = value; }
                        if (trace) { debugLog += "<br>Column=" + columns[i] + "|" + value; }

                        /* create a custom html for each event */
                        if (!string.IsNullOrEmpty(customTemplate))
                        {
                            // change image urls

                            if (template.Contains("{" + columns[i] + "}"))
                            {
                                // An image file name that fills a plain {Column} placeholder is
                                // turned into an img tag rather than inserted as text.
                                if (value.EndsWith(".gif") || value.EndsWith(".jpg") || value.EndsWith(".png"))
                                {
                                    value = "<img class=AEELpicture src='" + value + "'>";
                                }
                                template = template.Replace("{" + columns[i] + "}", value);
                            }
                            else
                            {
                                /* process all column custom formats */
                                int t = 0;
                                // Placeholders of the form {Column:format} treat the cell as a
                                // date. For example, "{StartTime:yyyy}" with a value parsed as 14
                                // December 2026 becomes "2026". Replace removes every identical
                                // placeholder at once, and the counter caps a column at four
                                // distinct formats. A missing closing brace or an unparsable value
                                // throws and lands in the catch below.
                                int custompos = template.IndexOf("{" + columns[i] + ":");
                                while (custompos >= 0 && t < 4)
                                {
                                    int end = template.IndexOf("}", custompos + 1);
                                    string format = template.Substring(custompos + columns[i].Length + 2, end - custompos - columns[i].Length - 2);
                                    if (trace) { debugLog += "<br>formatting:" + columns[i] + "=" + format; }
                                    DateTime Dvalue = DateTime.Parse(value);
                                    string f = string.Format("{0:" + format + "}", Dvalue);

                                    template = template.Replace("{" + columns[i] + ":" + format + "}", f);

                                    t = t + 1;
                                    custompos = template.IndexOf("{" + columns[i] + ":");
                                }
                            }

                            // With a template, cell values reach the page only through the
                            // template, which is written into cell 0 after both passes. The cell
                            // itself is blanked, and every cell except the first is collapsed to
                            // zero width.
                            e.Row.Cells[x].Text = "";
                            if (x > 0) { e.Row.Cells[x].Attributes.Add("style", "width:0;padding:0"); }
                        }
                        else if (!string.IsNullOrEmpty(value))
                        {

                            if (!showUpcomingEvents)
                            {
                                if (columns[i] == "StartTime" || columns[i] == "EndTime")
                                {
                                    DateTime date = DateTime.Parse(e.Row.Cells[x].Text);

                                    bool allday = false;
                                    // A time of 00:00, 01:00 or 23:59 marks an all-day boundary.
                                    if ((date.Hour == 0 && date.Minute == 0) || (date.Hour == 1 && date.Minute == 0) || (date.Hour == 23 && date.Minute == 59)) { allday = true; }
                                    string zeroMinutes = "";
                                    // For LCID 1031 ":00" is kept. Otherwise whole hours drop
                                    // their minutes, so a short time of "9:00 AM" shows as "9 AM"
                                    // and "10:30" is unchanged.
                                    if (currentLCID == 1031) { zeroMinutes = ":00"; }
                                    // An end time on today's date skips this branch and falls
                                    // through to the tomorrow, custom-format or default branches
                                    // below.
                                    if (date.Date == DateTime.Today && columns[i] != "EndTime")
                                    {
                                        if (allday)
                                        {
                                            e.Row.Cells[x].Text = this.allday;
                                        }
                                        else
                                        {
                                            e.Row.Cells[x].Text = this.today + " " + string.Format("{0:t}", date).Replace(":00", zeroMinutes);
                                        }
                                    }
                                    else if (date.Date == DateTime.Today.AddDays(1))
                                    {
                                        // An all-day event whose end falls on tomorrow's date ends
                                        // at midnight tonight, so its end cell reads "Tonight".
                                        if (allday && columns[i] == "EndTime")
                                        {
                                            e.Row.Cells[x].Text = "Tonight";
                                        }
                                        else if (allday)
                                        {
                                            e.Row.Cells[x].Text = this.tomorrow + " " + this.allday;
                                        }
                                        else
                                        {
                                            e.Row.Cells[x].Text = this.tomorrow + " " + string.Format("{0:t}", date).Replace(":00", zeroMinutes);
                                        }
                                    }
                                    else if (formats[i].StartsWith(":"))
                                    {
                                        string continueFormat = formats[i].Substring(1);
                                        if (allday && continueFormat == "t")
                                        {
                                            e.Row.Cells[x].Text = "";
                                        }
                                        else if (continueFormat == "fromto")
                                        {
                                            string endTime = e.Row.Cells[x + 1].Text;
                                            DateTime dateEnd = DateTime.Parse(endTime);
                                            e.Row.Cells[x].Text = string.Format("{0:t}", date) + " - " + string.Format("{0:t}", dateEnd);
                                        }
                                        else
                                        {
                                            e.Row.Cells[x].Text = string.Format("{0:" + continueFormat + "}", date);
                                        }

                                    }
                                    else
                                    {
                                        if (allday)
                                        {
                                            e.Row.Cells[x].Text = string.Format("{0:ddd}", date) + ", " + string.Format("{0:d}", date);

                                        }
                                        else
                                        {
                                            e.Row.Cells[x].Text = "<nobr>" + string.Format("{0:ddd}", date) + ", " + string.Format("{0:d}", date) + " " + string.Format("{0:t}", date).Replace(":00", zeroMinutes) + "</nobr>";
                                        }
                                    }

                                    // Date columns are finished here, so the column-specific
                                    // handling below never sees StartTime or EndTime in this mode.
                                    continue;


                                }

                            }

                            if (columns[i] == "BusyType")
                            {

                                // The busy value is used as an index into both busyColors and
                                // busyTypes. A non-numeric value or an index past their ends
                                // throws and is logged by the catch below.
                                int b = System.Int16.Parse(value);
                                if (trace) { debugLog += "<br>Busy=" + b + "|" + formats[i]; }
                                // A ":" format shows a small coloured square with the busy name as
                                // tooltip, while any other format shows the name as text.
                                if (formats[i].StartsWith(":"))
                                {
                                    e.Row.Cells[x].Text = "<span style='background-color:" + busyColors[b] + ";display:inline-block;height:12px;cursor:pointer;vertical-align:sub'>&nbsp;&nbsp;&nbsp;</span>";
                                    e.Row.Cells[x].ToolTip = busyTypes[b];
                                }
                                else
                                {
                                    e.Row.Cells[x].Text = busyTypes[b];
                                }
                            }
                            else if (columns[i] == "Subject" && !string.IsNullOrEmpty(regex))
                            {

                                e.Row.Cells[x].Text = System.Text.RegularExpressions.Regex.Replace(value, regex, regexReplaceBy);

                            }
                            else if (columns[i] == "Recurring")
                            {

                                // The bound boolean arrives as the text "True", which becomes an
                                // icon. Any other value blanks the cell.
                                if (value == "True")
                                {
                                    e.Row.Cells[x].Text = "<img src='" + imagePath + "recurring.gif' border=0>";
                                }
                                else
                                {
                                    e.Row.Cells[x].Text = "";
                                }
                            }
                            else if (columns[i] == "Meeting")
                            {

                                if (value == "True")
                                {
                                    e.Row.Cells[x].Text = "<img src='" + imagePath + "meeting.gif' border=0>";
                                }
                                else
                                {
                                    e.Row.Cells[x].Text = "";
                                }
                            }
                            else if (columns[i] == "Category" && !string.IsNullOrEmpty(categoryColors))
                            {

                                // Each catColors entry is read as "name=colour". The first entry
                                // starting with the value and "=" gives the colour of a round
                                // marker, and apostrophes are removed from its title. When nothing
                                // matches, the cell keeps its text.
                                for (int cat = 0; cat < catColors.Length; cat++)
                                {
                                    if (catColors[cat].StartsWith(value + "="))
                                    {
                                        int pos = catColors[cat].IndexOf("=");
                                        e.Row.Cells[x].Text = "<div style='height:11px;width:11px;margin-top:4px;border-radius:50%;background-color:" + catColors[cat].Substring(pos + 1) + "' title='" + value.Replace("'", "") + "'></div>";
                                        break;
                                    }
                                }
                            }
                            else if (columns[i] == "Email" && value != "&nbsp;")
                            {

                                e.Row.Cells[x].Text = "<a href='mailto:" + value + "'><img src='" + imagePath + "email.gif' border=0 style='vertical-align:text-bottom' title='send mail..'></a>";
                            }
                            else if (columns[i] == "Presence" && value != "&nbsp;" && (SPVersion >= 15))
                            {
                                // The image id combines EwsListViewInstanceCounter with the column
                                // index to keep it distinct between instances and columns.
                                e.Row.Cells[x].Text = "<span class='ms-imnSpan' style='white-space:nowrap'><a class='ms-imnlink ms-spimn-presenceLink' onclick='IMNImageOnClick(event);return false;' href='#'><span class='ms-spimn-presenceWrapper ms-imnImg ms-spimn-imgSize-10x10'><img name='imnmark' title='' class='ms-spimn-img ms-spimn-presence-offline-10x10x32' id='imn_" + EwsListViewInstanceCounter + "_" + i + ",type=smtp' alt='Offline' src='/_layouts/15/images/spimn.png' sip='" + value + "' showofflinepawn='1'></span></a></span>";


                                e.Row.Cells[x].Attributes.Add("style", "width:12px;padding-right:0");
                                // Records that presence markup was written into the page.
                                showsPresence = true;
                            }

                        }





                    }
                    catch (Exception ce)
                    {
                        // Errors are per column. The message is appended to errorLog and the loop
                        // continues with the next column, leaving that cell as it was.
                        errorLog += "<br>Row Error in column " + i + "/" + columns[i] + ": " + ce.Message;
                    }
                }

                // The second pass reads the cells as the first pass left them, so the {v} and
                // {Column} tokens get the rewritten text.
                for (int i = 0; i < columns.Length; i++)
                {
                    int x = i;
                    if (gridView.AllowGrouping) { x = i + 1; }
                    string value = e.Row.Cells[x].Text;

                    // A format starting with "=" is an HTML pattern. {v} stands for the cell's own
                    // text and {Column} for another column's cell. The special name "datebox"
                    // instead builds a date box whose [date] token is filled from StartTime.
                    if (formats[i].StartsWith("="))
                    {
                        string type = formats[i].Substring(1);
                        bool isDatebox = type == "datebox";
                        if (isDatebox)
                        {

                            string color = "";
                            // users and userColors are parallel arrays. The first user equal to
                            // the row's calendar name gives the box background, and no match
                            // leaves the default style.
                            for (int u = 0; u < users.Length; u++)
                            {
                                if (trace)
                                {
                                    debugLog += "<br>box:" + cal + "=" + users[u] + "|" + userColors[u];
                                }
                                if (cal == users[u])
                                {


                                    color = ";background:" + userColors[u];
                                    break;
                                }
                            }
                            string multiuser = "";
                            // With more than one user, the box gets the calendar name as its
                            // tooltip.
                            if (users.Length > 1) { multiuser = " title='" + cal + "'"; }

                            string link = "<div class=AEELdatebox" + multiuser + " style='width:50px;height:45px;border:1px solid silver;text-align:center;font:13px Segoe UI;padding-top:5px" + color + "'>[date]</div>";

                            type = link;
                            e.Row.Cells[x].Attributes.Add("style", "width:3%");
                        }
                        type = type.Replace("{v}", value);


                        for (int c = 0; c < columns.Length; c++)
                        {

                            // For a datebox or a pattern with [time] or [until], every column is
                            // visited, so the StartTime and EndTime handling runs even when the
                            // pattern names no {Column}.
                            if (type.Contains("{" + columns[c] + "}") || isDatebox || type.Contains("[time]") || type.Contains("[until]"))
                            {
                                if (trace) { debugLog += "<br>replacing {}=" + columns[c]; }
                                int pos = c;
                                if (gridView.AllowGrouping) { pos++; }
                                string v = e.Row.Cells[pos].Text;
                                if (trace) { debugLog += "|" + v; }

                                if (columns[c] == "StartTime")
                                {
                                    try
                                    {
                                        DateTime date = DateTime.Parse(v);

                                        bool allday = false;
                                        // Unlike the first pass, only 00:00 and 01:00 count as
                                        // all-day here, not 23:59.
                                        if ((date.Hour == 0 && date.Minute == 0) || (date.Hour == 1 && date.Minute == 0)) { allday = true; }

                                        // Today's events show the today label in the box. Other
                                        // dates show the month abbreviation above a larger day
                                        // number, such as "Dec" over "14".
                                        if (date.Date == DateTime.Today) { type = type.Replace("[date]", "<p style='margin-top:7px'>" + today + "</p>"); }
                                        else { type = type.Replace("[date]", string.Format("{0:MMM}", date) + "<br><span style='font-size:17px'>" + string.Format("{0:dd}", date) + "</span>"); }

                                        if (allday) { type = type.Replace("[time]", this.allday); }
                                        else { type = type.Replace("[time]", string.Format("{0:t}", date)); }
                                    }
                                    catch (Exception st)
                                    {
                                        debugLog += "<br>ColumnToken Error: " + st.Message;
                                    }

                                }
                                else if (columns[c] == "EndTime")
                                {
                                    try
                                    {

                                        DateTime date = DateTime.Parse(v);
                                        bool allday = false;
                                        if ((date.Hour == 0 && date.Minute == 0) || (date.Hour == 1 && date.Minute == 0)) { allday = true; }


                                        // An all-day end time removes [until]; otherwise it
                                        // becomes " - " plus the short end time.
                                        if (allday) { type = type.Replace("[until]", ""); }
                                        else { type = type.Replace("[until]", " - " + string.Format("{0:t}", date)); }
                                    }
                                    catch (Exception st)
                                    {
                                        debugLog += "<br>ColumnToken Error: " + st.Message;
                                    }
                                }
                                else if (columns[c] == "Subject" && !string.IsNullOrEmpty(itemLink))
                                {

                                    // itemLink is "link,title,target", where the last two parts
                                    // are optional. For example, "x?c={calendar},Open,_blank"
                                    // gives href "x?c=" plus the calendar name, title "Open" and
                                    // target=_blank. The title and target are left empty when
                                    // absent.
                                    string[] p = itemLink.Split(',');

                                    string link = p[0]; // part 1: link

                                    if (link.Contains("{calendar}")) { link = link.Replace("{calendar}", cal); }

                                    string title = ""; // part 2: text
                                    if (p.Length > 1) { title = p[1]; }

                                    string target = ""; // part 3: target
                                    if (p.Length > 2) { target = " target=" + p[2]; }

                                    v = "<a href='" + link + "' title='" + title + "'" + target + ">" + v + "</a>";

                                }

                                // For Subject with an item link, the value inserted is the
                                // anchor-wrapped subject built above.
                                type = type.Replace("{" + columns[c] + "}", v);
                                if (!isDatebox && columns[c] == "Subject")
                                {
                                    e.Row.Cells[x].Attributes.Add("style", "padding-top:3px");
                                }
                            }



                        }

                        e.Row.Cells[x].Text = type;

                    }

                }
                // The completed template replaces the first cell's text only after both passes
                // have run.
                if (!string.IsNullOrEmpty(customTemplate)) { e.Row.Cells[0].Text = template; }






            }

        }


    }



}
