/*
 * Adds a parameterless entry point to PowerPointService that copies the selected animations by
 * delegating to the overload taking a selection request.
 */
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Microsoft.Win32;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Principal;
using System.Windows.Forms;
using QRCoder;
using SyvaRix.Models;
using IFormatter = System.Runtime.Serialization.IFormatter;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public AnimationTimelineMutationResult CopySelectedAnimations()
    {
        // Builds a new request with its constructor defaults, so the caller gets exactly what the
        // request-taking overload returns for that request.
        return CopySelectedAnimations(new AnimationTimelineEffectSelectionRequest());
    }
}
