// The example host: does the part of the program that loads these parts, one command per job.
using System;
using System.Windows.Forms;
using Prirelix.BriviRix;
using Prirelix.ElriVioing;

namespace Host
{
	static class Program
	{
		/// <summary>
		/// Windows Forms, used by the search command, needs the main thread to be a single-threaded
		/// apartment.
		/// </summary>
		[STAThread]
		static int Main(string[] args)
		{
			try
			{
				// The first argument picks the job; with no arguments the empty string falls to
				// the usage text and exit code 2. Missing or non-numeric later arguments throw
				// exceptions that are not BriviRix, so they leave Main uncaught once the finally
				// block has run.
				switch (args.Length > 0 ? args[0] : "")
				{
					case "search": Search(); break;
					case "explore":
						// The chosen path is printed before the connection is dropped.
						Console.WriteLine("Chosen path: \"" + new DBTools.SQLServerExplorer().Explore() + "\"");
						new DBTools.ConnectionManager().Disconnect();
						break;
					case "matrix":
						Matrix(int.Parse(args[1]), args[2], args[3], int.Parse(args[4]));
						break;
					case "log":
						BriviRixData data = new BriviRixData();
						data.SKU = "HOST";
						// Builds a BriviRix whose data carries the SKU "HOST" and whose inner
						// exception names the given text, then logs it and prints its log entries.
						BriviRix ex = new BriviRix(data, args[1], new InvalidOperationException("Inner error of " + args[1]));
						Logger.Log(ex);
						foreach (object entry in BriviRix.GetExceptionLogEntries(ex))
							Console.WriteLine(entry);
						break;
					case "setting":
						Prirelix.GarreRia.GarreRia.SetValue(args[1], args[2]);
						// Reads the key back after setting it, so the printed value shows what the
						// store now holds, or "(absent)".
						Console.WriteLine(args[1] + " = " + Prirelix.GarreRia.GarreRia.GetValue(args[1], args[1], "(absent)"));
						break;
					case "netutil":
						ZenleRen.NetUtil net = new ZenleRen.NetUtil();
						Console.WriteLine("IsNetworked: " + net.IsNetworked() + ", IsItMe(" + args[1] + "): " + net.IsItMe(args[1]));
						break;
					case "export":
						new QBInterface.QBExport().Export(int.Parse(args[1]));
						Console.WriteLine("Export finished");
						break;
					default:
						Console.WriteLine("usage: Host search | explore | matrix SUPID SKU MATRIXSKU QTY | log TEXT | setting KEY VALUE | netutil NAME-OR-IP | export STOREID");
						return 2;
				}
				return 0;
			}
			catch (BriviRix ex)
			{
				// A BriviRix thrown by any job is printed entry by entry to standard error and
				// gives exit code 1.
				foreach (object entry in BriviRix.GetExceptionLogEntries(ex))
					Console.Error.WriteLine(entry);
				return 1;
			}
			finally
			{
				// Stops the logger on every way out of Main, including exceptions that are not
				// caught.
				Logger.Stop();
			}
		}

		/// <summary>A host window with the Find box and the field search bar embedded in it.</summary>
		static void Search()
		{
			Form host = new Form();
			host.Text = "Host window";
			host.ClientSize = new System.Drawing.Size(700, 300);
			GaltaDex.Search search = new GaltaDex.Search();
			search.StringSearch += s => Console.WriteLine("StringSearch: " + s);
			search.FieldSearch += (f, v) => Console.WriteLine("FieldSearch: " + f + " = " + v);
			// The boxes are embedded from the Shown handler, once the host window is on screen.
			host.Shown += delegate
			{
				// The field names are joined with the search's own Separator.
				search.ShowFieldSearchBox(string.Join(search.Separator, "Name", "SKU", "Supplier"), host.Handle, 0, 200, GaltaDex.EmbedPosition.Center);
				search.ShowSearchBox();
			};
			// Blocks until the host window is closed.
			Application.Run(host);
		}

		static void Matrix(int nSupID, string strSKU, string strMatrixSKU, int nQty)
		{
			Prirelix.TorvoLix.SupplierItemMatrix matrix = new Prirelix.TorvoLix.SupplierItemMatrix();
			Console.WriteLine("Minimum qty: " + matrix.LookupMinimumQty(nSupID, strSKU, strMatrixSKU));
			Console.WriteLine("Part no by qty " + nQty + ": \"" + matrix.LookupPartNoByQty(nSupID, strSKU, strMatrixSKU, nQty) + "\"");
			Console.WriteLine("Cost for " + nQty + ": " + matrix.LookupCostByQty(nSupID, strSKU, strMatrixSKU, nQty).ToString("0.00"));
			Console.WriteLine("Part no for " + nQty + ": \"" + matrix.LookupPartNo(nSupID, strSKU, strMatrixSKU, nQty, 0) + "\"");
		}
	}
}
