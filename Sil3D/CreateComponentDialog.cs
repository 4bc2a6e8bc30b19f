/*
 * A plain Windows Forms dialog titled "Create component", with a 292 by 266 client area and no
 * controls added in InitializeComponent.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Sil3D
{
	public class CreateComponentDialog : Form
	{
		private IContainer components;

		public CreateComponentDialog()
		{
			InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// CreateComponentDialog
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(292, 266);
			this.Name = "CreateComponentDialog";
			this.Text = "Create component";
			this.ResumeLayout(false);
		}
	}
}
