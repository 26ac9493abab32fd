/*
 * Describes the active mod and defaults to the unmodded values. PublishedId, name, description and
 * authors are serialized to XML, while the load-failure flag and path are runtime only.
 */
using System;
using System.Xml.Serialization;
using ArmadaData;

namespace Armada
{
	public class ModInfo
	{
		public UInt64 PublishedId = 0;
		[XmlIgnore]
		public bool ModFailedToLoad = false;
		public string ModName = "None";
		public string ModDescription = "unmodded";
		public string ModAuthors = "-";
		[XmlIgnore]
		public string ModPath = "";

		public ModInfo()
		{
		}

		public ModInfo(bool unmodded)
		{
			if (unmodded)
			{
				SetUnmodded();
			}
		}

		/// <summary>
		/// Resets every field except ModFailedToLoad, which keeps its current value.
		/// </summary>
		public void SetUnmodded()
		{
			PublishedId = 0;
			ModName = "None";
			ModDescription = "unmodded";
			ModAuthors = "-";
			ModPath = "";
		}
	}
}
