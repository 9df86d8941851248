/*
 * Checks startup and settings storage. Startup should produce the settings file, the connected
 * message and a filled STARTUP order whose order file is gone, and settings should survive a
 * reload with the SMTP password kept out of plain text.
 */
using System.IO;
using TradeMagic.Cbi;
using Xunit;

namespace PelneRio.Tests
{
	[Collection("Program")]
	public class StartTests
	{
		private ProgramFixture program;

		public StartTests(ProgramFixture program)
		{
			this.program = program;
			program.Defaults();
		}

		[Fact]
		public void MainWindowConnectsAndStartsTheOrderFolder()
		{
			Assert.True(File.Exists(Path.Combine(program.InstallDir, "TradeBullet.xml")));
			Assert.True(ProgramFixture.WaitFor(delegate { return program.Messages.Contains("Connection: Connected"); }));
			OrderValidator startup = program.ProcessedOrder("STARTUP");
			Assert.Equal(OrderStateId.Filled, startup.Order.OrderState.Id);
			Assert.Equal("Sim101", startup.Account.Name);
			Assert.Contains("Sim101", program.FileText("Accounts.csv", "Sim101"));
			Assert.False(File.Exists(Path.Combine(program.OrderFolder, "startup.tb")));
		}

		[Fact]
		public void SettingsAreSavedAndPasswordsEncrypted()
		{
			Globals.Settings.SmtpLogin = "trader";
			Globals.Settings.SmtpPassword = "pass word";
			Globals.Settings.RegistrationStatus = LicenseStatus.Free;

			// A new Settings reads the saved values back, but the saved file must not hold the
			// password as typed. An empty password reads back empty.
			Settings read = new Settings();
			Assert.Equal("trader", read.SmtpLogin);
			Assert.Equal("pass word", read.SmtpPassword);
			Assert.Equal(LicenseStatus.Free, read.RegistrationStatus);
			Assert.DoesNotContain("pass word", File.ReadAllText(Path.Combine(program.InstallDir, "TradeBullet.xml")));

			Globals.Settings.SmtpPassword = string.Empty;
			Assert.Equal(string.Empty, new Settings().SmtpPassword);
		}
	}
}
