namespace CrmIntegration
{
	/// <summary>
	/// The web screen pop's settings.
	/// </summary>
	public static class WebMapper
	{
		/// <summary>The address the web pop opens</summary>
		public static string UriTemplate { get; set; }
	}
}
