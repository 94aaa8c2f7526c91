using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AlvoMex.PptAddIn
{
    /// <summary>
    /// The ActiveX control Office creates inside the 演示无界 custom task pane, by this ProgID. It is
    /// empty: Connect puts the BoundlessTaskPaneControl into it once the pane exists, because that
    /// control needs the entitlement gate and cannot be created by COM.
    /// </summary>
    [ComVisible(true)]
    [ProgId(ComProgId)]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public sealed class BoundlessTaskPaneHost : UserControl
    {
        public const string ComProgId = "AlvoMex.PptAddIn.BoundlessTaskPaneHost";
    }
}
