/*
 * Settings dialog with a cache checkbox and an hour count from 0 to 168. OK and Cancel close it
 * with the matching DialogResult, and the caller reads UseCache and Hours afterwards.
 */
using System.Windows.Forms;

namespace CrmIntegration
{
	/// <summary>
	/// Goldmine settings: the contact cache and its refresh interval.
	/// </summary>
	public class frmGoldmine : System.Windows.Forms.Form
	{
		private System.Windows.Forms.CheckBox chkUseCache;
		private System.Windows.Forms.Label lblHours;
		private System.Windows.Forms.NumericUpDown nudHours;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;

		public frmGoldmine()
		{
			InitializeComponent();
		}

		/// <summary>Whether contacts are looked up in a local cache</summary>
		public bool UseCache
		{
			get { return chkUseCache.Checked; }
			set { chkUseCache.Checked = value; }
		}

		/// <summary>Hours between cache refreshes</summary>
		public int Hours
		{
			get { return (int)nudHours.Value; }
			// Out-of-range values are clamped rather than thrown on: 200 becomes 168 and -5
			// becomes 0.
			set { nudHours.Value = System.Math.Max(nudHours.Minimum, System.Math.Min(nudHours.Maximum, value)); }
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.chkUseCache = new System.Windows.Forms.CheckBox();
			this.lblHours = new System.Windows.Forms.Label();
			this.nudHours = new System.Windows.Forms.NumericUpDown();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.nudHours)).BeginInit();
			this.SuspendLayout();
			// 
			// chkUseCache
			// 
			this.chkUseCache.Location = new System.Drawing.Point(12, 12);
			this.chkUseCache.Name = "chkUseCache";
			this.chkUseCache.Size = new System.Drawing.Size(200, 24);
			this.chkUseCache.TabIndex = 0;
			this.chkUseCache.Text = "Cache contacts";
			// 
			// lblHours
			// 
			this.lblHours.Location = new System.Drawing.Point(12, 44);
			this.lblHours.Name = "lblHours";
			this.lblHours.Size = new System.Drawing.Size(130, 20);
			this.lblHours.Text = "Refresh every (hours):";
			// 
			// nudHours
			// 
			this.nudHours.Location = new System.Drawing.Point(148, 42);
			this.nudHours.Maximum = new decimal(new int[] { 168, 0, 0, 0 });
			this.nudHours.Name = "nudHours";
			this.nudHours.Size = new System.Drawing.Size(64, 20);
			this.nudHours.TabIndex = 1;
			// 
			// btnOK
			// 
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.Location = new System.Drawing.Point(56, 76);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(75, 23);
			this.btnOK.TabIndex = 2;
			this.btnOK.Text = "OK";
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(137, 76);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.TabIndex = 3;
			this.btnCancel.Text = "Cancel";
			// 
			// frmGoldmine
			// 
			this.AcceptButton = this.btnOK;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(224, 111);
			this.Controls.Add(this.chkUseCache);
			this.Controls.Add(this.lblHours);
			this.Controls.Add(this.nudHours);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmGoldmine";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Goldmine Settings";
			((System.ComponentModel.ISupportInitialize)(this.nudHours)).EndInit();
			this.ResumeLayout(false);
		}
		#endregion
	}
}
