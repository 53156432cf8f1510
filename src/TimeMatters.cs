/*
 * Passes incoming caller IDs to the Time Matters application over DDE. Initialize creates a
 * DdeClient for service TimeMatters and topic System, and ShowContact later connects on demand and
 * executes a CALLERID command with the reformatted number. A disconnect notification makes
 * Available report false, and Shutdown disconnects and releases the client. The lookup and
 * call-state callbacks do nothing, so the CALLERID command is the only interaction with the
 * application.
 */
using System;
using CtiClientCommon;
using RPApi;
using NDde.Client;
using System.Text;
using TorvoTix.UdpEvent;

namespace CrmIntegration
{
    class TimeMatters : ContactMapper
    {
		private int m_num;
		private bool m_avail;
        /// <summary>
        /// Static, so the parenthesis setting is shared by every instance, and ShowContact
        /// overwrites it from CrmSettings whenever those settings exist.
        /// </summary>
        private static bool parens = true;
        private CallEntryList m_entryList;
        private DdeClient m_client;

        /// <summary>
        /// idx becomes ProviderNumber, and the mapper reports itself available before any
        /// connection exists.
        /// </summary>
        public TimeMatters(int idx)
        {
            m_num = idx;
            m_avail = true;
        }

        #region ContactMapper Members

        public string Name
        {
            get { return "Time Matters"; }
        }

        public bool Available
        {
            get { return m_avail; }
        }

        public int ProviderNumber
        {
            get { return m_num; }
        }

        public bool CanUserPop
        {
            get { return true; }
        }

        public static bool UseParens
        {
            get { return parens; }
            set { parens = value; }
        }

        /// <summary>
        /// Creates the client and hooks its events but does not connect. If construction throws, it
        /// logs and returns false, leaving m_client null so that ShowContact skips the DDE command.
        /// </summary>
        public bool Initialize()
        {
            try
            {
                m_client = new DdeClient("TimeMatters", "System");
                m_client.Advise += new EventHandler<DdeAdviseEventArgs>(ClientAdvise);
                m_client.Disconnected += new EventHandler<DdeDisconnectedEventArgs>(ClientDisconnected);
                return true;
            }
            catch (Exception e)
            {
                LogUtil.Log("Error Connecting to TimeMatters " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Once the DDE conversation ends, Available reports false.
        /// </summary>
        void ClientDisconnected(object sender, DdeDisconnectedEventArgs e)
        {
            m_avail = false;
        }

        void ClientAdvise(object sender, DdeAdviseEventArgs e)
        {
        }

        /// <summary>
        /// Exceptions are swallowed. If Disconnect throws, the assignment to null is skipped and
        /// m_client keeps its old reference.
        /// </summary>
        public void Shutdown()
        {
            try
            {
                if (m_client != null)
                {
                    if (m_client.IsConnected)
                        m_client.Disconnect();

                    m_client = null;
                }
            }
            catch
            {
            }
        }

        public bool ShowContact(string number, CallTableEntry entry)
        {
            try
            {
                string callerid = number;
                // The raw number is stored on the entry before any reformatting.
                entry.ContactNumber = number;
                // Only numbers containing a space are rewritten. With parens false, "(555)
                // 123-4567" becomes "555-123-4567"; with parens true it becomes "(555)123-4567". A
                // number without spaces is sent unchanged.
                if (callerid.IndexOf(' ') >= 0)
                {
                    if (CrmFactory.CrmSettings != null)
                        parens = CrmFactory.CrmSettings.UseParens;

                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < callerid.Length; i++)
                    {
                        if (!char.IsWhiteSpace(callerid[i]))
                            if (parens)
                                sb.Append(callerid[i]);
                            else
                                if (callerid[i] != '(')
                                    if (callerid[i] == ')')
                                        sb.Append('-');
                                    else
                                        sb.Append(callerid[i]);
                    }
                    callerid = sb.ToString();
                }

                if (m_client != null)
                {
                    if (!m_client.IsConnected)
                        m_client.Connect();

                    // The command carries a trailing comma, and 500 is the timeout passed to
                    // Execute.
                    m_client.Execute("CALLERID=" + callerid + ",", 500);
                }

                LogUtil.Log("TimeMatters show entry for " + callerid);
                // This is reached only if no exception was thrown earlier in the try block.
                entry.entryDisplayed = true;
            }
            catch (Exception e)
            {
                LogUtil.Log("TimeMatters.ShowContact Error: {0}", e.Message);
            }

            // Returns true even when connecting or executing the command failed.
            return true;
        }

        public bool FindContact(string number, CallTableEntry entry)
        {
            // Reports success without doing any lookup.
            return true;
        }

        public void CallStateChanged(CallDescriptor call)
        {
        }

        public CallEntryList CallEntries
        {
            get
            {
                return m_entryList;
            }
            set
            {
                m_entryList = value;
            }
        }


        #endregion
    }
}
