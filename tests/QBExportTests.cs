/*
 * Runs a full export of store 1 against a freshly seeded database and a company XML file, then
 * checks what was written. Seed truncates and refills the tables. StartQuickBooks deletes the
 * company file and puts its path in the environment variable the session manager reads. Export
 * then drives the export while a timer answers each prompt in the progress form, and the tests
 * read back the company XML, the error report and the database. Each test calls Seed and
 * StartQuickBooks before Export, so every run starts from empty tables and no company file.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Xsl;
using Prirelix.DB.Connection;
using QBInterface;
using Xunit;
using static Tests.Helpers;

namespace Tests
{
	public class QBExportTests
	{
		/// <summary>
		/// Customer name the first test expects the export to create in the company file.
		/// </summary>
		const string Default = "Checkout Pro Default Customer";
		/// <summary>
		/// Fixed path in the temp folder: StartQuickBooks deletes it before each run and Company
		/// reloads it afterwards.
		/// </summary>
		readonly string _strCompanyFile = Path.Combine(Path.GetTempPath(), "QBExportTest.xml");

		static object Scalar(string strSql, params object[] values)
		{
			SqlCommand cmd = new SqlCommand(strSql, VelveVioion.Connection);
			for (int i = 0; i < values.Length; i++)
				cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
			return cmd.ExecuteScalar();
		}

		static void Insert(string strTable, string strColumns, params object[][] rows)
		{
			foreach (object[] row in rows)
				Scalar("INSERT INTO " + strTable + " (" + strColumns + ") VALUES (" + string.Join(", ", row.Select((v, i) => "@p" + i)) + ")", row);
		}

		/// <summary>Store 1 with a tax, a supplier, a customer, two items with ledger rows, and the given transactions.</summary>
		static void Seed(object[][] transactions, object[][] taxes, object[][] tenders)
		{
			Scalar("TRUNCATE TaxDef, Supplier, Customer, Item, InventoryLedger, Transactions, TransactionTax, TransactionTender");
			// Cleared so a test can tell whether an export set it; the cancel test checks that it
			// is still NULL.
			Scalar("UPDATE Store SET LastQBSync = NULL WHERE StoreID = @p0", 1);
			Insert("TaxDef", "Description", new object[] { "State Tax" });
			Insert("Supplier", "SupID, Supplier, City", new object[] { 1, "Acme Supply", "Springfield" });
			Insert("Customer", "ID, StoreID, FirstName, LastName, Balance", new object[] { 1, 1, "John", "Smith", 12.5m });
			Insert("Item", "SKU, MatrixSKU, Name", new object[] { "WIDGET", "", "Widget" }, new object[] { "GADGET", "RED", "Gadget red" });
			// Widget gets 10 units worth 50 plus 5 worth 25, so the company file should show 15 on
			// hand worth 75. The three ledger rows should become three inventory adjustments.
			Insert("InventoryLedger", "PostDate, SKU, MatrixSKU, Qty, Cost_ext, Type",
				new object[] { new DateTime(2026, 12, 1, 9, 0, 0), "WIDGET", "", 10, 50m, "Beginning Balance" },
				new object[] { new DateTime(2026, 12, 2, 10, 0, 0, 45), "WIDGET", "", 5, 25m, "PO" },
				new object[] { new DateTime(2026, 12, 3, 11, 0, 0), "GADGET", "RED", -1, -3m, "Sale" });
			// Transaction rows follow this column order; Seed's callers pass the CustomerID as
			// null for walk-in transactions.
			Insert("Transactions", "TransactionNumber, StoreID, Kind, Type, CustomerID, NonGVTotal, GVTotal, LAPayment, Payment, Total, LayawayTransID, Note", transactions);
			Insert("TransactionTax", "TransactionNumber, TaxDesc, TaxAmount", taxes);
			Insert("TransactionTender", "TransactionNumber, PaymentMethodID, Amount", tenders);
		}

		static void Press(LinkLabel link)
		{
			// OnLinkClicked is protected, so it is called through reflection with the label's
			// first link to run its LinkClicked handlers as a click would.
			typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
		}

		/// <summary>
		/// Exports store 1 as a user would: Next at each prompt (Cancel at the first one when
		/// bCancel), OK at the last message and No when asked to view errors. Gives the prompts
		/// and the step statuses shown.
		/// </summary>
		static void Export(List<string> prompts, List<string> statuses, bool bCancel = false)
		{
			// A Windows Forms timer ticks on the UI thread only while messages are pumped, so it
			// can act on the progress form while Export(1) is still running.
			Timer timer = new Timer();
			timer.Interval = 50;
			timer.Tick += delegate
			{
				// The form is found by its type name because this file does not reference the
				// form's type.
				Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name == "QBExportProgress");
				if (f == null)
					return;
				Label status = Find<Label>(f, "_lblStatus");
				// The Tag marks a label that already has the handler, so each status is recorded
				// once and not once per 50 ms tick.
				if ((string)status.Tag != "watched")
				{
					status.Tag = "watched";
					status.TextChanged += (s, e) => statuses.Add(status.Text);
				}
				TextBox msg = Find<TextBox>(f, "_txtMsg");
				LinkLabel act = Find<LinkLabel>(f, "_llAct"), cancel = Find<LinkLabel>(f, "_llCancel");
				// Waits while no message is shown or Cancel is disabled, and skips a prompt that
				// was already answered so one prompt is not pressed twice.
				if (!msg.Visible || !cancel.Enabled || prompts.LastOrDefault() == msg.Text)
					return;
				prompts.Add(msg.Text);
				// Presses the action link (Next or OK) unless cancelling, the link is hidden, or
				// the message offers to view errors; in those cases Cancel gives the No answer.
				Press(act.Visible && !bCancel && !msg.Text.Contains("view them") ? act : cancel);
			};
			timer.Start();
			try
			{
				new QBExport().Export(1);
			}
			finally
			{
				// Disposed so the timer stops ticking after this export returns.
				timer.Dispose();
			}
		}

		XmlDocument Company()
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(_strCompanyFile);
			return doc;
		}

		static decimal Sum(XmlNode je, string strSide)
		{
			// Sums the Amount attribute of the entry's Debit or Credit children, parsed with the
			// invariant culture so a "." decimal separator works under any locale.
			return je.SelectNodes(strSide).Cast<XmlElement>().Sum(l => decimal.Parse(l.GetAttribute("Amount"), System.Globalization.CultureInfo.InvariantCulture));
		}

		void StartQuickBooks()
		{
			File.Delete(_strCompanyFile);
			// Points the session manager at the test's company file; the last test clears this
			// variable to simulate a session manager that is not running.
			Environment.SetEnvironmentVariable(QBFC2Lib.QBSessionManager.CompanyFileVariable, _strCompanyFile);
		}

		[Fact]
		public void ExportPostsBalancedEntriesForEveryKindOfTransactionAndMarksThem()
		{
			// One transaction of each of eleven kinds, so the export should post eleven journal
			// entries. Each tender row is a transaction number, payment method and amount; sale
			// 101's tenders of 50 and 77 make 127, its 107 non-GV plus 20 GV total.
			Seed(new[]
			{
				new object[] { 101, 1, "Sale", 1, 1, 107m, 20m, 0m, 0m, 0m, 0, "" },
				new object[] { 102, 1, "Layaway", 6, 1, 107m, 0m, 30m, 0m, 0m, 0, "" },
				new object[] { 103, 1, "LAPayment", 6, 1, 0m, 0m, 40m, 0m, 0m, 102, "" },
				new object[] { 104, 1, "LAPickup", 1, 1, 0m, 0m, 37m, 0m, 107m, 102, "" },
				new object[] { 105, 1, "LACancel", 7, null, 50m, 0m, 20m, 0m, 0m, 99, "" },
				new object[] { 106, 1, "Return", 4, null, -53.5m, -10m, 0m, 0m, 0m, 0, "" },
				new object[] { 107, 1, "Exchange", 12, null, 10.7m, 0m, 0m, 0m, 0m, 0, "" },
				new object[] { 108, 1, "SCPayment", 8, 1, 0m, 0m, 0m, 40m, 0m, 0, "" },
				new object[] { 109, 1, "SCAdjustment", 9, 1, 0m, 0m, 0m, 0m, 5m, 0, "Goodwill" },
				new object[] { 110, 1, "Payout", 1, null, 0m, 0m, 0m, 0m, 12.5m, 0, "Window cleaning" },
				new object[] { 111, 1, "GVExpiration", 1, null, 0m, 0m, 0m, 0m, 20m, 0, "" },
			},
			new[] { new object[] { 101, "State Tax", 7m }, new object[] { 104, "State Tax", 7m }, new object[] { 106, "State Tax", -3.5m }, new object[] { 107, "State Tax", 0.7m } },
			new[]
			{
				new object[] { 101, 2, 50m }, new object[] { 101, 1, 77m }, new object[] { 102, 2, 10m }, new object[] { 102, 1, 20m },
				new object[] { 103, 1, 40m }, new object[] { 104, 1, 37m }, new object[] { 105, 1, -20m }, new object[] { 106, 2, -20m },
				new object[] { 106, 1, -43.5m }, new object[] { 107, 1, 10.7m }, new object[] { 108, 2, 15m }, new object[] { 108, 1, 25m },
			});
			StartQuickBooks();
			List<string> prompts = new List<string>(), statuses = new List<string>();
			Export(prompts, statuses);

			Assert.StartsWith("Preparing to export data", prompts[0]);
			Assert.Equal("QuickBooks export completed successfuly.", prompts.Last());
			// Exactly one entry per step, which depends on the single TextChanged handler per
			// form.
			Assert.Equal(Enumerable.Range(1, 17).Select(i => "Step " + i + " of 17"), statuses);
			XmlDocument company = Company();
			XmlNodeList entries = company.SelectNodes("/Company/JournalEntry");
			Assert.Equal(11, entries.Count);
			Assert.All(entries.Cast<XmlNode>(), je => Assert.Equal(Sum(je, "Debit"), Sum(je, "Credit")));
			// The pick-up's debits come to 144, the transaction's Total of 107 plus its LAPayment
			// of 37.
			Assert.Equal(144m, Sum(company.SelectSingleNode("/Company/JournalEntry[Credit/@Memo='#104 - Layaway Pick-Up #102']"), "Debit"));
			Assert.NotNull(company.SelectSingleNode("/Company/Customer[@Name='" + Default + "']"));
			Assert.NotNull(company.SelectSingleNode("/Company/Account[@Name='State Tax Payable']"));
			Assert.NotNull(company.SelectSingleNode("/Company/ItemOtherCharge[@Name='State Tax'][@Account='State Tax Payable']"));
			XmlElement widget = (XmlElement)company.SelectSingleNode("/Company/ItemInventory[@Name='Widget']");
			Assert.Equal("15", widget.GetAttribute("QuantityOnHand"));
			Assert.Equal("75", widget.GetAttribute("TotalValue"));
			Assert.Equal(3, company.SelectNodes("/Company/InventoryAdjustment").Count);

			Assert.Equal(0L, Scalar("SELECT count(*) FROM Transactions WHERE NOT QBExported"));
			Assert.Equal(0L, Scalar("SELECT count(*) FROM InventoryLedger WHERE NOT QBExported"));
			// List IDs assigned in the company file are written back to the item, supplier and
			// customer rows.
			Assert.Equal(widget.GetAttribute("ListID"), Scalar("SELECT QBListID FROM Item WHERE SKU = @p0", "WIDGET"));
			Assert.Equal(company.SelectSingleNode("/Company/Vendor/@ListID").Value, Scalar("SELECT QBListID FROM Supplier WHERE SupID = @p0", 1));
			Assert.Equal(company.SelectSingleNode("/Company/Customer[@FirstName='John']/@ListID").Value, Scalar("SELECT QBListID FROM Customer WHERE ID = @p0", 1));

			// The second export finds everything in QuickBooks already and posts nothing new.
			Export(prompts, statuses);
			Assert.Equal(11, Company().SelectNodes("/Company/JournalEntry").Count);
			Assert.Equal(2, Company().SelectNodes("/Company/ItemInventory").Count);
		}

		[Fact]
		public void RefusedEntryIsReportedInQBErrorXmlAndLeftUnmarked()
		{
			// Tender 9 has no accounts in the mapping, so the sale's entry does not balance.
			Seed(new[] { new object[] { 201, 1, "Sale", 1, null, 10m, 0m, 0m, 0m, 0m, 0, "" } },
				new object[0][], new[] { new object[] { 201, 9, 4m }, new object[] { 201, 1, 6m } });
			StartQuickBooks();
			List<string> prompts = new List<string>();
			Export(prompts, new List<string>());

			// With errors present the last prompt offers to view them, and Export answers No.
			Assert.Contains("Would you like to view them?", prompts.Last());
			Assert.Equal(false, Scalar("SELECT QBExported FROM Transactions WHERE TransactionNumber = @p0", 201));
			XmlDocument report = new XmlDocument();
			// The error report is written under the user's Personal folder.
			report.Load(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "QBError.xml"));
			// The error data flags its kind (7, the sales step) on the error's parent step.
			XmlElement error = (XmlElement)report.SelectSingleNode("/QBErrors/QBStep[@StepName='Processing Sales and Layaways'][@Type='7']/QBError");
			Assert.Equal("201", error["TransactionNumber"].InnerText);
			Assert.Equal("ProcessSingleTransaction", error["Function"].InnerText);
			// A non-zero code shows that a real refusal was recorded.
			Assert.NotEqual("0", error["ErrorCode"].InnerText);

			string strStyle = report.SelectSingleNode("processing-instruction('xml-stylesheet')").Value;
			XslCompiledTransform view = new XslCompiledTransform();
			// Takes everything after href=" and trims the closing quote, so for type="text/xsl"
			// href="v.xsl" it loads v.xsl.
			view.Load(strStyle.Substring(strStyle.IndexOf("href=\"") + 6).TrimEnd('"'));
			StringWriter html = new StringWriter();
			view.Transform(report, null, html);
			// Rendering the report with its own stylesheet shows the refused transaction.
			Assert.Contains("Transaction #201", html.ToString());
		}

		[Fact]
		public void ExportEndsAtCancelAndWhenQuickBooksIsNotRunning()
		{
			Seed(new object[0][], new object[0][], new object[0][]);
			StartQuickBooks();
			List<string> prompts = new List<string>();
			// Cancel is pressed at the first prompt, so only one prompt is seen.
			Export(prompts, new List<string>(), true);
			Assert.Single(prompts);
			// After a cancel no company file is written and the store's sync time stays unset.
			Assert.False(File.Exists(_strCompanyFile));
			Assert.Equal(DBNull.Value, Scalar("SELECT LastQBSync FROM Store WHERE StoreID = @p0", 1));

			// With the variable cleared, the export reports that the session cannot be opened.
			Environment.SetEnvironmentVariable(QBFC2Lib.QBSessionManager.CompanyFileVariable, null);
			prompts.Clear();
			Export(prompts, new List<string>());
			Assert.StartsWith("QuickBooks is currently not running.", prompts.Last());
			Assert.Equal(DBNull.Value, Scalar("SELECT LastQBSync FROM Store WHERE StoreID = @p0", 1));
		}
	}
}
