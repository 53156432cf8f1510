/*
 * Exercises the PopPrefs pane inside a shown Form. The constructor seeds the host's screen-pop
 * settings, then calls Initialize so the controls reflect them. The tests drive the controls by
 * name and read back the pane's properties. They check that UpdatePreferences stores edits and
 * CancelChanges returns to the last stored values. They also check how the settings button and the
 * API controls are enabled. The port dialog is answered from a timer, because it blocks the test
 * thread while open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CrmIntegration.Tests
{
	/// <summary>The preferences pane in a window, under Xvfb.</summary>
	public class PopPrefsTests : IDisposable
	{
		private readonly TestHost m_host = new TestHost();
		private readonly Form m_window = new Form();
		private readonly PopPrefs m_pane = new PopPrefs();

		public PopPrefsTests()
		{
			// Stored as "Goldmine", while the list shows "GoldMine"; ContactManager hands back the
			// stored spelling unchanged.
			m_host.ScreenPopSettings.ContactMgr = "Goldmine";
			m_host.ScreenPopSettings.PopAnswer = true;
			m_host.ScreenPopSettings.PopExternalCalls = true;
			m_host.ScreenPopSettings.EnableApi = true;
			m_host.ScreenPopSettings.UseParens = true;
			m_host.ScreenPopSettings.WebAddress = "http://crm/pop?number={0}";
			// Owner is set before Initialize because Initialize reads its values from the host's
			// ScreenPopSettings.
			m_pane.Owner = m_host;
			m_window.Controls.Add(m_pane);
			m_window.Show();
			m_pane.Initialize();
		}

		public void Dispose()
		{
			m_window.Dispose();
		}

		private T Find<T>(string name) where T : Control
		{
			// Searches all nested controls; an unknown name gives an empty array, so the indexing
			// throws and fails the test.
			return (T)m_pane.Controls.Find(name, true)[0];
		}

		[Fact]
		public void InitializeShowsTheSettingsAndUpdateOrCancelKeepsThem()
		{
			ComboBox provider = Find<ComboBox>("cbProvider");
			Assert.Equal(new[] { "None", "Microsoft Outlook", "ACT! 2005", "GoldMine", "CRM Socket Integration", "Time Matters", "Web Pop" },
				provider.Items.Cast<string>());
			Assert.Equal("Goldmine", m_pane.ContactManager);
			Assert.True(m_pane.PopAnswer);
			Assert.False(m_pane.PopRinging);
			// The stored PopExternalCalls flag is exposed by the pane as PopExternalOnly.
			Assert.True(m_pane.PopExternalOnly);
			Assert.True(m_pane.EnableApi);
			Assert.Equal("http://crm/pop?number={0}", WebMapper.UriTemplate);

			// Index 5 is "Time Matters", which is stored as "TimeMatters", without the space.
			provider.SelectedIndex = 5;
			Find<RadioButton>("rbRing").Checked = true;
			Find<RadioButton>("rbAll").Checked = true;
			Assert.True(m_pane.UpdatePreferences());
			Assert.Equal("TimeMatters", m_pane.ContactManager);
			Assert.True(m_pane.PopRinging);
			// Updating hands the host's settings object itself to CrmFactory, and pushes the
			// UseParens flag through to TimeMatters.
			Assert.Same(m_host.ScreenPopSettings, CrmFactory.CrmSettings);
			Assert.True(TimeMatters.UseParens);

			provider.SelectedIndex = 0;
			Find<RadioButton>("rbClick").Checked = true;
			Find<RadioButton>("rbExternal").Checked = true;
			// Cancel returns to the values saved by the last update, not to the ones the
			// constructor seeded.
			m_pane.CancelChanges();
			Assert.Equal("TimeMatters", m_pane.ContactManager);
			Assert.True(m_pane.PopRinging);
			Assert.True(m_pane.PopAllCalls);

			// A stored "None" comes back on cancel too.
			m_host.ScreenPopSettings.ContactMgr = "None";
			m_pane.Initialize();
			provider.SelectedIndex = 3;
			m_pane.CancelChanges();
			// Index 0 is "None", so a stored "None" is restored as well as a named provider.
			Assert.Equal(0, provider.SelectedIndex);

			m_pane.Hidden = true;
			Assert.False(m_pane.Visible);
			Assert.True(m_pane.Hidden);
		}

		[Fact]
		public void SettingsButtonFollowsTheProviderAndApiBoxTheApiOptions()
		{
			ComboBox provider = Find<ComboBox>("cbProvider");
			Button settings = Find<Button>("btnCRM");
			List<bool> enabled = new List<bool>();
			for (int i = 0; i < provider.Items.Count; i++)
			{
				provider.SelectedIndex = i;
				enabled.Add(settings.Enabled);
			}
			// The settings button is enabled only for Outlook, GoldMine, Time Matters and Web Pop
			// (indices 1, 3, 5 and 6).
			Assert.Equal(new[] { false, true, false, true, false, true, true }, enabled);

			CheckBox api = Find<CheckBox>("chkApi");
			CheckBox enhanced = Find<CheckBox>("chkEnhanced");
			api.Checked = true;
			enhanced.Checked = true;
			// Unchecking the API box clears and disables the enhanced box and disables the API
			// settings button.
			api.Checked = false;
			Assert.False(enhanced.Checked);
			Assert.False(enhanced.Enabled);
			Assert.False(Find<Button>("btnApiSet").Enabled);
			api.Checked = true;
			Assert.True(Find<Button>("btnApiSet").Enabled);
		}

		[Fact]
		public void PortButtonTakesDigitsAndRefusesOtherText()
		{
			// A known port, so the dialog's starting text can be checked as "20864".
			CRMMapper.LocalPort = 20864;
			Find<CheckBox>("chkApi").Checked = true;
			Queue<Action> steps = new Queue<Action>();
			Form box = null;
			string shown = null;
			int openForms = 0;
			// First step: read the input box's starting text, then submit text with a letter in
			// it.
			steps.Enqueue(() =>
			{
				box = Application.OpenForms.OfType<InputBox>().Single();
				shown = box.Controls.Find("txtInput", false)[0].Text;
				box.Controls.Find("txtInput", false)[0].Text = "20x64";
				((Button)box.Controls.Find("btnOK", false)[0]).PerformClick();
			});
			steps.Enqueue(() =>
			{
				// The refusal shows its message over the box, which stays open.
				openForms = Application.OpenForms.Count;
				// Three open forms means the window, the input box and the refusal message; the
				// message is the only one that is neither.
				Application.OpenForms.Cast<Form>().First(f => f != m_window && f != box).Close();
			});
			// Last step: digits are accepted, the box closes and the blocked PerformClick below
			// returns.
			steps.Enqueue(() =>
			{
				box.Controls.Find("txtInput", false)[0].Text = "31000";
				((Button)box.Controls.Find("btnOK", false)[0]).PerformClick();
			});
			Timer timer = new Timer { Interval = 300 };
			// Each step runs after its tick, since a dialog it opens holds up the next tick. A step
			// that fails closes the dialogs, so the test ends.
			timer.Tick += (s, e) => m_window.BeginInvoke((Action)(() =>
			{
				try
				{
					// A tick after the queue is empty throws here and lands in the catch, which
					// only closes what is left open.
					steps.Dequeue()();
				}
				catch (Exception)
				{
					foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != m_window).ToList())
						f.Close();
				}
			}));
			timer.Start();
			// This blocks inside the modal input box until it closes; the timer's steps run in
			// that dialog's message loop.
			Find<Button>("btnApiSet").PerformClick();
			timer.Stop();

			Assert.Equal("20864", shown);
			Assert.Equal(3, openForms);
			Assert.Equal(31000, CRMMapper.LocalPort);
			Assert.True(m_pane.PortChanged);
		}
	}
}
