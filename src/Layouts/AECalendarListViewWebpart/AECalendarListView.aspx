<%@ Page Language="C#" %>
<%@ Register TagPrefix="WebPartPages" Namespace="Microsoft.SharePoint.WebPartPages" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="AE" Namespace="AECalendarListViewWebpart" Assembly="AECalendarListViewWebpart" %>
<%-- Loaded by the web part in async mode; the part takes its settings from the cache by aecvkey. --%>
<!DOCTYPE html>
<html>
<head runat="server"><title>Calendar List View</title></head>
<body>
<form runat="server">
<div id='AECVajax'>
<WebPartPages:WebPartZone runat="server" ID="Zone">
  <AE:AECalendarListView runat="server" ID="AECalendarListView" />
</WebPartPages:WebPartZone>
</div>
</form>
</body>
</html>
