/*
 * Builds FSX MDLX, FS2004 MDL9 and BGL scenery files byte by byte, writes them to a temporary
 * folder, and checks the readers and DrawCallMonitorForm against them. The form is driven only
 * through its named controls and, by reflection, its protected event methods. List rows are
 * compared as "|"-joined strings. Every expected number follows from the builders' fixed layouts,
 * so changing a builder means recounting the offsets the readers use.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using EvviRex.DrawCallMonitor;
using EvviRex.FSUtils;
using Xunit;

public class DrawCallMonitorTests
{
	/// <summary>
	/// One random folder per run, shared by every test and not deleted afterwards.
	/// </summary>
	static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

	#region Model files
	/// <summary>
	/// The body is the concatenated arrays, after the four-letter tag and the body length as a
	/// 32-bit integer, the layout the readers' Chunks walks.
	/// </summary>
	static byte[] Chunk(string tag, params byte[][] data)
	{
		byte[] body = data.SelectMany(b => b).ToArray();
		return Encoding.ASCII.GetBytes(tag).Concat(BitConverter.GetBytes(body.Length)).Concat(body).ToArray();
	}
	static byte[] Ints(params int[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();
	static byte[] Shorts(params int[] values) => values.SelectMany(v => BitConverter.GetBytes((short) v)).ToArray();
	static byte[] Text(string text, int size) => Encoding.ASCII.GetBytes(text).Concat(new byte[size - text.Length]).ToArray();
	static byte[] Riff(string form, params byte[][] chunks) => Chunk("RIFF", new[] { Encoding.ASCII.GetBytes(form) }.Concat(chunks).ToArray());
	/// <summary>
	/// The nine ints put material at PART offset 16, vertices at 28 and the index count at 36,
	/// where ReadFsx reads them; Part(1, 3, 6) gives 3 vertices and 2 triangles.
	/// </summary>
	static byte[] Part(int material, int vertices, int indices) => Chunk("PART", Ints(1, 0, material, 0, 0, vertices, 0, indices, 0));
	static byte[] Lod(int value, params byte[][] parts) => Chunk("LODE", new[] { Ints(value) }.Concat(parts).ToArray());
	static byte[] Fsx(string name, bool animated, params byte[][] lods)
	{
		// Material 0 has diffuse texture 0; material 1 names texture 0 but is not flagged for it
		byte[] materials = new byte[240];
		// Materials take 120 bytes each, so the 240 bytes hold two; only this flag byte is set.
		materials[0] = 2;
		// XANI sits three levels inside ANIB, which Holds must reach for HasAnimations; MDLD and
		// LODT are containers that Walk enters.
		return Riff("MDLX", Chunk("MDLN", Text(name, 8)), Chunk("MDLD", Chunk("TEXT", Text("Wall.DDS", 64)), Chunk("MATE", materials),
			Chunk("LODT", lods), animated ? Chunk("ANIB", Chunk("ANIS", Chunk("XANL", Chunk("XANI")))) : new byte[0]));
	}
	/// <summary>
	/// Tower's LOD 100 gives 2 draw calls, 1 + 2 = 3 triangles and 4 + 3 = 7 vertices, the row
	/// "100|2|3|7".
	/// </summary>
	static readonly byte[] Tower = Fsx("Tower", false, Lod(100, Part(0, 4, 3), Part(1, 3, 6)), Lod(50, Part(0, 3, 3)));
	static readonly byte[] Hangar = Fsx("Hangar", false, Lod(10, Part(1, 3, 3)));
	/// <summary>
	/// FS2004 model of radius 10 with one texture, drawing the command stream
	/// </summary>
	static byte[] Fs2004(params byte[][] stream) => Riff("MDL9", Chunk("MDLH", Ints(0, 0, 0, 10)), Chunk("EXTE",
		Chunk("TEXT", Shorts(0xB7, 1), Ints(0, 0, 0, 0, 0), Text("Roof.BMP", 64), Shorts(0x22)),
		Chunk("BGL ", stream), Chunk("SCEN", Shorts(1, 0, -1, -1, 6), Ints(0))));
	/// <summary>
	/// Scenery of the models, with a section of another type that names the same subsection
	/// </summary>
	static byte[] Bgl(params byte[][] models)
	{
		List<byte> records = new List<byte>(), bodies = new List<byte>();
		foreach (byte[] model in models)
		{
			// Each record is a GUID, the model's offset from the start of the record table (24
			// bytes per record plus the bodies before it), and its length.
			records.AddRange(Guid.NewGuid().ToByteArray().Concat(Ints(24 * models.Length + bodies.Count, model.Length)));
			bodies.AddRange(model);
		}
		// Offset 4 puts the section table at 0x38 and offset 0x14 gives two 20-byte sections,
		// types 0x03 and 0x2B, both naming one subsection at 0x60; its entry size is 16 because
		// section +4 is 0, so the record count and the table offset 0x70 sit at entry +4 and +8.
		return Ints(0x19920201, 0x38, 0, 0, 0x08051803, 2, 0, 0, 0, 0, 0, 0, 0, 0, 0x03, 0, 1, 0x60, 16, 0x2B, 0, 1, 0x60, 16,
			0, models.Length, 0x70, records.Count + bodies.Count).Concat(records).Concat(bodies).ToArray();
	}
	static string Write(string name, byte[] data)
	{
		string path = Path.Combine(Dir, name);
		File.WriteAllBytes(path, data);
		return path;
	}
	#endregion

	#region The form's controls
	/// <summary>
	/// Searches child controls at every depth and takes the first match, so a renamed control fails
	/// with an index error.
	/// </summary>
	static T Find<T>(Form form, string name) where T : Control => (T) form.Controls.Find(name, true)[0];
	static ToolStripItem Tool(Form form, string name) => Find<ToolStrip>(form, "toolStrip1").Items[name];
	static ToolStripItem Status(Form form, string name) => Find<ToolStrip>(form, "statusStrip1").Items[name];
	static string[] Rows(Form form) => Find<ListView>(form, "lstStats").Items.Cast<ListViewItem>()
		.Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToArray();
	/// <summary>
	/// Calls the protected On handler by reflection, raising the event without user input.
	/// </summary>
	static void Raise(object control, string method, EventArgs e) =>
		control.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { e });
	static void Drop(Form form, string path) => Raise(form, "OnDragDrop",
		new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { path }), 0, 0, 0, DragDropEffects.All, DragDropEffects.All));
	#endregion

	[Fact]
	public void StartsEmptyAndDetailsFlipWithoutAFile()
	{
		using (DrawCallMonitorForm form = new DrawCallMonitorForm(new string[0]))
		{
			Assert.Equal("DrawCallMonitor", form.Text);
			Assert.False(Status(form, "statusLOD").Enabled);
			Tool(form, "cmdDetails").PerformClick();
			Assert.True(((ToolStripButton) Tool(form, "cmdDetails")).Checked);
			Assert.Empty(Rows(form));
		}
	}

	[Fact]
	public void WindowReopensWhereItWasClosed()
	{
		Rectangle bounds = new Rectangle(40, 60, 500, 300);
		using (DrawCallMonitorForm form = new DrawCallMonitorForm(new string[0]))
		{
			// Show runs FormMemory.OnLoad and Close its OnFormClosing, which stores the bounds in
			// the current user's registry for the second form to read back.
			form.Show();
			form.Bounds = bounds;
			form.Close();
		}
		using (DrawCallMonitorForm form = new DrawCallMonitorForm(new string[0]))
		{
			form.Show();
			Assert.Equal(bounds, form.Bounds);
		}
	}

	[Fact]
	public void ShowsFsxModelWithSortedDetails()
	{
		using (DrawCallMonitorForm form = new DrawCallMonitorForm(new[] { Write("tower.mdl", Tower) }))
		{
			Assert.Equal("DrawCallMonitor - tower.mdl - Tower", form.Text);
			Assert.Equal(new[] { "100|2|3|7", "50|1|1|3" }, Rows(form));
			Assert.Equal("FSX", Status(form, "statusVersion").Text);
			Assert.Equal(Color.Red, Status(form, "statusLOD").ForeColor);
			Assert.Equal(Color.Green, Status(form, "statusDrawCallBatch").ForeColor);
			Tool(form, "cmdDetails").PerformClick();
			Assert.Equal(new[] { "100|2|3|7", "|1|1|4|wall.dds", "|1|2|3", "50|1|1|3", "|1|1|3|wall.dds" }, Rows(form));
			ListView stats = Find<ListView>(form, "lstStats");
			// Rows[1] is the first part of LOD 100: vertices put 3 before 4, triangles then put 1
			// before 2, and texture then puts the untextured part first.
			Raise(stats, "OnColumnClick", new ColumnClickEventArgs(3));
			Assert.Equal("|1|2|3", Rows(form)[1]);
			Raise(stats, "OnColumnClick", new ColumnClickEventArgs(2));
			Assert.Equal("|1|1|4|wall.dds", Rows(form)[1]);
			Raise(stats, "OnColumnClick", new ColumnClickEventArgs(4));
			Assert.Equal("|1|2|3", Rows(form)[1]);
		}
	}

	[Fact]
	public void RefreshAndDropLoadFiles()
	{
		string path = Write("mast.mdl", Tower);
		using (DrawCallMonitorForm form = new DrawCallMonitorForm(new[] { path }))
		{
			// The file is rewritten at the same path, so Refresh must read it again to show Mast.
			File.WriteAllBytes(path, Fsx("Mast", true, Lod(100, Part(0, 4, 3)), Lod(20, Part(0, 3, 3))));
			Tool(form, "cmdRefresh").PerformClick();
			Assert.Equal(new[] { "100|1|1|4", "20|1|1|3" }, Rows(form));
			// Animations swap both hints' colours
			Assert.Equal(Color.Green, Status(form, "statusLOD").ForeColor);
			Assert.Equal(Color.Red, Status(form, "statusDrawCallBatch").ForeColor);
			Drop(form, Write("hangar.mdl", Hangar));
			Assert.Equal("DrawCallMonitor - hangar.mdl - Hangar", form.Text);
			// Hangar's single LOD leaves statusLOD disabled.
			Assert.False(Status(form, "statusLOD").Enabled);
			// Neither a .txt file nor a missing path replaces the model shown.
			Drop(form, Write("tower.txt", Tower));
			Drop(form, Path.Combine(Dir, "missing.mdl"));
			Assert.Equal("DrawCallMonitor - hangar.mdl - Hangar", form.Text);
		}
	}

	[Fact]
	public void ShowsFs2004ModelLodsBySizeTests()
	{
		// Radius 10: real size 99 is level 250 and 495 level 50; the low detail is drawn through a Call
		string path = Write("shed.mdl", Fs2004(Shorts(0x5F, 32, 99, 0), Shorts(0xB8, 0, 0), Shorts(0xB9, 0, 3, 3, 0, 1, 2),
			Shorts(0x0D, 48), Shorts(0x5F, 44, 495, 0), Shorts(0x23, 8), Shorts(0x0D, 32), Shorts(0xB8, 0, -1),
			Shorts(0xB9, 0, 4, 6, 0, 1, 2, 0, 2, 3), Shorts(0x22), Shorts(0xBD)));
		// The first walk passes level 250 and jumps to the end; the limit 249 skips to the second
		// test, passing 50 and drawing through the call; limit 49 draws nothing, so only two LODs
		// appear.
		using (DrawCallMonitorForm form = new DrawCallMonitorForm(new[] { path }))
		{
			Tool(form, "cmdDetails").PerformClick();
			// A negative texture in SetMaterial draws without texture
			Assert.Equal(new[] { "250|1|1|3", "|1|1|3|roof.bmp", "50|1|2|4", "|1|2|4" }, Rows(form));
			Assert.Equal("DrawCallMonitor - shed.mdl - shed", form.Text);
			Assert.Equal("FS2004", Status(form, "statusVersion").Text);
			Assert.False(Status(form, "statusDrawCallBatch").Enabled);
		}
	}

	[Fact]
	public void ShowsEveryModelOfAScenery()
	{
		// The names come from each model's MDLN chunk, not from the GUIDs the scenery reader
		// passes.
		using (DrawCallMonitorForm form = new DrawCallMonitorForm(new[] { Write("scenery.bgl", Bgl(Tower, Hangar)) }))
		{
			// The section of another type is skipped, though it names the same models
			ListView objects = Find<ListView>(form, "lstObjects");
			Assert.Equal(new[] { "Tower", "Hangar" }, objects.Items.Cast<ListViewItem>().Select(i => i.Text));
			Assert.Equal("DrawCallMonitor - scenery.bgl - Tower", form.Text);
			form.Show();
			// ListView raises selection events only once its window handle exists, hence Show
			// before selecting.
			objects.Items[1].Selected = true;
			Assert.Equal(new[] { "10|1|1|3" }, Rows(form));
			Assert.Equal("DrawCallMonitor - scenery.bgl - Hangar", form.Text);
		}
	}

	[Fact]
	public void ReadersRefuseWhatTheyCannotRead()
	{
		// A RIFF of form WAVE, a model given to the scenery reader, and an FS2004 stream starting
		// with the unlisted opcode 0xFF must each throw.
		Assert.Throws<InvalidDataException>(() => new MdlStatsReader().GetStatistics(Write("wave.mdl", Riff("WAVE"))));
		Assert.Throws<InvalidDataException>(() => new BglXStatsReader().ReadStatistics(Write("model.bgl", Tower)));
		Exception e = Assert.Throws<InvalidDataException>(() => new MdlStatsReader().GetStatistics(Write("odd.mdl", Fs2004(Shorts(0xFF)))));
		Assert.Contains("0xFF", e.Message);
	}
}
