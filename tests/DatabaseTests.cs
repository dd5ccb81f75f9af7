/*
 * Runs the database layer against the configured server: the shared VelveVioion connection, its
 * choice among the configurations in DBConfig.xml, the server explorer dialog and the supplier
 * matrix lookups. Broken configurations are set up through WithDBConfig, which disconnects before
 * and after the edit so the action works on a new connection. The explorer's modal dialog is
 * driven by an action registered with OnDialogShown before Explore is called.
 */
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DBTools;
using Prirelix.BriviRix;
using Prirelix.DB.Connection;
using Prirelix.TorvoLix;
using Xunit;
using static Tests.Helpers;

namespace Tests
{
	public class DatabaseTests
	{
		/// <summary>
		/// Only the SAPassword value changes, so the configuration still parses and the server's
		/// refused login is what fails.
		/// </summary>
		static string WrongPassword(string strConfig)
		{
			return System.Text.RegularExpressions.Regex.Replace(strConfig, "SAPassword=\"[^\"]*\"", "SAPassword=\"wrong\"");
		}

		[Fact]
		public void ConnectionOpensOnTheConfiguredServerAndDisconnectClosesIt()
		{
			// Disconnecting first makes the next Connection a newly opened one, whatever earlier
			// tests left.
			VelveVioion.Disconnect();
			SqlConnection con = VelveVioion.Connection;
			Assert.Equal(ConnectionState.Open, con.State);
			Assert.Equal("localhost", con.DataSource);
			Assert.Equal("Checkout2k", con.Database);
			Assert.Same(con, VelveVioion.Connection);

			// Disconnect on a new ConnectionManager closes the same connection, so this state is
			// not held per instance.
			new ConnectionManager().Disconnect();
			Assert.Equal(ConnectionState.Closed, con.State);
			Assert.NotSame(con, VelveVioion.Connection);
		}

		[Fact]
		public void ConnectionFallsBackToTheDefaultConfigurationAndRefusesBadOnes()
		{
			WithDBConfig(c => c.Replace("Current=\"Local\"", "Current=\"Gone\""),
				() => Assert.Equal(ConnectionState.Open, VelveVioion.Connection.State));

			// With Current empty and Default naming no configuration, there is nothing to fall
			// back to.
			WithDBConfig(c => c.Replace("Current=\"Local\" Default=\"Local\"", "Current=\"\" Default=\"Gone\""), () =>
			{
				BriviRix ex = Assert.Throws<BriviRix>(() => VelveVioion.Connection);
				Assert.Equal("Cannot obtain database configuration", ex.InnerException.Message);
			});

			WithDBConfig(WrongPassword, () =>
			{
				BriviRix ex = Assert.Throws<BriviRix>(() => VelveVioion.Connection);
				Assert.Equal("Cannot open database connection", ex.Message);
				Assert.Contains("Login failed for user 'sa'", ex.InnerException.Message);
				// The connection that failed to open is not kept: the next call tries again.
				Assert.Throws<BriviRix>(() => VelveVioion.Connection);
			});
		}

