<%@ Page Language="C#" %>
<%@ Register TagPrefix="WebPartPages" Namespace="Microsoft.SharePoint.WebPartPages" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="AE" Namespace="AECalendarListViewWebpart" Assembly="AECalendarListViewWebpart" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Team Site</title></head>
<body>
<form runat="server">
<WebPartPages:WebPartZone runat="server" ID="Main">
  <AE:AECalendarListView runat="server" ID="Calendars" Title="Team Calendars"
    Username="svc@contoso.test" Password="example" Domain="http://127.0.0.1:@PORT@/store.xml" MailDomain="contoso.test"
    Users="Anna Berg|anna=#fde2e2;Sales" PublicFolders="Events/Holidays"
    Template="Calendar;StartTime;EndTime;Subject;Location;BusyType:color" ShowHeaderRow="true"
    CategoryColors="Internal=#3a7bd5;Customer=#e67e22" Options="nbrdays=14" />
</WebPartPages:WebPartZone>
</form>
</body>
</html>
