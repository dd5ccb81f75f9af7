/*
 * A search dialog: each Find Next click or Enter press in the text box raises OKPressed with the
 * typed term, and Cancel closes the form. The last term is kept in a static field, so a later
 * instance shows it again when it loads. The window position is read from an XML file in isolated
 * storage during construction and written back on Closing. Any failure in either direction is
 * swallowed, so the form keeps its default position.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.IO.IsolatedStorage;
using System.Reflection;
using System.Xml.Serialization;
using Prirelix.UI.Util;

namespace GaltaDex
{
	/// <summary>
	/// Summary description for StringSearchDlg.
	/// </summary>
	internal class StringSearchDlg : System.Windows.Forms.Form
	{
    public event OKPressedEvt OKPressed;
    /// <summary>
    /// Static, so it is shared by every instance for the life of the process and outlives each
    /// dialog; it starts empty.
    /// </summary>
    private static string _strPrev = "";
    private StringSearchSettings _settings;

		private System.Windows.Forms.Label _lblWhatT;
		private System.Windows.Forms.TextBox _txtWhat;
		private System.Windows.Forms.Button _cmdOK;
		private System.Windows.Forms.Button _cmdCancel;
    private AxACTIVESKINLib.AxSkin _skn;
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.Container components = null;

		public StringSearchDlg()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			_txtWhat.GotFocus += new System.EventHandler(this._txtWhat_GotFocus);
      // Runs after InitializeComponent so the form exists, and before Show, so the stored Location
      // takes effect.
      RetrieveSettings();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
      System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(StringSearchDlg));
      this._lblWhatT = new System.Windows.Forms.Label();
      this._txtWhat = new System.Windows.Forms.TextBox();
      this._cmdOK = new System.Windows.Forms.Button();
      this._cmdCancel = new System.Windows.Forms.Button();
      this._skn = new AxACTIVESKINLib.AxSkin();
      ((System.ComponentModel.ISupportInitialize)(this._skn)).BeginInit();
      this.SuspendLayout();
      // 
      // _lblWhatT
      // 
      this._lblWhatT.Location = new System.Drawing.Point(16, 16);
      this._lblWhatT.Name = "_lblWhatT";
      this._lblWhatT.Size = new System.Drawing.Size(64, 23);
      this._lblWhatT.TabIndex = 0;
      this._lblWhatT.Text = "Fi&nd What:";
      // 
      // _txtWhat
      // 
      this._txtWhat.HideSelection = false;
      this._txtWhat.Location = new System.Drawing.Point(80, 16);
      this._txtWhat.Name = "_txtWhat";
      this._txtWhat.Size = new System.Drawing.Size(160, 20);
      this._txtWhat.TabIndex = 1;
      this._txtWhat.Text = "";
      this._txtWhat.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this._txtWhat_KeyPress);
      this._txtWhat.TextChanged += new System.EventHandler(this._txtWhat_TextChanged);
      // 
      // _cmdOK
      // 
      this._cmdOK.Location = new System.Drawing.Point(256, 16);
      this._cmdOK.Name = "_cmdOK";
      this._cmdOK.Size = new System.Drawing.Size(80, 32);
      this._cmdOK.TabIndex = 2;
      this._cmdOK.Text = "&Find Next";
      this._cmdOK.Click += new System.EventHandler(this._cmdOK_Click);
      // 
      // _cmdCancel
      // 
      this._cmdCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this._cmdCancel.Location = new System.Drawing.Point(256, 56);
      this._cmdCancel.Name = "_cmdCancel";
      this._cmdCancel.Size = new System.Drawing.Size(80, 32);
      this._cmdCancel.TabIndex = 3;
      this._cmdCancel.Text = "Cancel";
      this._cmdCancel.Click += new System.EventHandler(this._cmdCancel_Click);
      // 
      // _skn
      // 
      this._skn.Enabled = true;
      this._skn.Location = new System.Drawing.Point(24, 48);
      this._skn.Name = "_skn";
      this._skn.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("_skn.OcxState")));
      this._skn.Size = new System.Drawing.Size(32, 32);
      this._skn.TabIndex = 4;
      // 
      // StringSearchDlg
      // 
      this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
      this.CancelButton = this._cmdCancel;
      this.ClientSize = new System.Drawing.Size(352, 102);
      this.Controls.Add(this._skn);
      this.Controls.Add(this._cmdCancel);
      this.Controls.Add(this._cmdOK);
      this.Controls.Add(this._txtWhat);
      this.Controls.Add(this._lblWhatT);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "StringSearchDlg";
      this.ShowInTaskbar = false;
      this.Text = "Find";
      this.TopMost = true;
      this.Closing += new System.ComponentModel.CancelEventHandler(this.StringSearchDlg_Closing);
      this.Load += new System.EventHandler(this.StringSearchDlg_Load);
      ((System.ComponentModel.ISupportInitialize)(this._skn)).EndInit();
      this.ResumeLayout(false);

    }
		#endregion

    #region Event handlers

    private void StringSearchDlg_Load(object sender, System.EventArgs e)
    {
      SkinDotNet.ApplySkin(_skn, this);
      // This replaces whatever RetrieveSettings read; only the Location was needed from it, and
      // SaveSettings takes Location from the form again.
      _settings     = new StringSearchSettings();
      _txtWhat.Text = _strPrev;
      SetEnabled();
    }

		private void StringSearchDlg_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Closing fires for the Cancel button, the Escape key and the title-bar close alike,
			// so every path saves the position.
			SaveSettings();
		}
  
    private void _cmdCancel_Click(object sender, System.EventArgs e)
    {
      this.Close();
    }

    private void SetEnabled()
    {
      // Whitespace-only text counts as empty, so "   " leaves Find Next disabled.
      string strWhat    = _txtWhat.Text.Trim();
      _cmdOK.Enabled    = (strWhat.Length > 0);
    }

    private void _txtWhat_TextChanged(object sender, System.EventArgs e)
    {
      SetEnabled();
    }

    private void FireOKPressed()
    {
      // The check is repeated because Enter in the text box reaches here even while the button is
      // disabled.
      if( _txtWhat.Text.Trim().Length == 0 )
      {
        return;
      }
      // The untrimmed text is stored and sent to subscribers.
      _strPrev = _txtWhat.Text;
      try
      {
        // With no subscriber the event is null and the call throws; the catch swallows that along
        // with any exception a handler throws.
        OKPressed(_strPrev);
      }
      catch( System.Exception )
      {
      }
    }

    private void _cmdOK_Click(object sender, System.EventArgs e)
    {
      FireOKPressed();
    }
    #endregion

    private void _txtWhat_GotFocus(object sender, System.EventArgs e)
    {
      // Selecting everything once focus is gained lets new typing replace the previous term.
      if( _txtWhat.Focus() )
      {
        _txtWhat.SelectAll();
      }
    }

		// persistence functions
		private void RetrieveSettings()
		{
			try
			{ 
				IsolatedStorageFile isoFile   = GetIsoFile();
				string              strIsoFN  = GetIsoFileName();
				// FileMode.Open throws when no file exists yet, as on first use; the outer catch
				// then leaves the default position.
				IsolatedStorageFileStream isoStream = new IsolatedStorageFileStream( strIsoFN, 
																																						 FileMode.Open, 
																																						 FileAccess.Read, 
																																						 isoFile );
				XmlSerializer xmlFormat   = StringSearchSettings.GetXmlSerializer();
				try
				{
					_settings               = (StringSearchSettings)xmlFormat.Deserialize(isoStream);
				}
				finally
				{
					isoStream.Close();
				}
				if( _settings != null )
				{
          this.Location = _settings.Location;
				}
			}
			catch( System.Exception )
			{
			}
		}

		private void SaveSettings()
		{
			try
			{
				if( _settings == null )
				{
					_settings = new StringSearchSettings();
				}
        _settings.Location  = this.Location;
				IsolatedStorageFile isoFile   = GetIsoFile();
				string              strIsoFN  = GetIsoFileName();
				// FileMode.Create overwrites any earlier file, so only the latest position is
				// kept.
				IsolatedStorageFileStream isoStream = new IsolatedStorageFileStream( strIsoFN, 
																																						 FileMode.Create, 
																																						 FileAccess.Write, 
																																						 isoFile );
				XmlSerializer xmlFormat = StringSearchSettings.GetXmlSerializer();
				try
				{
					xmlFormat.Serialize(isoStream, _settings);
				}
				finally
				{
					isoStream.Close();
				}
			}
			catch( System.Exception )
			{
			}
		}

		private string GetIsoFileName()
		{
			Assembly assyThis = System.Reflection.Assembly.GetExecutingAssembly();
			AssemblyName assyName = assyThis.GetName();
			// For an assembly named Foo this gives "StringFoo.xml".
			string strReturn = "String" + assyName.Name + ".xml";
			return strReturn;
		}
		private IsolatedStorageFile GetIsoFile()
		{
			// User plus Assembly scope gives one store per user for each assembly identity.
			IsolatedStorageFile isoReturn = System.IO.IsolatedStorage.IsolatedStorageFile.GetStore( System.IO.IsolatedStorage.IsolatedStorageScope.User | 
																																					                    System.IO.IsolatedStorage.IsolatedStorageScope.Assembly, 
                                                                                                     null, 
                                                                                                     null );
			return isoReturn;
		}

    private void _txtWhat_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
    {
			// Enter submits the term without closing the dialog.
			if( e.KeyChar == (char)Keys.Enter )
			{
				FireOKPressed();
			}
    }
	}
}
