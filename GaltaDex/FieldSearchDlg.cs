/*
 * A borderless, topmost search bar that is embedded as a child window inside a host window, where
 * the user picks a field from a list and types a term. The constructor only stores its arguments.
 * Load fills the list, selects the first field, reparents the form and places it. Each change to
 * the term text raises SearchChanged with the field and the term. Changing the field clears the
 * term, and Prev, Next and Reset move through the list. On closing, the form's location is written
 * to a settings object shared by all instances.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Prirelix.UI.Util;

namespace GaltaDex
{
	/// <summary>
	/// Summary description for FieldSearchDlg.
	/// </summary>
	internal partial class FieldSearchDlg : System.Windows.Forms.Form
	{
    /// <summary>
    /// Raised with the selected field text and the term on each term change, including when a field
    /// change or Reset clears the term.
    /// </summary>
    public event SearchChangedEvt SearchChanged;

    /// <summary>
    /// Added to the combo in array order on Load, and index 0 is then selected.
    /// </summary>
    private string[]          _fields     = null;
    /// <summary>
    /// Used as the horizontal position only when _pos is none of Left, Center or Right.
    /// </summary>
    private int               _x          = 0;
    /// <summary>
    /// Always used as the top edge in the host's client coordinates.
    /// </summary>
    private int               _y          = 0;
    /// <summary>
    /// Handle of the host window that Load reparents the form into; its client width drives the
    /// horizontal placement.
    /// </summary>
    private IntPtr            _hParent;
    private EmbedPosition     _pos;
    /// <summary>
    /// Static, so all instances share it; it holds the location of the last dialog closed.
    /// </summary>
    private static FieldSearchSettings _settings;

		private System.Windows.Forms.ComboBox _cboFields;
		private System.Windows.Forms.Label    _lblFieldT;
		private System.Windows.Forms.Button _btnPrev;
		private System.Windows.Forms.Button _btnNext;
		private System.Windows.Forms.TextBox _txtWhat;
		private System.Windows.Forms.Label _lblWhatT;
		private System.Windows.Forms.Button _cmdCancel;
    private AxACTIVESKINLib.AxSkin _skn;
    /// <summary>
    /// Required designer variable.
    /// </summary>
		private System.ComponentModel.IContainer components;
    private System.Windows.Forms.ToolTip _tt;
		private System.Windows.Forms.Button _btnReset;

    #region Constructors

    /// <summary>
    /// List filling, reparenting and placement wait until Load, when the form's window handle
    /// exists.
    /// </summary>
    public FieldSearchDlg(string[] fields, 
                          IntPtr hParent, 
                          int x, int y, 
                          EmbedPosition pos)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			_txtWhat.GotFocus += new System.EventHandler(this._txtWhat_GotFocus);
      _fields  = fields;
      _hParent = hParent;
      _x       = x;
      _y       = y;
      _pos     = pos;
		}
		#endregion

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
      this.components = new System.ComponentModel.Container();
      System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FieldSearchDlg));
      this._cboFields = new System.Windows.Forms.ComboBox();
			this._lblFieldT = new System.Windows.Forms.Label();
			this._btnPrev = new System.Windows.Forms.Button();
			this._btnNext = new System.Windows.Forms.Button();
			this._txtWhat = new System.Windows.Forms.TextBox();
			this._lblWhatT = new System.Windows.Forms.Label();
			this._cmdCancel = new System.Windows.Forms.Button();
      this._skn = new AxACTIVESKINLib.AxSkin();
      this._tt = new System.Windows.Forms.ToolTip(this.components);
      this._btnReset = new System.Windows.Forms.Button();
      ((System.ComponentModel.ISupportInitialize)(this._skn)).BeginInit();
      this.SuspendLayout();
      // 
      // _cboFields
      // 
      this._cboFields.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this._cboFields.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
      this._cboFields.Location = new System.Drawing.Point(40, 3);
      this._cboFields.Name = "_cboFields";
      this._cboFields.Size = new System.Drawing.Size(176, 24);
      this._cboFields.TabIndex = 3;
      this._cboFields.SelectedIndexChanged += new System.EventHandler(this._cboFields_SelectedIndexChanged);
			// 
      // _lblFieldT
      // 
      this._lblFieldT.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
      this._lblFieldT.Location = new System.Drawing.Point(1, 6);
      this._lblFieldT.Name = "_lblFieldT";
			this._lblFieldT.Size = new System.Drawing.Size(40, 16);
			this._lblFieldT.TabIndex = 2;
			this._lblFieldT.Text = "&Field:";
			// 
			// _btnPrev
			// 
      this._btnPrev.Font = new System.Drawing.Font("Arial", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
      this._btnPrev.Location = new System.Drawing.Point(52, 36);
			this._btnPrev.Name = "_btnPrev";
			this._btnPrev.Size = new System.Drawing.Size(60, 40);
			this._btnPrev.TabIndex = 4;
			this._btnPrev.TabStop = false;
			this._btnPrev.Text = "<< Prev";
			this._btnPrev.Click += new System.EventHandler(this._btnPrev_Click);
			// 
			// _btnNext
			// 
      this._btnNext.Font = new System.Drawing.Font("Arial", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
      this._btnNext.Location = new System.Drawing.Point(128, 36);
			this._btnNext.Name = "_btnNext";
			this._btnNext.Size = new System.Drawing.Size(60, 40);
			this._btnNext.TabIndex = 5;
			this._btnNext.TabStop = false;
			this._btnNext.Text = "Next >>";
			this._btnNext.Click += new System.EventHandler(this._btnNext_Click);
			// 
			// _txtWhat
			// 
      this._txtWhat.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
      this._txtWhat.HideSelection = false;
      this._txtWhat.Location = new System.Drawing.Point(293, 3);
      this._txtWhat.Name = "_txtWhat";
      this._txtWhat.Size = new System.Drawing.Size(160, 22);
      this._txtWhat.TabIndex = 1;
      this._txtWhat.Text = "";
      this._txtWhat.TextChanged += new System.EventHandler(this._txtWhat_TextChanged);
			// 
			// _lblWhatT
			// 
      this._lblWhatT.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
      this._lblWhatT.Location = new System.Drawing.Point(223, 6);
      this._lblWhatT.Name = "_lblWhatT";
			this._lblWhatT.Size = new System.Drawing.Size(71, 23);
			this._lblWhatT.TabIndex = 0;
			this._lblWhatT.Text = "Fi&nd What:";
			// 
			// _cmdCancel
			// 
			this._cmdCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this._cmdCancel.Location = new System.Drawing.Point(379, 43);
			this._cmdCancel.Name = "_cmdCancel";
			this._cmdCancel.Size = new System.Drawing.Size(80, 32);
			this._cmdCancel.TabIndex = 6;
			this._cmdCancel.TabStop = false;
			this._cmdCancel.Text = "Cancel";
			this._cmdCancel.Visible = false;
			this._cmdCancel.Click += new System.EventHandler(this._cmdCancel_Click);
			// 
			// _skn
			// 
			this._skn.Enabled = true;
			this._skn.Location = new System.Drawing.Point(243, 41);
			this._skn.Name = "_skn";
			this._skn.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("_skn.OcxState")));
			this._skn.Size = new System.Drawing.Size(32, 32);
			this._skn.TabIndex = 7;
      // 
      // _btnReset
      // 
      this._btnReset.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this._btnReset.Location = new System.Drawing.Point(373, 42);
      this._btnReset.Name = "_btnReset";
      this._btnReset.Size = new System.Drawing.Size(80, 32);
      this._btnReset.TabIndex = 8;
      this._btnReset.TabStop = false;
      this._btnReset.Text = "Reset";
      this._btnReset.Click += new System.EventHandler(this._btnReset_Click);
      // 
      // FieldSearchDlg
      // 
      this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
      this.BackColor = System.Drawing.SystemColors.Window;
      this.ClientSize = new System.Drawing.Size(464, 77);
      this.ControlBox = false;
      this.Controls.Add(this._btnReset);
      this.Controls.Add(this._skn);
      this.Controls.Add(this._cmdCancel);
      this.Controls.Add(this._txtWhat);
      this.Controls.Add(this._lblWhatT);
      this.Controls.Add(this._btnNext);
      this.Controls.Add(this._btnPrev);
      this.Controls.Add(this._lblFieldT);
      this.Controls.Add(this._cboFields);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "FieldSearchDlg";
      this.ShowInTaskbar = false;
      this.TopMost = true;
      this.Closing += new System.ComponentModel.CancelEventHandler(this.FieldSearchDlg_Closing);
      this.Load += new System.EventHandler(this.FieldSearchDlg_Load);
      ((System.ComponentModel.ISupportInitialize)(this._skn)).EndInit();
      this.ResumeLayout(false);

    }
		#endregion

    #region Event handlers
    /// <summary>
    /// Lists the fields, then embeds the box in the host window at _y, with x given by _pos from
    /// the parent's client width.
    /// </summary>
    private unsafe void FieldSearchDlg_Load(object sender, System.EventArgs e)
    {
      SkinDotNet.ApplySkin(_skn, this);
      _cboFields.Items.AddRange(_fields);
      _cboFields.SelectedIndex  = 0;
      SetEnabled();

      // After SetParent the form is a child of the host, so Location is read in the host's client
      // coordinates.
      WinApi.SetParent(this.Handle, _hParent);
      WinApi.Rect rc;
      WinApi.GetClientRect(_hParent, &rc);
      int nWidth  = rc.right - rc.left;
      int x       = _x;
      // Example: a host client width of 800 and a form width of 464 give x = 168 for Center and x
      // = 336 for Right.
      switch( _pos )
      {
        case EmbedPosition.Left:    x = 0;                        break;
        case EmbedPosition.Center:  x = (nWidth - Width) / 2;     break;
        case EmbedPosition.Right:   x = nWidth - Width;           break;
      }
      this.Location = new Point(x, _y);
    }

		private void FieldSearchDlg_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if( _settings == null )
			{
				// Created on the first close. Later closes from any instance overwrite the same
				// object.
				_settings = new FieldSearchSettings();
			}
      _settings.Location  = this.Location;
		}

    private void _cmdCancel_Click(object sender, System.EventArgs e)
    {
      this.Close();
    }

    private void _txtWhat_TextChanged(object sender, System.EventArgs e)
    {
      FireSearchChanged();
      Focus();
    }

    private void FireSearchChanged()
    {
      try
      {
        // Handler exceptions are discarded so typing carries on.
        SearchChanged(_cboFields.Text, _txtWhat.Text);
      }
      catch( System.Exception )
      {
      }
    }
    #endregion

    private void _txtWhat_GotFocus(object sender, System.EventArgs e)
    {
    }

    /// <summary>
    /// Clearing the text raises TextChanged, so subscribers get the new field with an empty term.
    /// If the text was already empty, nothing is raised.
    /// </summary>
    private void _cboFields_SelectedIndexChanged(object sender, System.EventArgs e)
    {
      _txtWhat.Text = "";
      _txtWhat.Focus();
      SetEnabled();
    }

    private void SetEnabled()
    {
      // With no fields, navigation and text entry are disabled, so no index is ever stepped on an
      // empty list.
      if( _cboFields.Items.Count == 0 )
      {
        _btnPrev.Enabled    = false;
        _btnNext.Enabled    = false;
        _txtWhat.Enabled    = false;
        return;
      }
      _txtWhat.Enabled      = true;
      // With 3 fields at index 2, Prev is enabled and Next disabled. With nothing selected (-1),
      // only Next is enabled.
      _btnPrev.Enabled      = _cboFields.SelectedIndex > 0;
      _btnNext.Enabled      = _cboFields.SelectedIndex < (_cboFields.Items.Count - 1);
    }

    private void _btnPrev_Click(object sender, System.EventArgs e)
    {
      // Changing SelectedIndex raises SelectedIndexChanged, which clears the term. SetEnabled
      // keeps Prev disabled at index 0 and Next disabled at the last index, so the index stays in
      // range.
      _cboFields.SelectedIndex = _cboFields.SelectedIndex - 1;
      _txtWhat.Focus();
      SetEnabled();
    }

    private void _btnNext_Click(object sender, System.EventArgs e)
    {
      // Mirrors Prev. SetEnabled keeps Next disabled at the last index, so the index cannot pass
      // the end.
      _cboFields.SelectedIndex = _cboFields.SelectedIndex + 1;
      _txtWhat.Focus();
      SetEnabled();
    }

		private void _btnReset_Click(object sender, System.EventArgs e)
		{
			// Index 0 on an empty field list throws.
			_cboFields.SelectedIndex  = 0;
			// Cleared explicitly because selecting index 0 when it is already selected raises no
			// SelectedIndexChanged.
			_txtWhat.Text             = "";
		}

    public void SetSearch(string strField, string strValue)
    {
      // Matches a whole item text, not case-sensitive, and returns -1 when no item matches.
      int iFieldIndex = _cboFields.FindStringExact(strField);
      // An unknown field name falls back to the first field.
      if( iFieldIndex < 0 )
      {
        iFieldIndex = 0;
      }
      // The field is selected before the text is set, since selecting clears the text. Setting the
      // text then raises SearchChanged with both values.
      _cboFields.SelectedIndex  = iFieldIndex;
      // With an empty strValue no second SearchChanged is raised, because selecting the field has
      // already emptied the text.
      _txtWhat.Text             = strValue;
    }
	}
}
