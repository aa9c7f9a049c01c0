namespace WebApp
{
    public partial class Default
    {
        protected global::System.Web.UI.HtmlControls.HtmlHead Head1;

        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.FileUpload fupGiveMeAPsd;

        protected global::System.Web.UI.WebControls.Button btnGivePsd;

        protected global::System.Web.UI.WebControls.Label StatusLabel;

        protected global::System.Web.UI.WebControls.Literal litPsdLayerImages;
    }
}
