/*
 * Wraps each tree node's rendered content in a div that carries the node's PolicyID and
 * ERAServerId as data-policyid and data-eraserverid attributes. RenderPreText opens the div and
 * RenderPostText closes it, so the two overrides must stay paired.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections.Specialized;

public class CustomTreeNode : TreeNode
{
    private string _policyId;
    private string _eraServerId;

    private NameValueCollection _Attributes = new NameValueCollection();

    public string ERAServerId
    {
        get { return _eraServerId; }
        set { _eraServerId = value; }
    }

    public string PolicyID
    {
        get { return _policyId; }
        set { _policyId = value; }
    }
    public NameValueCollection Attributes
    {
        get { return _Attributes; }
        set { _Attributes = value; }
    }

    protected override void RenderPreText(HtmlTextWriter writer)
    {
        // AddAttribute only queues attributes for the next RenderBeginTag, so both calls must come
        // before the div is opened.
        writer.AddAttribute("data-policyid", PolicyID);
        writer.AddAttribute("data-eraserverid", ERAServerId);
        writer.RenderBeginTag(HtmlTextWriterTag.Div);

        base.RenderPreText(writer);
    }

    protected override void RenderPostText(HtmlTextWriter writer)
    {
        // Closes the div opened in RenderPreText before the base post-text output.
        writer.RenderEndTag();
        base.RenderPostText(writer);
    }
}
