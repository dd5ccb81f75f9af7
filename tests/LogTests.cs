/*
 * Checks Logger's log files and their purge, the entries BriviRix.GetExceptionLogEntries lists for
 * an error and its inner error, GarreRia's stored settings and NetUtil.IsItMe.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;
using Prirelix.BriviRix;
using Prirelix.ElriVioing;
using Prirelix.GarreRia;
using Xunit;

namespace Tests
{
	public class LogTests
	{
		/// <summary>
		/// The inner exception's message repeats the outer one, so both error blocks of one error
		/// can be told apart from other errors in the log.
		/// </summary>
		static BriviRix NewError(string strMessage)
		{
			BriviRixData data = new BriviRixData();
			data.SKU = "SKU-1";
			data.TransactionNumber = 7;
			return new BriviRix(data, strMessage, new InvalidOperationException("inner of " + strMessage));
		}

		/// <summary>The text of a log file that the logger may still be writing.</summary>
		static string ReadShared(string strFile)
		{
			// FileShare.ReadWrite lets this open a file the logger may still hold open for
			// writing.
			using (StreamReader reader = new StreamReader(new FileStream(strFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				return reader.ReadToEnd();
		}

		[Fact]
		public void LoggerWritesSystemInformationAndTheExceptionBlockAndPurgesOldFiles()
		{
			// Made before the logger starts; it keeps files of the last 5 days when DaysToKeep is not set.
			string strDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Prirelix", "Log");
			Directory.CreateDirectory(strDir);
			string strOld = Path.Combine(strDir, "old.log"), strRecent = Path.Combine(strDir, "recent.log");
			File.WriteAllText(strOld, "");
			File.WriteAllText(strRecent, "");
			// Six days back lies past the five kept; four days back lies within them.
			File.SetLastWriteTime(strOld, DateTime.Now.AddDays(-6));
			File.SetLastWriteTime(strRecent, DateTime.Now.AddDays(-4));

			// A new GUID makes the message unique, so the Single below finds only this run's file.
			string strMessage = "logged error " + Guid.NewGuid();
			Logger.Log(NewError(strMessage));
			// Errors logged in quick succession are all written before Stop.
			Logger.Log(NewError(strMessage + " again"));
			Logger.Log(NewError(strMessage + " once more"));
			// Waits up to 5000 ms for the last of the three to show in a file, rather than
			// assuming Log has written when it returns.
			Assert.True(SpinWait.SpinUntil(() => Directory.GetFiles(strDir, "*.log").Select(ReadShared).Any(t => t.Contains(strMessage + " once more")), 5000));
			Logger.Stop();

			Assert.False(File.Exists(strOld));
			Assert.True(File.Exists(strRecent));
			string strLog = Directory.GetFiles(strDir, "*.log").Select(File.ReadAllText).Single(t => t.Contains(strMessage));
			Assert.Contains("System information:", strLog);
			Assert.Contains("SKU: SKU-1", strLog);
			Assert.Contains("Error message: " + strMessage, strLog);
			Assert.Contains("Error message: inner of " + strMessage, strLog);
		}

		[Fact]
		public void ExceptionLogEntriesListMessageDataAndInnerError()
		{
			ArrayList entries = BriviRix.GetExceptionLogEntries(NewError("outer"));
			Assert.Contains("Exception Type:\tPrirelix.BriviRix.BriviRix", entries.Cast<string>());
			Assert.Contains("Error message:\touter", entries.Cast<string>());
			Assert.Contains("Transaction number:\t7", entries.Cast<string>());
			Assert.Contains("SKU:\tSKU-1", entries.Cast<string>());
			// No matrix SKU was set, so no line for it appears.
			Assert.DoesNotContain(entries.Cast<string>(), e => e.StartsWith("Matrix SKU"));
			Assert.Contains("Exception Type:\tSystem.InvalidOperationException", entries.Cast<string>());
			Assert.Contains("Error message:\tinner of outer", entries.Cast<string>());
		}

		[Fact]
		public void SettingsGiveBackAValueSetAndTheDefaultWhenAbsent()
		{
			GarreRia.SetValue("TestSetting", "kept");
			Assert.Equal("kept", GarreRia.GetValue("TestSetting", "TestSetting", "default"));
			Assert.Equal("default", GarreRia.GetValue("TestSetting", "Absent", "default"));
			// Without a default, an absent value gives null.
			Assert.Null(GarreRia.GetValue("TestSetting", "Absent"));

			// Without the root key the installer makes, saving fails instead of passing for stored.
			Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("SOFTWARE\\Prirelix");
			try
			{
				Assert.ThrowsAny<Exception>(() => GarreRia.SetValue("TestSetting", "lost"));
			}
			finally
			{
				// The key is made again even when the assertion fails, so later saves work.
				Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\Prirelix").Close();
			}
		}

		[Fact]
		public void NetUtilKnowsThisComputerByNameAndAddress()
		{
			ZenleRen.NetUtil net = new ZenleRen.NetUtil();
			string strName = System.Windows.Forms.SystemInformation.ComputerName;
			Assert.True(net.IsItMe(strName));
			Assert.True(net.IsItMe(System.Net.Dns.GetHostAddresses(strName)[0].ToString()));
			Assert.False(net.IsItMe("not-" + strName));
			Assert.False(net.IsItMe("203.0.113.77"));
		}
	}
}
