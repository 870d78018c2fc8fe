// Stand-in of the SharePoint host: the grid, the stylesheet registration and the web part zone
// that the web part uses, with only the members that it calls.
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>
    /// A GridView that can group its rows by one field. With grouping on, every row gets one
    /// leading cell, and a group row goes before each data row whose GroupField value differs
    /// from the row before; its link toggles the rows of its group. Its pager template is empty
    /// until the part sets it to null to show the pager.
    /// </summary>
    public class SPGridView : GridView
    {
        private object lastGroup;

        public SPGridView()
        {
            PagerTemplate = new CompiledTemplateBuilder(delegate { });
        }

        public bool AllowGrouping { get; set; }
        public string GroupField { get; set; }
        public string GroupFieldDisplayName { get; set; }

        protected override void InitializeRow(GridViewRow row, DataControlField[] fields)
        {
            base.InitializeRow(row, fields);
            if (AllowGrouping)
                row.Cells.AddAt(0, row.RowType == DataControlRowType.Header ? new TableHeaderCell() : new TableCell());
        }

        protected override void OnRowDataBound(GridViewRowEventArgs e)
        {
            if (AllowGrouping && e.Row.RowType == DataControlRowType.DataRow)
            {
                object group = DataBinder.Eval(e.Row.DataItem, GroupField);
                if (e.Row.RowIndex == 0 || !Equals(group, lastGroup))
                {
                    lastGroup = group;
                    Table parent = (Table)e.Row.Parent;
                    parent.Rows.AddAt(parent.Rows.Count - 1, new GroupRow("<tr isexp=\"true\"><td colspan=\"" + (Columns.Count + 1) +
                        "\"><a title=\"expand/collapse\" href=\"javascript:\" onclick=\"for (var r = this.parentNode.parentNode.nextSibling; r && !(r.getAttribute && r.getAttribute('isexp')); r = r.nextSibling) if (r.style) r.style.display = r.style.display == 'none' ? '' : 'none'; return false;\">-</a> " +
                        HttpUtility.HtmlEncode(GroupFieldDisplayName) + ": " + HttpUtility.HtmlEncode(group) + "</td></tr>"));
                }
            }
            base.OnRowDataBound(e);
        }

        /// <summary>A row written as given, so that its cell is its first child.</summary>
        private class GroupRow : GridViewRow
        {
            private readonly string html;

            public GroupRow(string html) : base(-1, -1, DataControlRowType.DataRow, DataControlRowState.Normal)
            {
                this.html = html;
            }

            protected override void Render(HtmlTextWriter writer)
            {
                writer.Write(html);
            }
        }
    }

    public class CssRegistration
    {
        /// <summary>Adds a stylesheet link to the page head for a file under the layouts styles.</summary>
        public static void Register(string name)
        {
            HtmlLink link = new HtmlLink();
            link.Href = "/_layouts/15/styles/" + name;
            link.Attributes["rel"] = "stylesheet";
            ((Page)HttpContext.Current.Handler).Header.Controls.Add(link);
        }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>
    /// Holds web parts as children and renders each one as SharePoint does: a div with the part's
    /// client ID and class around its contents. Other children render as usual.
    /// </summary>
    [ParseChildren(false)]
    public class WebPartZone : Control
    {
        private static readonly MethodInfo RenderContents = typeof(WebControl).GetMethod("RenderContents", BindingFlags.Instance | BindingFlags.NonPublic);

        protected override void Render(HtmlTextWriter writer)
        {
            foreach (Control child in Controls)
            {
                WebPart part = child as WebPart;
                if (part == null)
                {
                    child.RenderControl(writer);
                    continue;
                }
                writer.Write("<div id=\"" + part.ClientID + "\" class=\"" + part.CssClass + "\">");
                RenderContents.Invoke(part, new object[] { writer });
                writer.Write("</div>");
            }
        }
    }
}
