/*
 * Checks how the mapper stores its settings. Building a mapper with true writes the port and the
 * pop flags to OpenAPI.ini in the working folder, and the port to the registry. Once the cached
 * value is reset through reflection, LocalPort reads the port back from the ini file, or from the
 * registry when the file is gone.
 */
using System.IO;
using System.Reflection;
using Localization;
using Microsoft.Win32;
using TorvoTix.UdpEvent;
using Xunit;

namespace CrmIntegration.Tests
{
	public class SettingsTests
	{
		/// <summary>
		/// The key path is read from the mapper's private constant, so the test looks exactly where
		/// the mapper writes.
		/// </summary>
		private static readonly string KEY_NAME = (string)typeof(CRMMapper).GetField("KEY_NAME", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

		private static void ForgetPort()
		{
			// Putting -1 back into the private cache makes the next LocalPort read go back to
			// storage.
			typeof(CRMMapper).GetField("localPort", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -1);
		}

		[Fact]
		public void SyncSettingsWritesPortAndFlagsToIniAndPortToRegistry()
		{
			LogUtil.WorkingFolder = TestHost.TempFolder();
			TestHost host = new TestHost();
			host.ScreenPopSettings.PopRinging = true;
			host.ScreenPopSettings.PopAllCalls = true;

			CRMMapper mapper = new CRMMapper(host, true, 23456);

			IniFile ini = new IniFile(Path.Combine(LogUtil.WorkingFolder, "OpenAPI.ini"));
			Assert.Equal("23456", ini.ReadString("Settings", "Port"));
			Assert.Equal("1", ini.ReadString("Settings", "PopRinging"));
			Assert.Equal("0", ini.ReadString("Settings", "PopAnswer"));
			Assert.Equal("1", ini.ReadString("Settings", "PopAllCalls"));
			// EnhancedCrm is 1 under the host's default Api licence; the next test shows 0 without
			// it.
			Assert.Equal("1", ini.ReadString("Settings", "EnhancedCrm"));
			using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(KEY_NAME))
				Assert.Equal("23456", rk.GetValue("Port"));

			// The stored port is read back from the ini file first ...
			ini.WriteString("Settings", "Port", "24680");
			ForgetPort();
			Assert.Equal(24680, CRMMapper.LocalPort);

			// ... and from the registry when there is no ini file.
			File.Delete(Path.Combine(LogUtil.WorkingFolder, "OpenAPI.ini"));
			ForgetPort();
			// 24680 is expected here, not the 23456 first written, so the earlier read from the
			// ini file must also have updated the registry.
			Assert.Equal(24680, CRMMapper.LocalPort);
		}

		[Fact]
		public void SyncSettingsWritesNoEnhancedFlagWithoutApiLicence()
		{
			LogUtil.WorkingFolder = TestHost.TempFolder();
			TestHost host = new TestHost { CurrentLicense = RPApi.LicenseMode.None };

			new CRMMapper(host, true, 23457);

			IniFile ini = new IniFile(Path.Combine(LogUtil.WorkingFolder, "OpenAPI.ini"));
			Assert.Equal("0", ini.ReadString("Settings", "EnhancedCrm"));
		}
	}
}
