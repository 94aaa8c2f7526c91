/*
 * Helpers for preview slides. One reads the source slide id stored in a slide tag. The other finds
 * a slide by SlideID, using FindBySlideID and falling back to a linear scan when that throws.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Windows.Forms;
using QRCoder;
namespace SyvaRix.Services
{
	public sealed partial class PowerPointService
	{

		private static bool TryReadAnimationTimelinePreviewSourceSlideId(dynamic slide, out int sourceSlideId)
		{
			sourceSlideId = 0;
			try
			{
				// The result is false when the tag is blank, not an integer, or not positive. A
				// missing tag or any exception gives false with sourceSlideId reset to 0.
				var text = Convert.ToString(slide.Tags.Item(AnimationTimelinePreviewSlideTag), CultureInfo.InvariantCulture);
				return !string.IsNullOrWhiteSpace(text)
					&& int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out sourceSlideId)
					&& sourceSlideId > 0;
			}
			catch
			{
				sourceSlideId = 0;
				return false;
			}
		}

		private static object? FindAnimationTimelineSlideById(dynamic? presentation, int slideId)
		{
			// Ids of zero or below are never looked up and give null.
			if (slideId <= 0)
			{
				return null;
			}
			try
			{
				// If FindBySlideID throws, the catch below scans every slide, comparing SlideID.
				return presentation.Slides.FindBySlideID(slideId);
			}
			catch
			{
				try
				{
					var count = Convert.ToInt32(presentation.Slides.Count, CultureInfo.InvariantCulture);
					for (int index = 1; index <= count; index++)
					{
						var candidate = presentation.Slides.Item(index);
						if (ReadIntProperty(candidate, "SlideID", 0) == slideId)
						{
							return candidate;
						}
					}
				}
				catch
				{
				}
				// Null is returned when no slide matches or when the scan itself fails.
				return null;
			}
		}
	}
}
