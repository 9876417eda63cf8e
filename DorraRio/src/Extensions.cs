/*
 * Small string helpers: one maps a device orientation to its JSON value, and one is a blank check
 * that treats whitespace as empty.
 */
using System;
using DorraRio.Constants;

namespace DorraRio
{
	public static class Extensions
	{
		public static string JSONValue(this DeviceOrientation displayOrientation)
		{
			// Only Landscape and Portrait map to a value; Other, UnKnown and any undefined value
			// give an empty string.
			string value = "";
			switch (displayOrientation)
			{
				case DeviceOrientation.Landscape:
					value = EventValue.LandsCapeOrientation;
					break;
				case DeviceOrientation.Portrait:
					value = EventValue.PortraitOrientation;
					break;
				case DeviceOrientation.Other:
				case DeviceOrientation.UnKnown:
				default:
					value = "";
					break;
			}
			return value;
		}
		public static bool isNullOrEmpty(this string stringValue)
		{
			// null, "" and "  " all return true, while " a " returns false.
			if (string.IsNullOrEmpty(stringValue)) return true;
			else if (String.IsNullOrWhiteSpace(stringValue)) return true;
			else return false;
		}

		public static bool isNotNullOrEmpty(this string stringValue)
		{
			return !isNullOrEmpty(stringValue);
		}
	}
}
