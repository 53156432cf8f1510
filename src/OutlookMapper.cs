using System;
using Microsoft.Office.Interop.Outlook;
using TorvoTix.UdpEvent;

namespace CrmIntegration
{
	/// <summary>
	/// Reaches Outlook's MAPI namespace to pick the contact folder the screen pop searches.
	/// </summary>
	public class OutlookMapper
	{
		private NameSpace m_ns;

		/// <summary>
		/// Opens Outlook's MAPI namespace; false when Outlook cannot be reached.
		/// </summary>
		public bool Initialize()
		{
			try
			{
				m_ns = new Application().GetNamespace("MAPI");
			}
			catch (Exception x)
			{
				LogUtil.Log("OutlookMapper.Initialize Error: {0}", x.Message);
				m_ns = null;
			}
			return m_ns != null;
		}

		/// <summary>
		/// Lets the user pick a folder; its path, or empty when cancelled.
		/// </summary>
		public string PickFolder()
		{
			MAPIFolder folder = m_ns.PickFolder();
			return folder == null ? string.Empty : folder.FolderPath;
		}
	}
}
