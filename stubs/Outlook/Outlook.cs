// Stand-in for Outlook's interop, which is not served here and needs COM: an application whose
// MAPI namespace lets the user pick one of its contact folders in a small dialog.
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.Office.Interop.Outlook
{
	public class MAPIFolder
	{
		public string FolderPath { get; set; }
	}

	public class NameSpace
	{
		private static readonly string[] s_folders = { @"\\Personal Folders\Contacts", @"\\Personal Folders\Suggested Contacts" };

		/// <summary>Asks the user for a folder; null when cancelled.</summary>
		public MAPIFolder PickFolder()
		{
			using (Form dlg = new Form())
			{
				ListBox list = new ListBox { Dock = DockStyle.Top, Height = 80 };
				list.Items.AddRange(s_folders);
				list.SelectedIndex = 0;
				Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(110, 90) };
				Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(195, 90) };
				dlg.Text = "Select Folder";
				dlg.ClientSize = new Size(280, 120);
				dlg.Controls.AddRange(new Control[] { list, ok, cancel });
				dlg.AcceptButton = ok;
				dlg.CancelButton = cancel;
				if (dlg.ShowDialog() != DialogResult.OK)
					return null;
				return new MAPIFolder { FolderPath = (string)list.SelectedItem };
			}
		}
	}

	public class Application
	{
		/// <summary>The "MAPI" namespace; Outlook has no other.</summary>
		public NameSpace GetNamespace(string type)
		{
			return type == "MAPI" ? new NameSpace() : null;
		}
	}
}
