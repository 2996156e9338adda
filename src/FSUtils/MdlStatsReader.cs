using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EvviRex.FSUtils
{
	/// <summary>
	/// Reads the draw call statistics of an FSX model (RIFF MDLX) or an FS2004 scenery model
	/// (RIFF MDL9)
	/// </summary>
	public class MdlStatsReader
	{
		private static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");
		/// <summary>
		/// Total size, opcode included, of the FS2004 drawing commands whose size is fixed
		/// </summary>
		private static readonly Dictionary<int, int> CommandSizes = new Dictionary<int, int>
		{
			{ 0x0D, 4 }, { 0x88, 6 }, { 0x23, 4 }, { 0x8A, 6 }, { 0x22, 2 }, { 0xBD, 2 }, { 0x00, 2 },
			{ 0xBC, 6 }, { 0x02, 2 }, { 0x89, 6 }, { 0x24, 10 }, { 0x1C, 16 }, { 0x21, 22 }, { 0x39, 8 },
			{ 0x5F, 8 }, { 0x6D, 8 }, { 0x1B, 22 }, { 0x73, 16 }, { 0xB3, 14 }, { 0xB8, 6 }, { 0xC4, 4 },
			{ 0xC6, 6 }, { 0xAE, 2 }, { 0xAF, 50 }, { 0xAC, 4 }, { 0xAD, 30 }, { 0xB1, 22 }, { 0xB2, 44 },
			{ 0xB4, 6 }, { 0x8E, 4 }, { 0x8F, 6 }, { 0xA4, 4 }, { 0x9E, 20 }, { 0x9F, 6 }, { 0xC0, 4 },
			{ 0x3B, 6 }, { 0x34, 10 }, { 0x3A, 12 }, { 0x46, 22 }, { 0xA7, 22 }
		};
		private byte[] data;
		/// <summary>
		/// Data offset of the first chunk of each tag
		/// </summary>
		private Dictionary<string, int> chunks = new Dictionary<string, int>();
		/// <summary>
		/// Data offset of every LODE chunk, in the file's order
		/// </summary>
		private List<int> lodes = new List<int>();
		private List<string> textures = new List<string>();
		private double radius;
		/// <summary>
		/// FS2004 levels met by the size tests, in the order met
		/// </summary>
		private List<int> levels = new List<int>();

		public ObjectStatistics GetStatistics(string filename)
		{
			return this.ReadModel(File.ReadAllBytes(filename), 0, Path.GetFileNameWithoutExtension(filename), filename);
		}

		/// <summary>
		/// Reads the model that starts at start; name is used when the model holds none
		/// </summary>
		internal ObjectStatistics ReadModel(byte[] data, int start, string name, string filePath)
		{
			this.data = data;
			string form = this.Tag(start + 8);
			if ((this.Tag(start) != "RIFF") || (form != "MDLX" && form != "MDL9"))
			{
				throw new InvalidDataException("Not an FSX or FS2004 model");
			}
			this.Walk(start + 12, start + 8 + this.I32(start + 4));
			ObjectStatistics stats = new ObjectStatistics();
			stats.Name = this.chunks.ContainsKey("MDLN") ? this.Text(this.chunks["MDLN"], this.End(this.chunks["MDLN"])) : name;
			stats.FilePath = filePath;
			if (form == "MDLX")
			{
				this.ReadFsx(stats);
			}
			else
			{
				this.ReadFs2004(stats);
			}
			return stats;
		}

		#region RIFF chunks
		private string Tag(int pos)
		{
			return Encoding.ASCII.GetString(this.data, pos, 4);
		}
		private int I32(int pos)
		{
			return BitConverter.ToInt32(this.data, pos);
		}
		private int I16(int pos)
		{
			return BitConverter.ToInt16(this.data, pos);
		}
		private int U16(int pos)
		{
			return BitConverter.ToUInt16(this.data, pos);
		}
		/// <summary>
		/// 8-bit text from pos to end, cut at the first NUL
		/// </summary>
		private string Text(int pos, int end)
		{
			return Latin1.GetString(this.data, pos, end - pos).Split('\0')[0];
		}
		/// <summary>
		/// End of the chunk whose data starts at pos
		/// </summary>
		private int End(int pos)
		{
			return pos + this.I32(pos - 4);
		}
		/// <summary>
		/// Offsets of the chunks between pos and end
		/// </summary>
		private IEnumerable<int> Chunks(int pos, int end)
		{
			for (; (pos + 8 <= end) && (this.I32(pos + 4) >= 0); pos += 8 + this.I32(pos + 4))
			{
				yield return pos;
			}
		}
		/// <summary>
		/// Notes each chunk, going into the containers; LODE and SHAM contents are left
		/// </summary>
		private void Walk(int pos, int end)
		{
			foreach (int chunk in this.Chunks(pos, end))
			{
				string tag = this.Tag(chunk);
				if (tag == "MDLD" || tag == "LODT" || tag == "EXTE")
				{
					this.Walk(chunk + 8, this.End(chunk + 8));
				}
				else if (tag == "LODE")
				{
					this.lodes.Add(chunk + 8);
				}
				else if (!this.chunks.ContainsKey(tag))
				{
					this.chunks[tag] = chunk + 8;
				}
			}
		}
		/// <summary>
		/// Whether a chunk with the tag is nested anywhere between pos and end
		/// </summary>
		private bool Holds(int pos, int end, string tag)
		{
			foreach (int chunk in this.Chunks(pos, end))
			{
				if (this.Tag(chunk) == tag || (this.End(chunk + 8) <= end && this.Holds(chunk + 8, this.End(chunk + 8), tag)))
				{
					return true;
				}
			}
			return false;
		}
		#endregion

		private void ReadFsx(ObjectStatistics stats)
		{
			stats.Version = FsVersion.FSX;
			int anib;
			stats.HasAnimations = this.chunks.TryGetValue("ANIB", out anib) && this.Holds(anib, this.End(anib), "XANI");
			foreach (int lode in this.lodes)
			{
				StatisticsLod lod = new StatisticsLod();
				lod.Value = this.I32(lode);
				foreach (int chunk in this.Chunks(lode + 4, this.End(lode)))
				{
					if (this.Tag(chunk) == "PART")
					{
						StatisticsPart part = new StatisticsPart();
						part.Vertices = this.I32(chunk + 28);
						part.Triangles = this.I32(chunk + 36) / 3;
						int material = this.chunks["MATE"] + 120 * this.I32(chunk + 16);
						// Only materials flagged with a diffuse texture have one
						if ((this.I32(material) & 2) != 0)
						{
							int text = this.chunks["TEXT"] + 64 * this.I32(material + 8);
							part.Texture = this.Text(text, text + 64);
						}
						lod.PartList.Add(part);
					}
				}
				stats.LOD.Add(lod);
			}
		}

		private void ReadFs2004(ObjectStatistics stats)
		{
			stats.Version = FsVersion.FS2004;
			this.radius = this.I32(this.chunks["MDLH"] + 12);
			int list;
			if (this.chunks.TryGetValue("TEXT", out list))
			{
				for (int i = 0; i < this.U16(list + 2); i++)
				{
					this.textures.Add(this.Text(list + 24 + 80 * i, list + 88 + 80 * i));
				}
			}
			// A node whose ANIC code is longer than a static node's 6 bytes is animated
			if (this.chunks.TryGetValue("SCEN", out list))
			{
				for (int i = 0; i < this.U16(list); i++)
				{
					stats.HasAnimations |= this.I16(list + 8 + 12 * i) > 6;
				}
			}
			// One walk with no limit, then one below each level met, until no new level turns up;
			// one LOD per distinct value, highest first
			SortedDictionary<int, List<StatisticsPart>> lods = new SortedDictionary<int, List<StatisticsPart>>(Comparer<int>.Create((a, b) => b.CompareTo(a)));
			for (int i = -1; i < this.levels.Count; i++)
			{
				int value;
				List<StatisticsPart> parts = this.Draw((i < 0) ? int.MaxValue : this.levels[i] - 1, out value);
				if (parts.Count > 0 && !lods.ContainsKey(value))
				{
					lods[value] = parts;
				}
			}
			foreach (KeyValuePair<int, List<StatisticsPart>> pair in lods)
			{
				StatisticsLod lod = new StatisticsLod();
				lod.Value = pair.Key;
				lod.PartList = pair.Value;
				stats.LOD.Add(lod);
			}
		}

		/// <summary>
		/// Runs the BGL command stream, jumping at the size tests whose level is above limit and
		/// taking every other condition as true; returns the triangle lists drawn, and as value
		/// the level of the last size test passed
		/// </summary>
		private List<StatisticsPart> Draw(int limit, out int value)
		{
			List<StatisticsPart> parts = new List<StatisticsPart>();
			Stack<int> calls = new Stack<int>();
			string texture = null;
			value = 0;
			int pos = this.chunks["BGL "];
			while (true)
			{
				switch (this.U16(pos))
				{
					case 0x0D:
						pos += this.I16(pos + 2);
						continue;
					case 0x88:
						pos += this.I32(pos + 2);
						continue;
					case 0x23:
						calls.Push(pos + 4);
						pos += this.I16(pos + 2);
						continue;
					case 0x8A:
						calls.Push(pos + 6);
						pos += this.I32(pos + 2);
						continue;
					case 0x22:
						if (calls.Count == 0)
						{
							return parts;
						}
						pos = calls.Pop();
						continue;
					case 0xBD:
					case 0x00:
						return parts;
					case 0x5F:
						int level = (int) Math.Round(this.radius * 2475 / this.U16(pos + 4));
						if (!this.levels.Contains(level))
						{
							this.levels.Add(level);
						}
						if (level > limit)
						{
							pos += this.I16(pos + 2);
							continue;
						}
						value = level;
						break;
					case 0xB8:
						int index = this.I16(pos + 4);
						texture = (index < 0) ? null : this.textures[index];
						break;
					case 0xB9:
						StatisticsPart part = new StatisticsPart();
						part.Vertices = this.U16(pos + 4);
						part.Triangles = this.U16(pos + 6) / 3;
						part.Texture = texture;
						parts.Add(part);
						break;
				}
				pos += this.CommandSize(pos);
			}
		}

		private int CommandSize(int pos)
		{
			int opcode = this.U16(pos);
			int count = this.U16(pos + 2);
			switch (opcode)
			{
				case 0xB5:
					return 8 + 32 * count;
				case 0xB6:
					return 8 + 68 * count;
				case 0xB7:
					return 8 + 80 * count;
				case 0xB9:
				case 0xBA:
				case 0xBB:
					return 8 + 2 * this.U16(pos + 6);
				case 0xBF:
					return 4 + 44 * count;
				case 0x03:
					return 8 + 2 * count;
			}
			int size;
			if (!CommandSizes.TryGetValue(opcode, out size))
			{
				throw new InvalidDataException(string.Format("Unknown drawing command 0x{0:X2} at offset {1}", opcode, pos));
			}
			return size;
		}
	}
}
