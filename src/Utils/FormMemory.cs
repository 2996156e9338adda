/*
 * Saves a form's bounds and maximized flag, on closing, under a current-user registry key named
 * after the form's Name, and restores them on loading; forms with the same Name share one entry.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EvviRex.Utils
{
	/// <summary>
	/// A form that reopens where and as large as it was closed, kept per form Name in the
	/// user's registry
	/// </summary>
	public class FormMemory : Form
	{
		private RegistryKey OpenKey()
		{
			return Registry.CurrentUser.CreateSubKey(@"Software\EvviRex\FormMemory\" + this.Name);
		}

		protected override void OnLoad(EventArgs e)
		{
			using (RegistryKey key = this.OpenKey())
			{
				string bounds = key.GetValue("Bounds") as string;
				if (bounds != null)
				{
					// Manual start position keeps the form's start-position setting from moving it
					// away from the stored bounds.
					this.StartPosition = FormStartPosition.Manual;
					this.Bounds = (Rectangle) new RectangleConverter().ConvertFromInvariantString(bounds);
					if (key.GetValue("Maximized") as string == "True")
					{
						this.WindowState = FormWindowState.Maximized;
					}
				}
			}
			base.OnLoad(e);
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			using (RegistryKey key = this.OpenKey())
			{
				// A maximized or minimized window's Bounds is not its normal size, so
				// RestoreBounds is stored instead.
				Rectangle bounds = (this.WindowState == FormWindowState.Normal) ? this.Bounds : this.RestoreBounds;
				key.SetValue("Bounds", new RectangleConverter().ConvertToInvariantString(bounds));
				key.SetValue("Maximized", (this.WindowState == FormWindowState.Maximized).ToString());
			}
			base.OnFormClosing(e);
		}
	}
}
