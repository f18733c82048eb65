using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Management;
using System.Security.Principal;
using System.Web.Script.Serialization;
namespace LanmeLio.Kit {
    /// <summary>
    /// TestsCard marks the chosen profile Primary and the rest Secondary.
    /// </summary>
    internal enum ButtonKind { Primary, Secondary, Link }
    internal enum ChartKind { Line, Bars }
}
