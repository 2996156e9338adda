/*
 * Shows draw-call statistics that are read from an .mdl or .bgl file. LoadFile picks a reader by
 * the file's ending, and the reader's result replaces the shared stats list. UpdateObjectsList
 * then rebuilds the object list, and UpdateActiveObject redraws the LOD table, title and status
 * bar for the entry at activeObject. Choosing another object, clicking a column header or toggling
 * details only re-renders from stats, while Refresh reads lastFile from disk again.
 * UpdateActiveObject expects stats to hold an entry at activeObject.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using EvviRex.Utils;
using EvviRex.FSUtils;

namespace EvviRex.DrawCallMonitor
{
	public class DrawCallMonitorForm : FormMemory
	{
		#region Members
		private System.ComponentModel.IContainer components = null;
		private ToolStrip toolStrip1;
		private ToolStripButton cmdOpen;
		private ToolStripSeparator toolStripSeparator1;
		private ToolStripButton cmdRefresh;
		private ToolStripButton cmdDetails;
		private ToolStripSeparator toolStripSeparator2;
		private StatusStrip statusStrip1;
		private ToolStripStatusLabel statusLOD;
		private ToolStripStatusLabel statusDrawCallBatch;
		private ToolStripStatusLabel statusVersion;
		private SplitContainer splitContainer1;
		private ListView lstStats;
		private ListView lstObjects;
		/// <summary>
		/// Set only after a load of an existing file, so Refresh does nothing until one succeeds.
		/// </summary>
		private string lastFile = null;
		private List<ObjectStatistics> stats;
		/// <summary>
		/// Index into stats, and the matching row of lstObjects, because both are filled in the
		/// same order.
		/// </summary>
		private int activeObject = 0;
		/// <summary>
		/// Needed to restore column sorting
		/// </summary>
		private int sortByColumn = 0;
		#endregion

		/// <summary>
		/// Constructor
		/// </summary>
		public DrawCallMonitorForm(string[] args)
		{
			// Controls must exist before LoadFile, because loading writes to the list views.
			InitializeComponent();
			// If given, load statistics from a file 
			if (args.Length != 0)
			{
				LoadFile(args[0]);
			}
		}

		#region Private stuff
		/// <summary>
		/// Update objects list
		/// </summary>
		private void UpdateObjectsList()
		{
			// Clear also removes columns, so the single column is added again on every rebuild,
			// with its width set to the list's width less 20 pixels.
			this.lstObjects.Clear();
			this.lstObjects.Columns.Add("Name", this.lstObjects.Width - 20);
			foreach(ObjectStatistics s in this.stats)
			{
				this.lstObjects.Items.Add(s.Name);
			}
			// Only the index is reset; no list row is selected.
			this.activeObject = 0;
		}
		/// <summary>
		/// Updates drawcall statistics
		/// </summary>
		private void UpdateStatsList()
		{
			// Columns are rebuilt each call because Clear drops headers along with items. Only
			// detail rows fill the Texture column.
			this.lstStats.Clear();
			this.lstStats.Columns.Add("LOD", 50);
			this.lstStats.Columns.Add("Drawcalls", 75);
			this.lstStats.Columns.Add("Triangles", 75);
			this.lstStats.Columns.Add("Texture vertices", 100);
			this.lstStats.Columns.Add("Texture", 250);
			foreach(StatisticsLod s in this.stats[this.activeObject].LOD)
			{
				ListViewItem li = new ListViewItem();
				li.Text = s.Value.ToString();
				li.SubItems.Add(s.DrawCalls.ToString());
				li.SubItems.Add(s.Triangles.ToString());
				li.SubItems.Add(s.Vertices.ToString());
				this.lstStats.Items.Add(li);

				// Show details
				if ((this.cmdDetails.Checked) && (s.PartList.Count > 0))
				{
					// The sort happens in place on the stored PartList, so the order persists
					// until the file is reloaded. Clicking "Triangles" (column 2) sorts by
					// TriangleComparison, while columns 0 and 1 keep the current order.
					switch (this.sortByColumn)
					{
						case 2:
							s.PartList.Sort(StatisticsPart.TriangleComparison);
							break;
						case 3:
							s.PartList.Sort(StatisticsPart.VerticesComparison);
							break;
						case 4:
							s.PartList.Sort(StatisticsPart.TextureComparison);
							break;
					}
					foreach(StatisticsPart p in s.PartList)
					{							
						ListViewItem li2 = new ListViewItem();
						// Detail rows leave the LOD cell blank and count one draw call per part.
						li2.Text = "";
						li2.SubItems.Add("1");
						li2.SubItems.Add(p.Triangles.ToString());
						li2.SubItems.Add(p.Vertices.ToString());
						// Without a texture the row has four cells and its Texture cell stays
						// empty.
						if (p.Texture != null)
						{
							li2.SubItems.Add(p.Texture.ToLower());								
						}
						
						this.lstStats.Items.Add(li2);
					}
				}
			}				
		}		
		#endregion Private stuff
				
		private void cmdOpen_Click(object sender, EventArgs e)
		{
			using (OpenFileDialog dlg = new OpenFileDialog())
			{
				dlg.Filter = "FS MDL object (*.mdl)|*.mdl|FS BGL object (*.bgl)|*.bgl";
				dlg.FilterIndex = 0;
				if (dlg.ShowDialog() == DialogResult.OK)
				{
					this.LoadFile(dlg.FileName);
				}
			}
		}

		private void cmdRefresh_Click(object sender, EventArgs e)
		{
			if (this.lastFile != null)
			{
				this.LoadFile(this.lastFile);
			}
		}

		/// <summary>
		/// Chooses the correct way to load the given file
		/// </summary>
		private void LoadFile(string filename)
		{			
			// The check is a case-insensitive suffix test. Files with any other ending are ignored
			// without a message.
			if (filename.ToLower().EndsWith("mdl"))
			{
				this.LoadMDLFile(filename);
			}
			else if (filename.ToLower().EndsWith("bgl"))
			{
				this.LoadBGLFile(filename);
			}
		}

		private void UpdateActiveObject()
		{
			this.UpdateStatsList();
			// For "C:\a\plane.mdl" and an object named "Body", this gives "DrawCallMonitor -
			// plane.mdl - Body".
			this.Text = "DrawCallMonitor - " + Path.GetFileName(this.stats[this.activeObject].FilePath) + " - " + this.stats[this.activeObject].Name;
			this.UpdateStatusBar();
		}

		/// <summary>
		/// Loads an mdl file and update its stats
		/// </summary>
		private void LoadMDLFile(string filename)
		{
			// A missing file leaves the previous stats, lastFile and display unchanged.
			if (File.Exists(filename))
			{
				MdlStatsReader reader = new MdlStatsReader();
				this.activeObject = 0;
				this.stats = new List<ObjectStatistics>();
				this.stats.Add(reader.GetStatistics(filename));
				this.UpdateObjectsList();				
				this.lastFile = filename;
				this.UpdateActiveObject();
			}
		}
		/// <summary>
		/// Loads a bgl file and update its stats
		/// </summary>
		private void LoadBGLFile(string filename)
		{
			if (File.Exists(filename))
			{
				BglXStatsReader reader = new BglXStatsReader();
				// The reader can return several objects, which are listed in lstObjects so the
				// user can switch between them.
				this.stats = reader.ReadStatistics(filename);
				this.UpdateObjectsList();				
				this.lastFile = filename;
				this.UpdateActiveObject();
			}
		}
		/// <summary>
		/// Updates status bar
		/// </summary>
		private void UpdateStatusBar()
		{
			this.statusLOD.Enabled = true;
			this.statusDrawCallBatch.Enabled = true;
			this.statusVersion.Enabled = true;
			this.statusVersion.Text = this.stats[this.activeObject].Version.ToString();
			// For FS2004 the batching label is greyed out. Otherwise it turns red when the object
			// has animations and green when it does not.
			if (this.stats[this.activeObject].Version == FsVersion.FS2004)
			{
				this.statusDrawCallBatch.Enabled = false;
			}
			else
			{
				if (stats[this.activeObject].HasAnimations) 
				{
					this.statusDrawCallBatch.ForeColor = Color.Red;
				}
				else 
				{
					this.statusDrawCallBatch.ForeColor = Color.Green;
				}
			}
			// Fewer than two LODs greys the label out. Otherwise the colours are the reverse of
			// the batching label. A colour is only assigned in the enabled branch, so a greyed
			// label keeps the colour from the previous object.
			if (this.stats[this.activeObject].LOD.Count < 2)
			{
				this.statusLOD.Enabled = false;
			}
			else
			{
				if (stats[this.activeObject].HasAnimations) 
				{
					this.statusLOD.ForeColor = Color.Green;
				}
				else 
				{
					this.statusLOD.ForeColor = Color.Red;
				}
			}
		}
		#region User interface stuff
		private void DrawCallMonitorForm_DragDrop(object sender, DragEventArgs e)
		{
			string[] files = (string[]) e.Data.GetData(DataFormats.FileDrop);
			// Only the first of several dropped files is loaded.
			this.LoadFile(files[0]);
		}
		private void DrawCallMonitorForm_DragEnter(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop, false))
			{
				// Other drag data leaves Effect at its default, so the drop is refused.
				e.Effect = DragDropEffects.All;
			}
		}
		private void lstStats_ColumnClick(object sender, ColumnClickEventArgs e)
		{
			// The column is kept, so later rebuilds from details or object changes use the same
			// order.
			this.sortByColumn = e.Column;
			this.UpdateStatsList();
		}
		private void cmdDetails_Click(object sender, EventArgs e)
		{
			// The button toggles its own checked state here, and the new state decides whether
			// detail rows are drawn.
			this.cmdDetails.Checked = !this.cmdDetails.Checked;
			if (this.stats != null)
			{
				this.UpdateStatsList();
			}
		}
		private void lstObjects_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (this.lstObjects.SelectedIndices.Count > 0)
			{
				// Only the first selected row is used.
				this.activeObject = this.lstObjects.SelectedIndices[0];
				this.UpdateActiveObject();
			}
		}
		#endregion

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Important note! This method is recreated by the Forms designer, do not modify.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DrawCallMonitorForm));
			this.toolStrip1 = new System.Windows.Forms.ToolStrip();
			this.cmdOpen = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.cmdRefresh = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
			this.cmdDetails = new System.Windows.Forms.ToolStripButton();
			this.statusStrip1 = new System.Windows.Forms.StatusStrip();
			this.statusVersion = new System.Windows.Forms.ToolStripStatusLabel();
			this.statusLOD = new System.Windows.Forms.ToolStripStatusLabel();
			this.statusDrawCallBatch = new System.Windows.Forms.ToolStripStatusLabel();
			this.splitContainer1 = new System.Windows.Forms.SplitContainer();
			this.lstStats = new System.Windows.Forms.ListView();
			this.lstObjects = new System.Windows.Forms.ListView();
			this.toolStrip1.SuspendLayout();
			this.statusStrip1.SuspendLayout();
			this.splitContainer1.Panel1.SuspendLayout();
			this.splitContainer1.Panel2.SuspendLayout();
			this.splitContainer1.SuspendLayout();
			this.SuspendLayout();
			// 
			// toolStrip1
			// 
			this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.cmdOpen,
            this.toolStripSeparator1,
            this.cmdRefresh,
            this.toolStripSeparator2,
            this.cmdDetails});
			this.toolStrip1.Location = new System.Drawing.Point(0, 0);
			this.toolStrip1.Name = "toolStrip1";
			this.toolStrip1.Size = new System.Drawing.Size(791, 25);
			this.toolStrip1.TabIndex = 5;
			this.toolStrip1.Text = "toolStrip1";
			// 
			// cmdOpen
			// 
			this.cmdOpen.Image = global::EvviRex.DrawCallMonitor.Properties.Resources.document_open;
			this.cmdOpen.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.cmdOpen.Name = "cmdOpen";
			this.cmdOpen.Size = new System.Drawing.Size(56, 22);
			this.cmdOpen.Text = "Open";
			this.cmdOpen.Click += new System.EventHandler(this.cmdOpen_Click);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
			// 
			// cmdRefresh
			// 
			this.cmdRefresh.Image = global::EvviRex.DrawCallMonitor.Properties.Resources.view_refresh;
			this.cmdRefresh.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.cmdRefresh.Name = "cmdRefresh";
			this.cmdRefresh.Size = new System.Drawing.Size(114, 22);
			this.cmdRefresh.Text = "Refresh statistics";
			this.cmdRefresh.Click += new System.EventHandler(this.cmdRefresh_Click);
			// 
			// toolStripSeparator2
			// 
			this.toolStripSeparator2.Name = "toolStripSeparator2";
			this.toolStripSeparator2.Size = new System.Drawing.Size(6, 25);
			// 
			// cmdDetails
			// 
			this.cmdDetails.Image = global::EvviRex.DrawCallMonitor.Properties.Resources.x_office_spreadsheet;
			this.cmdDetails.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.cmdDetails.Name = "cmdDetails";
			this.cmdDetails.Size = new System.Drawing.Size(93, 22);
			this.cmdDetails.Text = "Show details";
			this.cmdDetails.Click += new System.EventHandler(this.cmdDetails_Click);
			// 
			// statusStrip1
			// 
			this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.statusVersion,
            this.statusLOD,
            this.statusDrawCallBatch});
			this.statusStrip1.Location = new System.Drawing.Point(0, 287);
			this.statusStrip1.Name = "statusStrip1";
			this.statusStrip1.Size = new System.Drawing.Size(791, 22);
			this.statusStrip1.TabIndex = 6;
			this.statusStrip1.Text = "statusStrip";
			// 
			// statusVersion
			// 
			this.statusVersion.Enabled = false;
			this.statusVersion.Name = "statusVersion";
			this.statusVersion.Size = new System.Drawing.Size(26, 17);
			this.statusVersion.Text = "FSX";
			// 
			// statusLOD
			// 
			this.statusLOD.Enabled = false;
			this.statusLOD.Name = "statusLOD";
			this.statusLOD.Size = new System.Drawing.Size(78, 17);
			this.statusLOD.Text = "Working LOD";
			// 
			// statusDrawCallBatch
			// 
			this.statusDrawCallBatch.Enabled = false;
			this.statusDrawCallBatch.Name = "statusDrawCallBatch";
			this.statusDrawCallBatch.Size = new System.Drawing.Size(101, 17);
			this.statusDrawCallBatch.Text = "DrawCallBatching";
			// 
			// splitContainer1
			// 
			this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainer1.Location = new System.Drawing.Point(0, 25);
			this.splitContainer1.Name = "splitContainer1";
			// 
			// splitContainer1.Panel1
			// 
			this.splitContainer1.Panel1.Controls.Add(this.lstStats);
			// 
			// splitContainer1.Panel2
			// 
			this.splitContainer1.Panel2.Controls.Add(this.lstObjects);
			this.splitContainer1.Size = new System.Drawing.Size(791, 262);
			this.splitContainer1.SplitterDistance = 568;
			this.splitContainer1.TabIndex = 7;
			// 
			// lstStats
			// 
			this.lstStats.Dock = System.Windows.Forms.DockStyle.Fill;
			this.lstStats.Location = new System.Drawing.Point(0, 0);
			this.lstStats.Name = "lstStats";
			this.lstStats.Size = new System.Drawing.Size(568, 262);
			this.lstStats.TabIndex = 3;
			this.lstStats.UseCompatibleStateImageBehavior = false;
			this.lstStats.View = System.Windows.Forms.View.Details;
			this.lstStats.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.lstStats_ColumnClick);
			// 
			// lstObjects
			// 
			this.lstObjects.Dock = System.Windows.Forms.DockStyle.Fill;
			this.lstObjects.Location = new System.Drawing.Point(0, 0);
			this.lstObjects.Name = "lstObjects";
			this.lstObjects.Size = new System.Drawing.Size(219, 262);
			this.lstObjects.TabIndex = 0;
			this.lstObjects.UseCompatibleStateImageBehavior = false;
			this.lstObjects.View = System.Windows.Forms.View.Details;
			this.lstObjects.SelectedIndexChanged += new System.EventHandler(this.lstObjects_SelectedIndexChanged);
			// 
			// DrawCallMonitorForm
			// 
			this.AllowDrop = true;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(791, 309);
			this.Controls.Add(this.splitContainer1);
			this.Controls.Add(this.toolStrip1);
			this.Controls.Add(this.statusStrip1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "DrawCallMonitorForm";
			this.Text = "DrawCallMonitor";
			this.DragDrop += new System.Windows.Forms.DragEventHandler(this.DrawCallMonitorForm_DragDrop);
			this.DragEnter += new System.Windows.Forms.DragEventHandler(this.DrawCallMonitorForm_DragEnter);
			this.toolStrip1.ResumeLayout(false);
			this.toolStrip1.PerformLayout();
			this.statusStrip1.ResumeLayout(false);
			this.statusStrip1.PerformLayout();
			this.splitContainer1.Panel1.ResumeLayout(false);
			this.splitContainer1.Panel2.ResumeLayout(false);
			this.splitContainer1.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
	}
}
