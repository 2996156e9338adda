using System;
using System.Collections.Generic;
using System.IO;

namespace EvviRex.FSUtils
{
	/// <summary>
	/// Reads the draw call statistics of every model stored in an FSX scenery (.bgl) file
	/// </summary>
	public class BglXStatsReader
	{
		private const int ModelData = 0x2B;

		public List<ObjectStatistics> ReadStatistics(string filename)
		{
			byte[] data = File.ReadAllBytes(filename);
			if (BitConverter.ToUInt32(data, 0) != 0x19920201)
			{
				throw new InvalidDataException("Not an FSX BGL file");
			}
			List<ObjectStatistics> stats = new List<ObjectStatistics>();
			for (int s = 0; s < BitConverter.ToInt32(data, 0x14); s++)
			{
				int section = BitConverter.ToInt32(data, 4) + 20 * s;
				if (BitConverter.ToInt32(data, section) != ModelData)
				{
					continue;
				}
				int entrySize = ((BitConverter.ToInt32(data, section + 4) & 0x10000) | 0x40000) >> 14;
				for (int i = 0; i < BitConverter.ToInt32(data, section + 8); i++)
				{
					// Record count and data offset come before the data size, last in the entry
					int entry = BitConverter.ToInt32(data, section + 12) + entrySize * i;
					int records = BitConverter.ToInt32(data, entry + entrySize - 8);
					for (int r = 0; r < BitConverter.ToInt32(data, entry + entrySize - 12); r++)
					{
						byte[] guid = new byte[16];
						Array.Copy(data, records + 24 * r, guid, 0, 16);
						int model = records + BitConverter.ToInt32(data, records + 24 * r + 16);
						stats.Add(new MdlStatsReader().ReadModel(data, model, new Guid(guid).ToString("B"), filename));
					}
				}
			}
			return stats;
		}
	}
}
