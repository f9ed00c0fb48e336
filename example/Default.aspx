<%@ Page Language="C#" %>
<%@ Register Assembly="AlneTra" Namespace="AlneTra" TagPrefix="alne" %>
<html>
<body>
<form runat="server">
<alne:AlneTra ID="alneTra" runat="server" />
</form>
</body>
</html>
