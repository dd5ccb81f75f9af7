/*
 * A progress dialog for an export that runs on the caller's thread: the caller pushes stage text,
 * status text and two progress bars into it, and polls it for the user's choices. InitProgressPB
 * records a start time, and each later SetProgressPB uses that time to estimate the time
 * remaining. ShowYesNoQuestion and ShowSingleButtonMessage relabel the two links and reveal the
 * message box. The click handlers only set flags, which the caller reads through IsAct and
 * IsCancel after a setter's DoEvents has let the clicks through.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO;


namespace QBInterface
{
	/// <summary>
	/// Modal progress window run on the same thread as the export; each setter calls
	/// Application.DoEvents so the form repaints and link clicks are handled between work steps.
	/// </summary>
	internal class QBExportProgress : System.Windows.Forms.Form
	{
		/// <summary>
		/// Set by the action link's click handler and cleared by IsAct when it is read.
		/// </summary>
		private bool _bAct = false;
		/// <summary>
		/// Set by the cancel link and never cleared in this class, so once set IsCancel stays true
		/// for the life of the form.
		/// </summary>
		private bool _bCancel = false;
		/// <summary>
		/// TickCount in milliseconds at the last InitProgressPB; the base for the remaining-time
		/// estimate.
		/// </summary>
		private int _nStartingPoint;
		private System.Windows.Forms.Label _lblStatus;
		private System.Windows.Forms.ProgressBar _pbStep;
		private System.Windows.Forms.ProgressBar _pbProgress;
		private System.Windows.Forms.Label _lblWorkStage;
		private System.Windows.Forms.LinkLabel _llAct;
		private System.Windows.Forms.TextBox _txtMsg;
		private System.Windows.Forms.LinkLabel _llCancel;
		/// <summary>
		/// Configured in InitializeComponent to pick .qbw company files; nothing in this class
		/// shows it.
		/// </summary>
		public  System.Windows.Forms.OpenFileDialog _dlgQBFile;
        private System.Windows.Forms.Label _lblCountDown;
		private System.ComponentModel.Container components = null;

		public QBExportProgress()
		{
			InitializeComponent();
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
			base.Dispose(disposing);
		}

		#region Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this._lblStatus = new System.Windows.Forms.Label();
            this._pbStep = new System.Windows.Forms.ProgressBar();
            this._pbProgress = new System.Windows.Forms.ProgressBar();
            this._lblWorkStage = new System.Windows.Forms.Label();
            this._llAct = new System.Windows.Forms.LinkLabel();
            this._txtMsg = new System.Windows.Forms.TextBox();
            this._llCancel = new System.Windows.Forms.LinkLabel();
            this._dlgQBFile = new System.Windows.Forms.OpenFileDialog();
            this._lblCountDown = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // _lblStatus
            // 
            this._lblStatus.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._lblStatus.Location = new System.Drawing.Point(8, 46);
            this._lblStatus.Name = "_lblStatus";
            this._lblStatus.Size = new System.Drawing.Size(372, 16);
            this._lblStatus.TabIndex = 0;
            this._lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // _pbStep
            // 
            this._pbStep.Location = new System.Drawing.Point(8, 72);
            this._pbStep.Name = "_pbStep";
            this._pbStep.Size = new System.Drawing.Size(372, 23);
            this._pbStep.TabIndex = 1;
            // 
            // _pbProgress
            // 
            this._pbProgress.Location = new System.Drawing.Point(8, 112);
            this._pbProgress.Name = "_pbProgress";
            this._pbProgress.Size = new System.Drawing.Size(372, 23);
            this._pbProgress.TabIndex = 2;
            // 
            // _lblWorkStage
            // 
            this._lblWorkStage.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._lblWorkStage.Location = new System.Drawing.Point(6, 11);
            this._lblWorkStage.Name = "_lblWorkStage";
            this._lblWorkStage.Size = new System.Drawing.Size(380, 16);
            this._lblWorkStage.TabIndex = 3;
            // 
            // _llAct
            // 
            this._llAct.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._llAct.Location = new System.Drawing.Point(232, 175);
            this._llAct.Name = "_llAct";
            this._llAct.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this._llAct.Size = new System.Drawing.Size(56, 23);
            this._llAct.TabIndex = 4;
            this._llAct.TabStop = true;
            this._llAct.Text = "Next";
            this._llAct.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this._llAct_LinkClicked);
            // 
            // _txtMsg
            // 
            this._txtMsg.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._txtMsg.Location = new System.Drawing.Point(4, 36);
            this._txtMsg.Multiline = true;
            this._txtMsg.Name = "_txtMsg";
            this._txtMsg.ReadOnly = true;
            this._txtMsg.Size = new System.Drawing.Size(380, 98);
            this._txtMsg.TabIndex = 5;
            this._txtMsg.Text = "";
            // 
            // _llCancel
            // 
            this._llCancel.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._llCancel.Location = new System.Drawing.Point(310, 175);
            this._llCancel.Name = "_llCancel";
            this._llCancel.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this._llCancel.Size = new System.Drawing.Size(72, 23);
            this._llCancel.TabIndex = 6;
            this._llCancel.TabStop = true;
            this._llCancel.Text = "Cancel";
            this._llCancel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this._llCancel_LinkClicked);
            // 
            // _dlgQBFile
            // 
            this._dlgQBFile.Filter = "QuickBooks Company Files (*.qbw)|*.qbw";
            this._dlgQBFile.Title = "Open QuickBooks Company File";
            // 
            // _lblCountDown
            // 
            this._lblCountDown.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._lblCountDown.Location = new System.Drawing.Point(4, 146);
            this._lblCountDown.Name = "_lblCountDown";
            this._lblCountDown.Size = new System.Drawing.Size(380, 16);
            this._lblCountDown.TabIndex = 7;
            // 
            // QBExportProgress
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(392, 200);
            this.ControlBox = false;
            this.Controls.Add(this._lblCountDown);
            this.Controls.Add(this._txtMsg);
            this.Controls.Add(this._llCancel);
            this.Controls.Add(this._llAct);
            this.Controls.Add(this._lblWorkStage);
            this.Controls.Add(this._pbProgress);
            this.Controls.Add(this._pbStep);
            this.Controls.Add(this._lblStatus);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "QBExportProgress";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Load += new System.EventHandler(this.QBExportProgress_Load);
            this.ResumeLayout(false);

        }
		#endregion

        /// <summary>
        /// Function to display the time left to complete a step from the 
        /// progress bar (20 seconds etc.)
        /// </summary>
        private void DisplayRemainingTime()
        {
            // Estimate from time since InitProgressPB. Example: 10000 ms elapsed, Value 6, Maximum
            // 20 gives 5 steps done, 15 left, 2000 ms per step, so 30 seconds shown.
            int nNow = System.Environment.TickCount;
            int nEndPoint = _pbProgress.Maximum;
            int nStep = _pbProgress.Value - 1;
            int nLeft = nEndPoint - nStep;
            // Blank until Value passes 1, and again once no steps remain.
            if ((nStep < 1) || (nLeft < 1))
            {
                _lblCountDown.Text = "";
                return;
            }

            int nTimeSlice = nNow - _nStartingPoint;
            double dblCoef = (double)nTimeSlice / nStep;
            // The estimate is rounded to whole seconds before it is formatted.
            int nSeconds = (int)System.Math.Round(nLeft * dblCoef / 1000.0);
            TimeSpan ts = TimeSpan.FromSeconds(nSeconds);

            // ts.Seconds is only the seconds part. Example: 125 seconds gives "5 seconds", and the
            // next step prepends "2 minutes".
            String strRemaining = ts.Seconds + " seconds";
            // Minutes are shown whenever hours are, even at zero, so the parts stay in order.
            if (ts.Hours > 0 || ts.Minutes > 0)
            {
                strRemaining = ts.Minutes + " minutes " + strRemaining;
            }
            if (ts.Hours > 0)
            {
                strRemaining = ts.Hours + " hours " + strRemaining;
            }
            strRemaining = "Estimated time remaining: " + strRemaining;
            _lblCountDown.Text = strRemaining;
        }

        public void SetWorkStage(String strStage)
		{
			_lblWorkStage.Text = strStage;
			Application.DoEvents();
		}

        public void SetWorkStatus(String strStatus)
		{
			_lblStatus.Text = strStatus;
			Application.DoEvents();
		}

		/// <summary>
		/// Value is reset to 0, so nMin must be at most 0 and nMax at least 0, or the ProgressBar
		/// throws.
		/// </summary>
		public void InitStepPB(int nMin, int nMax)
		{
			_pbStep.Minimum = nMin;
			_pbStep.Maximum = nMax;
			_pbStep.Value = 0;
			Application.DoEvents();
		}

		/// <summary>
		/// Stores nValue+1, so nValue must lie between nMin-1 and nMax-1 or the ProgressBar throws.
		/// </summary>
		public void SetStepPB(int nValue)
		{
			_pbStep.Value = nValue+1;
			Application.DoEvents();
		}

		public void InitProgressPB(int nMin, int nMax)
		{
			_pbProgress.Minimum = nMin;
			_pbProgress.Maximum = nMax;
			// Value 0 means the estimate stays blank until SetProgressPB passes 1.
			_pbProgress.Value = 0;
            // Start time for the remaining-time estimate.
            _nStartingPoint = System.Environment.TickCount;
            _lblCountDown.Text = "";
			Application.DoEvents();
		}

		public void SetProgressPB(int nValue)
		{
			// Value is stored first because DisplayRemainingTime reads it to compute the estimate.
			_pbProgress.Value = nValue;
            DisplayRemainingTime();
			Application.DoEvents();
		}

        public void ShowMessage(String strMsg)
		{
			_txtMsg.Visible = true;
			_txtMsg.Text = strMsg;
			// Both links are enabled only while a message is shown, so clicks at other times set
			// no flag.
			_llAct.Enabled = true;
			_llCancel.Enabled = true;
            _lblCountDown.Text = "";
			Application.DoEvents();
		}

        public void ShowYesNoQuestion(String strMsg)
		{
			// Visible is set again because ShowSingleButtonMessage hides the action link.
			_llAct.Visible = true;
			_llCancel.Visible = true;
		    _llAct.Text = "Yes";
            _llCancel.Text = "No";
            _lblCountDown.Text = "";
			ShowMessage(strMsg);
		}

        public void ShowSingleButtonMessage(String strMsg)
		{
			_llAct.Visible = false;
			_llCancel.Visible = true;
			// OK is the cancel link, so dismissing this message sets the flag IsCancel reports.
			_llCancel.Text = "OK";
            _lblCountDown.Text = "";
			ShowMessage(strMsg);
		}

		/// <summary>
		/// This disables both links again, so a later click cannot set a flag until the next Show
		/// call. It does not restore link text or visibility.
		/// </summary>
		public void HideMessage()
		{
			_txtMsg.Visible = false;
			_llAct.Enabled = false;
			_llCancel.Enabled = false;
			Application.DoEvents();
		}

		public bool IsCancel()
		{
			return _bCancel;
		}

		/// <summary>
		/// Returns true once per click, then false until the next click; the cancel flag, by
		/// contrast, stays set.
		/// </summary>
		public bool IsAct()
		{
			if (_bAct == true) 
			{
				_bAct = false;
				return true;
			}
			return false;
		}



		/// <summary>
		/// The form starts with the message box hidden and both links disabled until a Show call.
		/// </summary>
		private void QBExportProgress_Load(object sender, System.EventArgs e)
		{
			HideMessage();
			_llAct.Enabled = false;
			Application.DoEvents();
		}

		/// <summary>
		/// This only records the click. The caller sees it through IsAct the next time it polls
		/// after a DoEvents.
		/// </summary>
		private void _llAct_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			_bAct = true;
		}

		private void _llCancel_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			_bCancel = true;
		}
	}
}
