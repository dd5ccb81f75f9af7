/*
 * Checks the two search dialogs. The find box should raise StringSearch with single quotes
 * doubled, remember where it was placed, and offer the last term again. The field search bar
 * should embed itself in a host window and raise FieldSearch. The embedding check walks the X
 * window tree through libX11, so it needs an X display.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GaltaDex;
using Prirelix.BriviRix;
using Xunit;
using static Tests.Helpers;

namespace Tests
{
	public class SearchTests
	{
		[Fact]
		public void FindBoxRaisesStringSearchWithQuotesDoubledAndOffersTheLastTermAgain()
		{
			Search search = new Search();
			string strGot = null;
			search.StringSearch += s => strGot = s;
			search.ShowSearchBox();
			Form dlg = OpenForm("StringSearchDlg");
			TextBox txtWhat = Find<TextBox>(dlg, "_txtWhat");
			Button cmdOK = Find<Button>(dlg, "_cmdOK");

			// Text of only spaces leaves OK disabled.
			txtWhat.Text = "   ";
			Assert.False(cmdOK.Enabled);
			txtWhat.Text = "O'Neil";
			Assert.True(cmdOK.Enabled);
			cmdOK.PerformClick();
			Assert.Equal("O''Neil", strGot);
			dlg.Location = new Point(123, 45);
			search.HideSearchBox();
			// A new box reads the location kept in isolated storage when it is made.
			using (Form next = (Form)Activator.CreateInstance(dlg.GetType(), true))
				Assert.Equal(new Point(123, 45), next.Location);

			search.ShowSearchBox();
			Assert.Equal("O'Neil", Find<TextBox>(OpenForm("StringSearchDlg"), "_txtWhat").Text);
			search.HideSearchBox();
		}

		/// <summary>
		/// Native X11 calls used to read a window's parent chain.
		/// </summary>
		[DllImport("libX11.so.6")]
		static extern IntPtr XOpenDisplay(IntPtr name);
		[DllImport("libX11.so.6")]
		static extern int XQueryTree(IntPtr display, IntPtr w, out IntPtr root, out IntPtr parent, out IntPtr children, out int n);

		[Fact]
		public void FieldSearchBarIsEmbeddedInItsHostAndRaisesFieldSearch()
		{
			Form host = new Form();
			host.ClientSize = new Size(700, 300);
			host.Show();
			Search search = new Search();
			string strGot = null;
			search.FieldSearch += (f, v) => strGot = f + "=" + v;
			// Field names are joined with the search's Separator and placed 30 pixels down,
			// centred in the host.
			search.ShowFieldSearchBox("Name" + search.Separator + "SKU", host.Handle, 0, 30, EmbedPosition.Center);
			Form bar = OpenForm("FieldSearchDlg");

			// Under Mono a form's Handle is its whole X window, the width GetClientRect gives.
			Assert.Equal(new Point((host.Width - bar.Width) / 2, 30), bar.Location);
			IntPtr display = XOpenDisplay(IntPtr.Zero), w = bar.Handle, root, parent, children;
			int n;
			// Climbs the parent chain from the bar until it reaches the host or the root window.
			do
			{
				XQueryTree(display, w, out root, out parent, out children, out n);
				w = parent;
			} while (parent != host.Handle && parent != root);
			Assert.Equal(host.Handle, parent);

			// Selecting index 1 picks SKU, and typing then raises FieldSearch immediately.
			Find<ComboBox>(bar, "_cboFields").SelectedIndex = 1;
			Find<TextBox>(bar, "_txtWhat").Text = "O'Neil";
			Assert.Equal("SKU=O''Neil", strGot);
			search.SetSearch("Name", "Smith");
			Assert.Equal("Name=Smith", strGot);
			search.HideFieldSearchBox();
			host.Close();

			// An empty or null field list is refused with BriviRix.
			Assert.Throws<BriviRix>(() => search.ShowFieldSearchBox("", IntPtr.Zero, 0, 0, EmbedPosition.Left));
			Assert.Throws<BriviRix>(() => search.ShowFieldSearchBox(null, IntPtr.Zero, 0, 0, EmbedPosition.Left));
		}
	}
}
