namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
	public partial class PagingBar
	{
		protected global::System.Web.UI.WebControls.DropDownList pagingGoTo;
		protected global::System.Web.UI.WebControls.Button pagingButtonBack;
		protected global::System.Web.UI.WebControls.Button pagingButtonNext;
		protected global::System.Web.UI.WebControls.DropDownList pagingShow;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl pagingCountLabel;
		protected global::System.Web.UI.WebControls.Label pagingCount;
	}
}
