namespace CrmIntegration
{
	/// <summary>
	/// A pane of the host's options dialog.
	/// </summary>
	public interface IPreferences
	{
		void Initialize();
		bool UpdatePreferences();
		void CancelChanges();
		bool XmlOnly { get; set; }
	}
}
