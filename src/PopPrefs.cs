/*
 * A Windows Forms preference pane for screen-pop options. It covers which contact-manager
 * connector to use, when a pop fires (on ring, on answer or by click), which calls pop (all or
 * external only), and the local API port. Initialize loads the controls from the owner's
 * ScreenPopSettings and fills the provider list, so Owner must be set first. UpdatePreferences
 * then copies the controls into the save fields and pushes them to the owner and to static mapper
 * settings. CancelChanges puts the controls back from those same save fields. btnCRM opens a
 * settings dialog for the chosen connector, and its results wait in fields until
 * UpdatePreferences.
 */
using System;
using System.Windows.Forms;
using CtiClientCommon;
using TorvoTix.UdpEvent;
using System.Drawing;
using System.Collections.Generic;
using System.IO;
using Localization;

namespace CrmIntegration
{
	public class PopPrefs : System.Windows.Forms.UserControl, IPreferences
	{
		public const string ACT_2005 = "ACT! 2005";
		public const string OUTLOOK  = "Outlook";
		public const string GOLDMINE = "Goldmine";
		public const string CRM      = "CRM";
		public const string NONE     = "None";

		/// <summary>
		/// When false, Initialize hides the provider, filter and activation groups and leaves the
		/// provider list unfilled; set through CrmLicense before Initialize runs.
		/// </summary>
		private bool             allCRM   = true;         
	
		/// <summary>
		/// Looked up in the application startup folder; only its Features/WebPop flag is read, to
		/// decide whether the WebPop connector is listed.
		/// </summary>
		private const string CONFIG_FILE  = "Config.ini";

		internal ICrmConnector m_owner;

		/// <summary>
		/// Initialize the Preference Pane and stuff
		/// </summary>
		public PopPrefs()
		{
			InitializeComponent();
            // Wired here rather than in InitializeComponent; each selection change re-runs
            // EnableSettings so the settings button follows the chosen connector.
            cbProvider.SelectedIndexChanged += new EventHandler(cbProvider_SelectedIndexChanged);
            cbProvider.DropDown += new EventHandler(cb_DropDown);
			prefName = "Screen Pop";

			// Baseline values for CancelChanges in case it runs before Initialize or
			// UpdatePreferences has stored real ones.
			saveCM           = NONE;
			savePopRinging   = false;
			savePopAnswer    = false;
			saveAllCalls     = false;
			saveUseParens    = false;
			webUrl           = string.Empty;

			// May be needed to reset control permissions
			cbProvider.Enabled = true;			
			btnCRM.Enabled =true;
			rbRing.Enabled    = true;
			rbAnswer.Enabled  = true;
			rbClick.Enabled   = true;
			rbAll.Enabled     = true;
			rbExternal.Enabled= true;

			// Start as manual pop for all calls; each pair sits in its own group box, so checking
			// one radio button clears the others in that box.
			rbClick.Checked = true;
			rbAll.Checked   = true;
		}
        void cbProvider_SelectedIndexChanged(object sender, EventArgs e)
        {
            EnableSettings();
        }
        /// <summary>
        /// Last committed values: property setters and UpdatePreferences write them, and
        /// CancelChanges restores the controls from them.
        /// </summary>
        internal string saveCM;
        internal bool saveAllCalls;
        internal bool savePopRinging;
        internal bool savePopAnswer;
        internal bool saveUseParens;
        internal string webUrl;
		private System.Windows.Forms.GroupBox gbCM;
		private System.Windows.Forms.GroupBox gbFilter;
		private System.Windows.Forms.RadioButton rbAll;
		private System.Windows.Forms.RadioButton rbExternal;
		private System.Windows.Forms.GroupBox gbActivation;
		private System.Windows.Forms.RadioButton rbAnswer;
		private System.Windows.Forms.RadioButton rbRing;
		private System.Windows.Forms.RadioButton rbClick;
        private System.Windows.Forms.ImageList ilContacts;
		private System.Windows.Forms.Button btnCRM;
		private System.Windows.Forms.GroupBox gbApi;
		private System.Windows.Forms.Button btnApiSet;
		private System.Windows.Forms.CheckBox chkEnhanced;
		private System.Windows.Forms.CheckBox chkApi;
		private System.Windows.Forms.ComboBox cbProvider;

