/*
 * Exposes a COM-visible search service that opens a free-text search dialog and a field search
 * dialog and passes their input on as events. ShowSearchBox and ShowFieldSearchBox each create a
 * dialog, hook its event to a private callback and keep the dialog in a field. The callbacks
 * double single quotes before raising StringSearch or FieldSearch. The hide, focus and SetSearch
 * calls act on the stored dialogs and do nothing when none has been shown.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime;
using System.Windows.Forms;
using Prirelix;
using Prirelix.BriviRix;

namespace GaltaDex
{
	public delegate void OKPressedEvt(string strSearch);
	public delegate void SearchEvt(string strSearch);
	public delegate void FieldSearchEvt(string strField, string strLikeValue);
	public delegate void SearchChangedEvt(string strField, string strSearch);

	// Interface ISearchEvents
	[Guid("F73F9622-0BB4-48a4-BC23-F47D6017E816")]
	[InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
	public interface ISearchEvents
	{
		/// <summary>
		/// COM clients receive the StringSearch and FieldSearch events of Search through these
		/// dispatch members, which ComSourceInterfaces matches by name.
		/// </summary>
		void	StringSearch(string str);
		void	FieldSearch(string strField, string strLikeValue);
	}

	// Interface ISearch
	public enum EmbedPosition
	{
		FollowX		= 0,
		Left		= 1,
		Center		= 2,
		Right		= 3
	}
	[Guid("D2E03BBF-EA5F-4e33-B8E2-B9C3013CEC65")]
	public interface ISearch
	{
		void	ShowSearchBox();
		void	HideSearchBox();
		void	ShowFieldSearchBox(string strFields, System.IntPtr hParent, int x, int y, EmbedPosition pos);
		void	HideFieldSearchBox();
		void	FieldSearchBoxFocus();
		void	SetSearch(string strField, string strValue);
		string	Separator {get;}
	};

	// Search Class
	[ComSourceInterfaces(typeof(ISearchEvents))]
	[Guid("3F50F966-380B-4b5a-8E13-3584FC26B095")]
	public class Search : ISearch
	{
		#region Constants
		/// <summary>
		/// Delimits the list passed to ShowFieldSearchBox, and Separator hands the same character
		/// to callers that build that list.
		/// </summary>
		private const char		cSeparator = ',';
		#endregion Constants

		#region Member variables
		/// <summary>
		/// Each show call overwrites its field with a new dialog, so only the latest dialog is
		/// hidden, focused or updated.
		/// </summary>
		private StringSearchDlg	_dlg		= null;
		private FieldSearchDlg	_fldDlg		= null;
		#endregion Member variables

		#region Events
		public event SearchEvt		StringSearch;
		public event FieldSearchEvt	FieldSearch;
		#endregion Events

		#region Constructors
		public Search()																						{}
		#endregion Constructors

		#region ISearch Members
		public void ShowSearchBox()
		{
			_dlg					= new StringSearchDlg();
			_dlg.OKPressed			+= new OKPressedEvt(OnOKPressed);
			_dlg.Show();
		}
		public void HideSearchBox()
		{
			// Exceptions from Close are swallowed, so hiding never throws to the caller.
			try
			{
				if(_dlg != null)
				{
					_dlg.Close();
					
				}
			}
			catch(Exception)
			{
			}
		}
		public void	ShowFieldSearchBox(string strFields, System.IntPtr hParent, int x, int y, EmbedPosition pos)
		{
			if(strFields == null)
				throw new BriviRix("Input parameter cannot be null");
			if(strFields.Length == 0)
				throw new BriviRix("Input parameter cannot empty");
			// For example, "Name,City" gives {"Name","City"}, and "Name,,City" keeps an empty
			// entry between the two names.
			string[] strFlds = strFields.Split(cSeparator);
			if(strFlds.Length == 0)
				throw new BriviRix("List of fields cannot empty");
			_fldDlg					= new FieldSearchDlg(strFlds, hParent, x, y, pos);				
			_fldDlg.SearchChanged	+= new SearchChangedEvt(OnFieldSearch);
			_fldDlg.Show();
		}
		public void	HideFieldSearchBox()
		{
			try
			{
				if(_fldDlg != null)
				{
					_fldDlg.Close();
				}
			}
			catch(Exception)
			{
			}
		}
		public void FieldSearchBoxFocus()
		{
			if(_fldDlg != null)
				_fldDlg.Focus();
		}
		public string Separator
		{
			get
			{
				// Always returns the one-character string ",".
				return new string(cSeparator, 1);
			}
		}
		#endregion ISearch Members

		#region Callback functions
		/// <summary>
		/// Raised only when a handler is attached, so input O'Brien reaches subscribers as
		/// O''Brien.
		/// </summary>
		private void OnOKPressed(string strSearch)
		{
			// escape single quote to prevent injection
			if(StringSearch != null)
				StringSearch(strSearch.Replace("'", "''"));
		}
		
		/// <summary>
		/// Only the value is escaped, and strField is passed on unchanged.
		/// </summary>
		private void OnFieldSearch(string strField, string strLikeValue)
		{
			// escape single quote to prevent injection
			if(FieldSearch != null)
				FieldSearch(strField, strLikeValue.Replace("'", "''"));
		}
		#endregion Callback functions

		#region Methods
		public void SetSearch(string strField, string strValue)
		{
			if(_fldDlg != null)
			{
				_fldDlg.SetSearch(strField, strValue);
			}
		}
		#endregion Methods
	}
}
