<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="WebApp.Default" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
    <title>PSD layers to XML</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:FileUpload ID="fupGiveMeAPsd" runat="server" />
        <asp:Button ID="btnGivePsd" runat="server" Text="Upload" OnClick="UploadButton_Click" />
        <br />
        <asp:Label ID="StatusLabel" runat="server" />
        <asp:Literal ID="litPsdLayerImages" runat="server" />
    </form>
</body>
</html>
