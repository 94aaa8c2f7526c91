/*
 * Reads a shape's shadow for the shadow tests. The result is a ShadowModel with HasShadow true and
 * its type, colour, transparency, blur, distance and angle. It is the shared None when the shadow
 * is not visible or reading it throws.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Net.WebSockets;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows.Forms;
using QRCoder;
using SyvaRix.Services;

namespace SyvaRix.Services;

public sealed partial class SimilarSelectSession
{
    private sealed partial class ShadowModel
    {
        public bool HasShadow { get; init; }
        public int Type { get; init; }
        public int? Color { get; init; }
        public double? Transparency { get; init; }
        public double? Blur { get; init; }
        public double? Distance { get; init; }
        public double? Angle { get; init; }
        /// <summary>
        /// None has HasShadow false, which SameShadow takes as no shadow.
        /// </summary>
        public static readonly ShadowModel None = new();
        public static ShadowModel FromShape(dynamic shape)
        {
            try
            {
                dynamic shadow = shape.Shadow;
                if (ReadInt(() => shadow.Visible, 0) == 0)
                    return None;
                // When either offset can be read, the angle comes from Atan2(y, x) in degrees,
                // with a missing offset taken as 0: offsets 3 and 3 give 45, and X −3 with Y 3
                // gives 135. Otherwise the shadow's own Angle is used.
                return new()
                {
                    HasShadow = true,
                    Type = ReadInt(() => shadow.Type, 0),
                    Color = ReadNullableInt(() => shadow.ForeColor.RGB),
                    Transparency = ReadNullableDouble(() => shadow.Transparency),
                    Blur = ReadNullableDouble(() => shadow.Blur),
                    Distance = ReadNullableDouble(() => shadow.Distance),
                    Angle = ReadNullableDouble(() => shadow.OffsetX).HasValue
                        || ReadNullableDouble(() => shadow.OffsetY).HasValue
                            ? Math.Atan2(ReadDouble(() => shadow.OffsetY, 0d), ReadDouble(() => shadow.OffsetX, 0d)) * 180 / Math.PI
                            : ReadNullableDouble(() => shadow.Angle),
                };
            }
            catch
            {
                return None;
            }
        }
    }
}