		[Fact]
		public void ExplorerListsTheServersDrivesFoldersAndFilesAndReturnsTheChosenPath()
		{
			// The tree is expected to show this folder as tmp and then ExplorerTest under drive C.
			string strDir = "/tmp/ExplorerTest";
			Directory.CreateDirectory(Path.Combine(strDir, "Sub"));
			File.WriteAllText(Path.Combine(strDir, "backup.bak"), "");
			string strTitle = null, strStatus = null;
			bool bOKWithSpace = true;

			// Registered first, because Explore blocks in its modal dialog and the action runs
			// from that dialog's message loop.
			OnDialogShown(dlg =>
			{
				strTitle = dlg.Text;
				TreeView dir = Find<TreeView>(dlg, "_dir");
				TreeNode drive = dir.Nodes[0];
				Assert.Matches(@"^C:\\ \(\d+ MB free\)$", drive.Text);
				drive.Expand();
				TreeNode tmp = drive.Nodes.Cast<TreeNode>().Single(n => n.Text == "tmp");
				tmp.Expand();
				TreeNode test = tmp.Nodes.Cast<TreeNode>().Single(n => n.Text == "ExplorerTest");
				test.Expand();
				Assert.Equal(new[] { "Sub", "backup.bak" }, test.Nodes.Cast<TreeNode>().Select(n => n.Text));
				dir.SelectedNode = test.Nodes[1];
				TextBox file = Find<TextBox>(dlg, "_txtFile");
				Assert.Equal("backup.bak", file.Text);
				// A name with a space is typed only to read the OK button and status bar, and is
				// put back before OK is clicked.
				file.Text = "back up.bak";
				bOKWithSpace = Find<Button>(dlg, "_btnOK").Enabled;
				strStatus = Find<StatusBar>(dlg, "_sb").Text;
				file.Text = "backup.bak";
				Find<Button>(dlg, "_btnOK").PerformClick();
			}, "SQLServerExplorerDlg");
			string strPath = new SQLServerExplorer().Explore();

			Assert.Equal("localhost", strTitle);
			Assert.False(bOKWithSpace);
			Assert.Equal("Spaces are not allowed in the file name", strStatus);
			Assert.Matches(@"^C:[\\/]+tmp[\\/]ExplorerTest[\\/]backup\.bak$", strPath);

			// Cancelling gives an empty string, not null.
			OnDialogShown(dlg => Find<Button>(dlg, "_btnCancel").PerformClick(), "SQLServerExplorerDlg");
			Assert.Equal("", new SQLServerExplorer().Explore());
		}

		[Fact]
		public void MatrixLooksUpMinimumPartNumbersAndCostsByTier()
		{
			SqlCommand cmd = new SqlCommand("DELETE FROM SupplierMatrix WHERE SupID = @sup", VelveVioion.Connection);
			cmd.Parameters.AddWithValue("@sup", 9001);
			cmd.ExecuteNonQuery();
			cmd.CommandText = "INSERT INTO SupplierMatrix (SupID, SKU, MatrixSKU, Cost, MinOrder, PartNo, Priority) VALUES (@sup, @sku, '', @cost, @min, @part, 1)";
			cmd.Parameters.AddWithValue("@sku", "WIDGET");
			cmd.Parameters.Add("@cost", SqlDbType.Decimal);
			cmd.Parameters.Add("@min", SqlDbType.Int);
			cmd.Parameters.Add("@part", SqlDbType.NVarChar, 20);
			// Two tiers: minimum 50 at 1.50 with part B, and minimum 10 at 2.00 with part A.
			foreach (object[] tier in new[] { new object[] { 50, 1.50m, "B" }, new object[] { 10, 2.00m, "A" } })
			{
				cmd.Parameters["@min"].Value = tier[0];
				cmd.Parameters["@cost"].Value = tier[1];
				cmd.Parameters["@part"].Value = tier[2];
				cmd.ExecuteNonQuery();
			}

			SupplierItemMatrix matrix = new SupplierItemMatrix();
			// A load that failed while the server refused the login is tried again later.
			WithDBConfig(WrongPassword, () => Assert.Throws<BriviRix>(() => matrix.LookupMinimumQty(9001, "WIDGET", "")));
			Assert.Equal(10, matrix.LookupMinimumQty(9001, "WIDGET", ""));
			Assert.Equal("B", matrix.LookupPartNoByQty(9001, "WIDGET", "", 50));
			Assert.Equal("", matrix.LookupPartNoByQty(9001, "WIDGET", "", 20));
			// Cost comes from the highest tier the quantity reaches: 20 gives 2.00, 60 gives 1.50,
			// and 9, below both minimums, gives 0.
			Assert.Equal(2.00, matrix.LookupCostByQty(9001, "WIDGET", "", 20));
			Assert.Equal(1.50, matrix.LookupCostByQty(9001, "WIDGET", "", 60));
			Assert.Equal(0, matrix.LookupCostByQty(9001, "WIDGET", "", 9));
			Assert.Equal("B", matrix.LookupPartNo(9001, "WIDGET", "", 60, 0));
			// An item with no rows gives a minimum of 1, not 0.
			Assert.Equal(1, matrix.LookupMinimumQty(9001, "NO-SUCH-ITEM", ""));
		}
	}
}
