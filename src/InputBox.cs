using System;
using System.Windows.Forms;

namespace CrmIntegration
{
	/// <summary>
	/// Checks the text of an InputBox when OK is pressed.
	/// </summary>
	public delegate void InputBoxValidatingHandler(object sender, InputBoxValidatingArgs e);

	/// <summary>
	/// The text to check. A validator sets Cancel and Message to refuse it.
	/// </summary>
	public class InputBoxValidatingArgs : EventArgs
	{
		public string Text;
		public bool Cancel;
		public string Message;
	}

	/// <summary>
	/// What the user chose in an InputBox.
	/// </summary>
	public class InputBoxResult
	{
		public bool OK;
		public string Text;
	}

	/// <summary>
	/// Asks the user for one line of text.
	/// </summary>
	public class InputBox : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label lblPrompt;
		private System.Windows.Forms.TextBox txtInput;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;
		private InputBoxValidatingHandler m_validator;

		private InputBox()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Shows the prompt with the text to edit. On OK the validator, when given, checks the text;
		/// when it cancels, its message is shown and the box stays open.
		/// </summary>
		public static InputBoxResult Show(string prompt, string title, string text, InputBoxValidatingHandler validator)
		{
			using (InputBox ib = new InputBox())
			{
				ib.Text = title;
				ib.lblPrompt.Text = prompt;
				ib.txtInput.Text = text;
				ib.m_validator = validator;
				InputBoxResult result = new InputBoxResult();
				result.OK = ib.ShowDialog() == DialogResult.OK;
				result.Text = ib.txtInput.Text;
				return result;
			}
		}

		private void btnOK_Click(object sender, EventArgs e)
		{
			if (m_validator != null)
			{
				InputBoxValidatingArgs args = new InputBoxValidatingArgs();
				args.Text = txtInput.Text;
				m_validator(this, args);
				if (args.Cancel)
				{
					MessageBox.Show(this, args.Message, Text);
					return;
				}
			}
			DialogResult = DialogResult.OK;
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.lblPrompt = new System.Windows.Forms.Label();
			this.txtInput = new System.Windows.Forms.TextBox();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblPrompt
			// 
			this.lblPrompt.Location = new System.Drawing.Point(12, 9);
			this.lblPrompt.Name = "lblPrompt";
			this.lblPrompt.Size = new System.Drawing.Size(300, 32);
			// 
			// txtInput
			// 
			this.txtInput.Location = new System.Drawing.Point(12, 44);
			this.txtInput.Name = "txtInput";
			this.txtInput.Size = new System.Drawing.Size(300, 20);
			this.txtInput.TabIndex = 0;
			// 
			// btnOK
			// 
			this.btnOK.Location = new System.Drawing.Point(156, 74);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(75, 23);
			this.btnOK.TabIndex = 1;
			this.btnOK.Text = "OK";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(237, 74);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.TabIndex = 2;
			this.btnCancel.Text = "Cancel";
			// 
			// InputBox
			// 
			this.AcceptButton = this.btnOK;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(324, 109);
			this.Controls.Add(this.lblPrompt);
			this.Controls.Add(this.txtInput);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "InputBox";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
