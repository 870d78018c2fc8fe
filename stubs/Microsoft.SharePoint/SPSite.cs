// Stand-in of the SharePoint host: only the members of its server object model that the web part
// calls. The site is the current ASP.NET application; its title, language, build version, users
// and groups come from App_Data/SharePoint.xml, for example:
// <Site Title="Team Site" Language="1033">
//   <User Login="i:0#.w|contoso\anna" Name="Anna" Email="anna@contoso.test"/>
//   <Group Login="c:0+.w|s-1-5-21-7" Name="Sales"> <User .../> <Group .../> </Group>
// </Site>
// A Group is a domain group; its child elements are its members.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPContext
    {
        public static SPContext Current
        {
            get { return new SPContext(); }
        }

        public SPWeb Web
        {
            get { return new SPWeb(); }
        }

        public SPSite Site
        {
            get { return new SPSite(); }
        }
    }

    public class SPSite
    {
        public SPWeb RootWeb
        {
            get { return new SPWeb(); }
        }
    }

    public class SPWeb
    {
        internal readonly XElement Data;

        public SPWeb()
        {
            string path = HttpContext.Current.Server.MapPath("~/App_Data/SharePoint.xml");
            Data = File.Exists(path) ? XElement.Load(path) : new XElement("Site");
        }

        public string Url
        {
            get
            {
                HttpRequest request = HttpContext.Current.Request;
                return request.Url.GetLeftPart(UriPartial.Authority) + request.ApplicationPath.TrimEnd('/');
            }
        }

        public string Title
        {
            get { return (string)Data.Attribute("Title") ?? ""; }
        }

        public uint Language
        {
            get { return (uint?)Data.Attribute("Language") ?? 1033; }
        }

        public List<SPUser> AllUsers
        {
            get { return Data.Descendants().Where(e => e.Name == "User" || e.Name == "Group").Select(e => new SPUser(e)).ToList(); }
        }
    }

    public class SPUser
    {
        public SPUser(XElement principal)
        {
            LoginName = (string)principal.Attribute("Login");
            Name = (string)principal.Attribute("Name");
            IsDomainGroup = principal.Name == "Group";
        }

        public string LoginName { get; private set; }
        public string Name { get; private set; }
        public bool IsDomainGroup { get; private set; }
    }

    public enum SPPrincipalType
    {
        User = 1,
        SecurityGroup = 4
    }

    public class SPPrincipalInfo
    {
        public SPPrincipalInfo(XElement principal)
        {
            LoginName = (string)principal.Attribute("Login");
            DisplayName = (string)principal.Attribute("Name");
            Email = (string)principal.Attribute("Email") ?? "";
            PrincipalType = principal.Name == "Group" ? SPPrincipalType.SecurityGroup : SPPrincipalType.User;
        }

        public string LoginName { get; private set; }
        public string DisplayName { get; private set; }
        public string Email { get; private set; }
        public SPPrincipalType PrincipalType { get; private set; }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        public static SPFarm Local
        {
            get { return new SPFarm(); }
        }

        public Version BuildVersion
        {
            get { return new Version((string)new SPWeb().Data.Attribute("BuildVersion") ?? "16.0"); }
        }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        /// <summary>
        /// The members of the group whose login or name is input, at most maxCount of them; null
        /// when the site has no such group.
        /// </summary>
        public static SPPrincipalInfo[] GetPrincipalsInGroup(SPWeb web, string input, int maxCount, out bool reachedMaxCount)
        {
            XElement group = web.Data.Descendants("Group").FirstOrDefault(g =>
                string.Equals((string)g.Attribute("Login"), input, StringComparison.OrdinalIgnoreCase) ||
                string.Equals((string)g.Attribute("Name"), input, StringComparison.OrdinalIgnoreCase));
            reachedMaxCount = false;
            if (group == null) return null;
            List<XElement> members = group.Elements().Where(e => e.Name == "User" || e.Name == "Group").ToList();
            reachedMaxCount = members.Count > maxCount;
            return members.Take(maxCount).Select(e => new SPPrincipalInfo(e)).ToArray();
        }
    }
}
