/*
 * Settings dialog with one checkbox read and written through UseParens. OK and Cancel close it
 * with the matching DialogResult and also answer to Enter and Esc.
 */
using System.Windows.Forms;

namespace CrmIntegration
{
	/// <summary>
	/// Time Matters settings: whether a popped number keeps its parentheses.
	/// </summary>
	public class frmTimeMatters : System.Windows.Forms.Form
	{
		private System.Windows.Forms.CheckBox chkParens;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;

		public frmTimeMatters()
		{
			InitializeComponent();
		}

		/// <summary>Whether "(555) 123 4567" pops as "(555)1234567" rather than "555-1234567"</summary>
		public bool UseParens
		{
			get { return chkParens.Checked; }
			set { chkParens.Checked = value; }
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.chkParens = new System.Windows.Forms.CheckBox();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// chkParens
			// 
			this.chkParens.Location = new System.Drawing.Point(12, 12);
			this.chkParens.Name = "chkParens";
			this.chkParens.Size = new System.Drawing.Size(200, 24);
			this.chkParens.TabIndex = 0;
			this.chkParens.Text = "Keep parentheses in numbers";
			// 
			// btnOK
			// 
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.Location = new System.Drawing.Point(56, 46);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(75, 23);
			this.btnOK.TabIndex = 1;
			this.btnOK.Text = "OK";
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(137, 46);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.TabIndex = 2;
			this.btnCancel.Text = "Cancel";
			// 
			// frmTimeMatters
			// 
			this.AcceptButton = this.btnOK;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(224, 81);
			this.Controls.Add(this.chkParens);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmTimeMatters";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Time Matters Settings";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
