using System;
using System.Collections.Generic;
using System.Linq;

namespace EvviRex.FSUtils
{
	/// <summary>
	/// Simulator version a model was made for
	/// </summary>
	public enum FsVersion
	{
		FS2004,
		FSX
	}

	/// <summary>
	/// Statistics of one object (model) of a file
	/// </summary>
	public class ObjectStatistics
	{
		public string Name;
		public string FilePath;
		public FsVersion Version;
		public bool HasAnimations;
		/// <summary>
		/// Levels of detail in the file's order
		/// </summary>
		public List<StatisticsLod> LOD = new List<StatisticsLod>();
	}

	/// <summary>
	/// Statistics of one level of detail: every part is one draw call
	/// </summary>
	public class StatisticsLod
	{
		public int Value;
		public List<StatisticsPart> PartList = new List<StatisticsPart>();

		public int DrawCalls
		{
			get { return this.PartList.Count; }
		}
		public int Triangles
		{
			get { return this.PartList.Sum(p => p.Triangles); }
		}
		public int Vertices
		{
			get { return this.PartList.Sum(p => p.Vertices); }
		}
	}

	/// <summary>
	/// Statistics of one part (draw call) of a level of detail
	/// </summary>
	public class StatisticsPart
	{
		public int Triangles;
		public int Vertices;
		/// <summary>
		/// Texture file name, null when the part has none
		/// </summary>
		public string Texture;

		public static readonly Comparison<StatisticsPart> TriangleComparison = (a, b) => a.Triangles.CompareTo(b.Triangles);
		public static readonly Comparison<StatisticsPart> VerticesComparison = (a, b) => a.Vertices.CompareTo(b.Vertices);
		// string.Compare puts null first
		public static readonly Comparison<StatisticsPart> TextureComparison = (a, b) => string.Compare(a.Texture, b.Texture, StringComparison.OrdinalIgnoreCase);
	}
}