		private System.ComponentModel.IContainer components;
     
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if ( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PopPrefs));
			this.gbCM = new System.Windows.Forms.GroupBox();
			this.btnCRM = new System.Windows.Forms.Button();
			this.gbFilter = new System.Windows.Forms.GroupBox();
			this.rbExternal = new System.Windows.Forms.RadioButton();
			this.rbAll = new System.Windows.Forms.RadioButton();
			this.gbActivation = new System.Windows.Forms.GroupBox();
			this.rbClick = new System.Windows.Forms.RadioButton();
			this.rbAnswer = new System.Windows.Forms.RadioButton();
			this.rbRing = new System.Windows.Forms.RadioButton();
			this.ilContacts = new System.Windows.Forms.ImageList(this.components);
			this.gbApi = new System.Windows.Forms.GroupBox();
			this.chkEnhanced = new System.Windows.Forms.CheckBox();
			this.chkApi = new System.Windows.Forms.CheckBox();
			this.btnApiSet = new System.Windows.Forms.Button();
			this.cbProvider = new System.Windows.Forms.ComboBox();
			this.gbCM.SuspendLayout();
			this.gbFilter.SuspendLayout();
			this.gbActivation.SuspendLayout();
			this.gbApi.SuspendLayout();
			this.SuspendLayout();
			// 
			// gbCM
			// 
			this.gbCM.Controls.Add(this.cbProvider);
			this.gbCM.Controls.Add(this.btnCRM);
			resources.ApplyResources(this.gbCM, "gbCM");
			this.gbCM.Name = "gbCM";
			this.gbCM.TabStop = false;
			// 
			// btnCRM
			// 
			resources.ApplyResources(this.btnCRM, "btnCRM");
			this.btnCRM.Name = "btnCRM";
			this.btnCRM.Click += new System.EventHandler(this.btnCRM_Click);
			// 
			// gbFilter
			// 
			this.gbFilter.Controls.Add(this.rbExternal);
			this.gbFilter.Controls.Add(this.rbAll);
			resources.ApplyResources(this.gbFilter, "gbFilter");
			this.gbFilter.Name = "gbFilter";
			this.gbFilter.TabStop = false;
			// 
			// rbExternal
			// 
			resources.ApplyResources(this.rbExternal, "rbExternal");
			this.rbExternal.Name = "rbExternal";
			// 
			// rbAll
			// 
			resources.ApplyResources(this.rbAll, "rbAll");
			this.rbAll.Name = "rbAll";
			// 
			// gbActivation
			// 
			this.gbActivation.Controls.Add(this.rbClick);
			this.gbActivation.Controls.Add(this.rbAnswer);
			this.gbActivation.Controls.Add(this.rbRing);
			resources.ApplyResources(this.gbActivation, "gbActivation");
			this.gbActivation.Name = "gbActivation";
			this.gbActivation.TabStop = false;
			// 
			// rbClick
			// 
			resources.ApplyResources(this.rbClick, "rbClick");
			this.rbClick.Name = "rbClick";
			// 
			// rbAnswer
			// 
			resources.ApplyResources(this.rbAnswer, "rbAnswer");
			this.rbAnswer.Name = "rbAnswer";
			// 
			// rbRing
			// 
			resources.ApplyResources(this.rbRing, "rbRing");
			this.rbRing.Name = "rbRing";
			// 
			// ilContacts
			// 
			this.ilContacts.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ilContacts.ImageStream")));
			this.ilContacts.TransparentColor = System.Drawing.Color.Transparent;
			this.ilContacts.Images.SetKeyName(0, "");
			this.ilContacts.Images.SetKeyName(1, "");
			// 
			// gbApi
			// 
			this.gbApi.Controls.Add(this.chkEnhanced);
			this.gbApi.Controls.Add(this.chkApi);
			this.gbApi.Controls.Add(this.btnApiSet);
			resources.ApplyResources(this.gbApi, "gbApi");
			this.gbApi.Name = "gbApi";
			this.gbApi.TabStop = false;
			// 
			// chkEnhanced
			// 
			resources.ApplyResources(this.chkEnhanced, "chkEnhanced");
			this.chkEnhanced.Name = "chkEnhanced";
			this.chkEnhanced.UseVisualStyleBackColor = true;
			// 
			// chkApi
			// 
			resources.ApplyResources(this.chkApi, "chkApi");
			this.chkApi.Name = "chkApi";
			this.chkApi.UseVisualStyleBackColor = true;
			this.chkApi.CheckedChanged += new System.EventHandler(this.chkApi_CheckedChanged);
			// 
			// btnApiSet
			// 
			resources.ApplyResources(this.btnApiSet, "btnApiSet");
			this.btnApiSet.Name = "btnApiSet";
			this.btnApiSet.Click += new System.EventHandler(this.btnApiSet_Click);
			// 
			// cbProvider
			// 
			this.cbProvider.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbProvider.FormattingEnabled = true;
			resources.ApplyResources(this.cbProvider, "cbProvider");
			this.cbProvider.Name = "cbProvider";
			// 
			// PopPrefs
			// 
			this.BackColor = System.Drawing.Color.GhostWhite;
			this.Controls.Add(this.gbApi);
			this.Controls.Add(this.gbFilter);
			this.Controls.Add(this.gbActivation);
			this.Controls.Add(this.gbCM);
			this.Name = "PopPrefs";
			resources.ApplyResources(this, "$this");
			this.Load += new System.EventHandler(this.PopPrefs_Load);
			this.gbCM.ResumeLayout(false);
			this.gbFilter.ResumeLayout(false);
			this.gbFilter.PerformLayout();
			this.gbActivation.ResumeLayout(false);
			this.gbActivation.PerformLayout();
			this.gbApi.ResumeLayout(false);
			this.gbApi.PerformLayout();
			this.ResumeLayout(false);
		}
		#endregion

		#region Property accessor methods
		/// <summary>
		/// Sets/Gets the owner class
		/// </summary>
		public ICrmConnector Owner
		{
			get { return m_owner; }
			set	{ m_owner = value; }
		}

		/// <summary>
		/// Check/Uncheck the ringing check box
		/// </summary>
		public bool PopRinging
		{
			get { return rbRing.Checked; }
			// Setting false clears the ring button, and CheckActivation then falls back to
			// click-to-pop if answer is not checked either.
			set { savePopRinging = value; rbRing.Checked = value; CheckActivation(); }
		}

		/// <summary>
		/// Check/Uncheck the answered check box
		/// </summary>
		public bool PopAnswer
		{
			get { return rbAnswer.Checked; }
			set { savePopAnswer = value; rbAnswer.Checked = value; CheckActivation(); }
		}

		/// <summary>
		/// Manual Screen Pop
		/// </summary>
		public bool PopClick
		{
			// Derived value: click-to-pop is whatever is left when neither automatic option is
			// checked.
			get { return (!rbAnswer.Checked && !rbRing.Checked); }
		}

		internal bool portChanged;

		/// <summary>
		/// Indicates if the lcoal port number has been changed
		/// </summary>
		public bool PortChanged
		{
			get { return portChanged; }
			set { portChanged = value; }
		}

		/// <summary>
		/// Gets/Sets the selected contact manager
		/// </summary>
		public string ContactManager
		{
			get 
			{
				// Combo item 0 is the "None" entry, so item k maps to connector k-1; for example,
				// index 2 gives GetConnectors()[1].Name, while 0 or -1 gives NONE.
				string s = NONE;
				if(cbProvider.SelectedIndex > 0)
				    s = CrmFactory.GetConnectors()[cbProvider.SelectedIndex - 1].Name;
				return s;
			}
			set 
			{ 
				saveCM = value;
				// With no items (the provider list was never filled), the selection is cleared to
				// -1 instead of searched.
				if(cbProvider.Items.Count > 0)
				{
					cbProvider.SelectedIndex = 0;
				    var l = CrmFactory.GetConnectors();
					for(var i = 0; i < l.Count; i++)
					{
						// Prefix match, so a stored value that begins with a connector's name
						// selects that connector; the first connector in list order that matches
						// wins.
						if(saveCM.StartsWith(l[i].Name))
						{
							// If the list holds fewer items than the connector's position needs,
							// the selection stays on item 0 and a log line is written.
							if(cbProvider.Items.Count > i + 1)
							{
								cbProvider.SelectedIndex = i + 1;
								break;
							}
							LogUtil.Log("Provider index out of range for {0} with item count {1}", l[i].Name, i);
							break;
						}
					}
				}
				else
				{
					cbProvider.SelectedIndex = -1;
				}
				gbActivation.Enabled = true;
			}
		}

		/// <summary>
		/// Gets and sets if the CRM is Xmnapi licensed
		/// </summary>
		public bool CrmLicense
		{
			get { return allCRM; }
			set	{ allCRM = value; }
		}

		/// <summary>
		/// Gets/Sets the api check state
		/// </summary>
		public bool EnableApi
		{
			get { return chkApi.Checked; }
			set
			{ 
				chkApi.Checked = value;
				// Enhanced is only editable while the API box is checked.
				chkEnhanced.Enabled = chkApi.Checked;
			}
		}

		/// <summary>
		/// Gets/Sets the enhanced state
		/// </summary>
		public bool EnableEnhanced
		{
			get { return chkEnhanced.Checked; }
			set { chkEnhanced.Checked = value; }
		}

		/// <summary>
		/// Check/Uncheck the all calls check box
		/// </summary>
		public bool PopAllCalls
		{
			get { return rbAll.Checked; }
			// rbExternal is set to the opposite so that exactly one of the two filter buttons
			// stays checked, even when false is assigned.
			set { rbAll.Checked = value; saveAllCalls = value; rbExternal.Checked = !(rbAll.Checked); }
		}

		/// <summary>
		/// Check/Uncheck the external check box only 
		/// </summary>
		public bool PopExternalOnly
		{
			get { return rbExternal.Checked; }
			set { rbExternal.Checked = value; }
		}


		internal string m_contactFolder = string.Empty;
		/// <summary>
		/// Auto Pop Contact folder
		/// </summary>
		public string ContactFolder
		{
			get { return m_contactFolder; }
			set { m_contactFolder = value; }
		}
		#endregion

		/// <summary>
		/// Make sure some check box is selected
		/// </summary>
		internal void CheckActivation()
		{
			// Keeps one activation option selected: with ring and answer both off, click-to-pop is
			// checked.
			if(!rbRing.Checked && !rbAnswer.Checked)
				rbClick.Checked = true;
		}
		/// <summary>Click</summary>
		public Control ClickToPop
		{
			get
			{
				return rbClick;
			}
		}

		/// <summary>Preference name</summary>
		public string PreferenceName
		{
			get
			{
				return prefName;
			}
		}

		/// <summary>Do not show this pane</summary>
		public bool Hidden
		{
			get
			{
				// Hidden is simply the inverse of Visible, with no separate state.
				return !this.Visible;
			}
			set
			{
				this.Visible = !value;
			}
		}

		/// <summary>Preference name</summary>
		internal string prefName;

		#region IPreferences Interface
		/// <summary>
		/// Initializes control edit fields
		/// </summary>
        public virtual void Initialize()
        {
            // Does nothing at all when no owner is set.
            if (m_owner != null)
            {
                EnableApi = m_owner.ScreenPopSettings.EnableApi;
                EnableEnhanced = m_owner.ScreenPopSettings.EnableEnhanced;
                PopAllCalls = m_owner.ScreenPopSettings.PopAllCalls;
                // PopRinging is applied before PopAnswer; if both settings are true, the answer
                // button ends up checked because the radio buttons exclude each other.
                PopRinging = m_owner.ScreenPopSettings.PopRinging;
                PopAnswer = m_owner.ScreenPopSettings.PopAnswer;
                PopExternalOnly = m_owner.ScreenPopSettings.PopExternalCalls;
                WebMapper.UriTemplate = m_owner.ScreenPopSettings.WebAddress;
                // webUrl is read back from the mapper after assignment, so it holds the template
                // the mapper kept.
                webUrl = WebMapper.UriTemplate;
                chkEnhanced.Enabled = EnableApi;

                // In this branch the combo stays empty, so the ContactManager assignment below
                // finds no items and sets the selection to -1.
                if (m_owner.IsJapan || !allCRM)
                {
                    gbCM.Enabled = false;
                    gbCM.Visible = false;
                    gbFilter.Enabled = false;
                    gbFilter.Visible = false;
                    gbActivation.Enabled = false;
                    gbActivation.Visible = false;
                }
                else
                {
                    bool webPop = true;
                    chkEnhanced.Enabled = true;
                    // Inside this else branch allCRM is always true, so the config file is read
                    // and every connector passes the index test below.
                    if (allCRM)
                    {
                        string configFile = Path.Combine(Application.StartupPath, CONFIG_FILE);
                        if (File.Exists(configFile))
                        {
                            var ini = new IniFile(configFile);
                            // A missing file or missing key leaves WebPop listed, because both
                            // paths default to true.
                            webPop = ini.ReadBoolean("Features", "WebPop", true); 
                        }
                    }
                    List<CrmProviderInfo> l = CrmFactory.GetConnectors();
                    cbProvider.Items.Clear();
                    // This localized "None" entry at index 0 is what the k-1 mapping used in
                    // ContactManager, UpdatePreferences, CancelChanges, btnCRM_Click and
                    // EnableSettings relies on.
                    cbProvider.Items.Add(Constants.Strings.GetString(NONE));
                    for (int i = 0; i < l.Count; i++)
                    {
                        if (allCRM || i < 2)
                        {
                            if (!l[i].Name.Equals("WebPop") || webPop)
                                cbProvider.Items.Add(l[i].Description);
                        }
                    }
                }

                // Assigned after the list is filled so the saved connector can be selected; the
                // selection change also triggers EnableSettings.
                ContactManager = m_owner.ScreenPopSettings.ContactMgr;
                saveUseParens = m_owner.ScreenPopSettings.UseParens;
            }
        }

		/// <summary>
		/// Update the field values and store
		/// </summary>
		/// <returns></returns>
		public bool UpdatePreferences()
		{
			// Figure this one out - which CRM button is pressed?
			if(cbProvider.SelectedIndex > 0)
				saveCM = CrmFactory.GetConnectors()[cbProvider.SelectedIndex - 1].Name;
			else
				saveCM = string.Empty;

			// The activation buttons are exclusive, so at most one branch applies; when neither is
			// checked, both flags are stored as false, which means click-to-pop.
			if(rbRing.Checked)
			{
				savePopRinging = true;
				savePopAnswer  = false;
			}
			else if(rbAnswer.Checked)
			{
				savePopRinging = false;
				savePopAnswer  = true;
			}
			else
			{
				savePopRinging = false;
				savePopAnswer  = false;
			}
			saveAllCalls = rbAll.Checked;
			// UseParens is stored on the owner's settings before that settings object is passed to
			// CrmFactory, and it is mirrored into the static TimeMatters flag.
			m_owner.ScreenPopSettings.UseParens = saveUseParens;

			CrmFactory.CrmSettings = m_owner.ScreenPopSettings;
			TimeMatters.UseParens  = saveUseParens;

			// A URL edited in the WebPop dialog only takes effect here, in both the settings and
			// the mapper.
			m_owner.ScreenPopSettings.WebAddress = webUrl;
			WebMapper.UriTemplate = webUrl;
			return true;
		}

		/// <summary>
		/// Call on cancels
		/// Resort to the old options
		/// </summary>
		public void CancelChanges()
		{
			try
			{
				// An empty saved value selects the "None" item.
				if(string.IsNullOrEmpty(saveCM))
					cbProvider.SelectedIndex = 0;
				else
				{
					// A saved value that matches no connector, such as "None", maps back to
					// item 0 too.
					if(cbProvider.Items.Count > 0)
						cbProvider.SelectedIndex = 0;
				    var l = CrmFactory.GetConnectors();
					for(var i = 0; i < l.Count; i++)
					{
						// Unlike the ContactManager setter, this requires a whole-name match,
						// ignoring case.
						if(string.Compare(saveCM, l[i].Name, true) == 0)
						{
							if(cbProvider.Items.Count > i + 1)
							{
								cbProvider.SelectedIndex = i + 1;
								break;
							}
							LogUtil.Log("Provider index out of range for {0} with item count {1}", l[i].Name, i);
							break;
						}
					}
				}
				
				// Same precedence as UpdatePreferences: ring, then answer, then click.
				if(savePopRinging)
					rbRing.Checked = true;
				else if(savePopAnswer)
					rbAnswer.Checked = true;
				else
					rbClick.Checked = true;
				
				if(saveAllCalls)
					rbAll.Checked = true;
				else
					rbExternal.Checked = true;

				// Reloading from the owner's settings discards any value picked in the TimeMatters
				// dialog since the last UpdatePreferences.
				saveUseParens    = m_owner.ScreenPopSettings.UseParens;
                TimeMatters.UseParens  = saveUseParens;
			}
			catch(Exception ex)
			{
				LogUtil.Log("PopPrefs.CancelChanges Error: {0}", ex.Message);
			}
		}

		public bool XmlOnly { get; set; }
		#endregion

		private void btnCRM_Click(object sender, System.EventArgs e)
		{
			try
			{
				// Figure this one out - which CRM button is pressed?
				if(cbProvider.SelectedIndex > 0)
				{
					// Uses the same k-1 mapping from combo item to connector.
					CrmProviderInfo crm = CrmFactory.GetConnectors()[cbProvider.SelectedIndex - 1];
					if(crm.HasSettings)
					{
						if(crm.Name.Equals(OUTLOOK))
						{
							OutlookMapper om = null;
							// Reuses the owner's current Outlook mapper if there is one; otherwise
							// a new mapper is created, and it counts only if Initialize succeeds.
							if(m_owner.Crm != null && m_owner.Crm is OutlookMapper)
								om = (OutlookMapper)m_owner.Crm;
							else
							{
								om = new OutlookMapper();
								if(!om.Initialize())
									om = null;
							}
							if(om == null)
							{
								MessageBox.Show(this.ParentForm, Constants.Strings.GetString("Pop_MsgBox2"),
									Constants.Strings.GetString("OutlookFailed"), 
									MessageBoxButtons.OK,
									MessageBoxIcon.Warning);
							}
							else
							{
								// The chosen folder is kept in m_contactFolder and read back
								// through ContactFolder.
								m_contactFolder = om.PickFolder();
							}
						}
						else if(crm.Name.Equals(GOLDMINE))
						{
							frmGoldmine fg = new frmGoldmine();
							fg.UseCache    = m_owner.ScreenPopSettings.UseCache;
							fg.Hours       = m_owner.ScreenPopSettings.CacheRefreshHours;

							DialogResult dr = fg.ShowDialog(this.ParentForm);
							if(dr == DialogResult.OK)
							{
								// Goldmine choices are applied at once to the static
								// GoldmineMapper values rather than waiting for UpdatePreferences,
								// and each real change sets portChanged.
								if(fg.UseCache != GoldmineMapper.UseCache)
								{
									GoldmineMapper.UseCache = fg.UseCache;
									portChanged = true;
								}
								if(fg.Hours != GoldmineMapper.RefreshInterval)
								{
									GoldmineMapper.RefreshInterval = fg.Hours;
									portChanged = true;
								}
							}
							fg.Dispose();
						}
						else if(crm.Name.Equals("TimeMatters"))
						{
							var ftm = new frmTimeMatters();

							// The dialog edits only saveUseParens; UpdatePreferences applies it
							// and CancelChanges reloads it from the settings.
							ftm.UseParens = saveUseParens;
							DialogResult dr = ftm.ShowDialog(this.ParentForm);
							if(dr == DialogResult.OK)
								saveUseParens = ftm.UseParens;

							ftm.Dispose();
						}
						else if(crm.Name.Equals("WebPop"))
						{
							// The current URL is offered as the default; a confirmed entry stays
							// pending in webUrl until UpdatePreferences.
							var ibr	= InputBox.Show(Constants.Strings.GetString("WebPopPrompt"), Constants.Strings.GetString("WebPopTitle"), webUrl, null);
							if (ibr.OK) 
							{
								webUrl = ibr.Text;
							}
						}
					}
				}
			}
			catch(Exception x)
			{
				LogUtil.Log("PopPrefs.btnCRM_Click Error: {0}", x.Message);
			}
		}

		/// <summary>
		/// Put numbers only into the local TCP port number edit field
		/// </summary>
		private void PortInputHandler(object sender, InputBoxValidatingArgs e)
		{
			try
			{
				// Empty text leaves Cancel as it was and sets no message.
				if (e.Text.Length > 0)
				{
					// Text that is not numeric, or outside the port range 0 to 65535, throws here
					// and cancels the input.
					UInt16.Parse(e.Text);
					e.Cancel = false;
				}
			}
			catch
			{
				e.Cancel = true;
				e.Message = "TCP port number must be numeric, from 0 to 65535.";
			}
		}

		/// <summary>
		/// Enable/Disable the CRM buttons
		/// </summary>
		private void EnableSettings()
		{
			// Disabled first, so only a real connector that reports settings turns the button on.
			btnCRM.Enabled = false;
			if(cbProvider.SelectedIndex > 0)
			{
				var crm = CrmFactory.GetConnectors()[cbProvider.SelectedIndex - 1];
				btnCRM.Enabled = crm.HasSettings;
				gbActivation.Enabled = true;
			}
			else
			{
				btnCRM.Enabled = false;
			}
		}

		/// <summary>
		/// For setting New Server Port
		/// </summary>
		private void btnApiSet_Click(object sender, System.EventArgs e)
		{
			// The current port is pre-filled, and PortInputHandler checks the text before the box
			// accepts it.
			var ibr	= InputBox.Show(Constants.Strings.GetString("Pop_MsgBox1"), 
									 Constants.Strings.GetString("EnterPort"), 
									 CRMMapper.LocalPort.ToString(),
									 new InputBoxValidatingHandler(PortInputHandler));

			int i;
			// The new port is applied immediately to the static CRMMapper rather than through
			// UpdatePreferences, and portChanged flags the change.
			if (ibr.OK && int.TryParse(ibr.Text, out i))
			{
				CRMMapper.LocalPort = i;
				portChanged = true;
			}
		}

		/// <summary>
		/// Enable/Disable the API options with the API check box
		/// </summary>
		private void chkApi_CheckedChanged(object sender, System.EventArgs e)
		{
			chkEnhanced.Enabled  = chkApi.Checked;
			btnApiSet.Enabled    = chkApi.Checked;

			// Unchecking the API box also clears the enhanced option, so a disabled enhanced box
			// is never left checked.
			if(!chkEnhanced.Enabled)
				chkEnhanced.Checked = false;
		}

        private void PopPrefs_Load(object sender, EventArgs e)
        {
            // Runs on the control's first Load, after any earlier Initialize, so the enhanced
            // option ends up hidden and checked whatever was loaded.
            chkEnhanced.Visible = false;
            chkEnhanced.Checked = true;
        }

        private void cb_DropDown(object sender, EventArgs e)
        {
            try
            {
                var cb = (ComboBox)sender;
                // Starts from the current width and only widens. For example, a width of 120, a
                // longest item measuring 150 and more items than MaxDropDownItems with a 17-pixel
                // scroll bar give 150+17+2 = 169.
                int width = cb.DropDownWidth;
                Graphics g = cb.CreateGraphics();
                Font font = cb.Font;
                int vertScrollBarWidth =
                    (cb.Items.Count > cb.MaxDropDownItems)
                    ? SystemInformation.VerticalScrollBarWidth : 0;
                int newWidth;
                foreach (object o in cb.Items)
                {
                    newWidth = (int)g.MeasureString(o.ToString(), font).Width
                        + vertScrollBarWidth + 2;
                    if (width < newWidth)
                    {
                        width = newWidth;
                    }
                }
                cb.DropDownWidth = width;
            }
            catch (Exception ex)
            {
                TorvoTix.UdpEvent.LogUtil.Log("PopPrefs.cb_DropDown: " + ex.Message);
            }
        }

	}
}
