/*
 * Delegate for a renderer that applies effect parameters from a source path to an output path and
 * returns a Size, with an optional maximum dimension and a cancellation token.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;

namespace SyvaRix.Services
{
    internal delegate Size ImageEffectsRenderDelegate(
        string source,
        string output,
        ImageEffectParameters parameters,
        int? maximumDimension,
        CancellationToken cancellationToken);
}
