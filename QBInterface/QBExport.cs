/*
 * Exports point-of-sale data from a SQL Server database into QuickBooks through the QBFC request
 * and response API. Export opens a session and runs a fixed chain of steps through NextStep. List
 * steps come first: accounts, sales tax codes, tax items, vendors, customers and inventory items.
 * Journal-entry steps follow for payouts, sales, store credit, returns, layaway events, exchanges
 * and gift voucher expirations, and inventory adjustments come last. Each step reads rows through
 * stored procedures, builds a one-request message set on the shared session and, when QuickBooks
 * accepts it, runs a stored procedure that records the ListID or marks the row exported. The steps
 * share the session, a mapping XML document that turns tenders and postings into account names,
 * the current step index and the list of collected errors.
 */
using System;
using Prirelix.DB.Connection;
using System.Xml;
using QBFC2Lib;
using Prirelix.BriviRix;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.InteropServices;
using Prirelix.ElriVioing;

namespace QBInterface
{
	/// <summary>
	/// The fixed Guid gives the class a stable identity when it is exposed through COM interop.
	/// </summary>
	[Guid("3A5CEEAB-9A61-491a-A627-775D4A911BD7")]
	public class QBExport : IQBExport
	{

		/// <summary>
		/// Export opens this session and its finally block closes and clears it, so every request
		/// helper only works while a step is running inside Export.
		/// </summary>
		private IQBSessionManager	_qbSession;
		/// <summary>
		/// Export creates a new progress form on each call. WaitToAct polls it for the user's
		/// choice, and each step drives its progress bars.
		/// </summary>
		private QBExportProgress	_qbProgress;
		/// <summary>
		/// LoadQBData fills this mapping document. GetAccountID, GetAccountByID and
		/// GetAccountByXPath all read it, so it must be loaded before the first step runs.
		/// </summary>
		private XmlDocument			_qbDoc;
		/// <summary>
		/// The store id passed to Export. It is appended to most stored procedure calls so only
		/// that store's rows are read.
		/// </summary>
		private int					_nStoreID = 0;
		/// <summary>
		/// A single error template. NextStep writes its Step field, ParseResponse fills the
		/// remaining fields on a failure and adds a new QBError built from it to _errors.
		/// </summary>
		private QBError				_err;
		/// <summary>
		/// Each processor sets this context, such as an account name, SKU or transaction number,
		/// just before sending a request. A failure logged by ParseResponse is then tagged with the
		/// record that caused it.
		/// </summary>
		private QBErrorData			_errData;
		/// <summary>
		/// Index of the running step. NextStep advances it after each step. GetAccountID and
		/// GetTenderNote cast it to QBSteps to choose the tender mapping and the memo text.
		/// </summary>
		private int					_nStep = 0;
		/// <summary>
		/// Only the exchange step sets this, to QBSteps.Sale or QBSteps.ReturnA. GetAccountID reads
		/// it only while _nStep is Exchange, to choose between sale and return tender mappings.
		/// </summary>
		private int					_nAsStep = 0;
		/// <summary>
		/// Collects one QBError per rejected request across all steps. At the end Export saves the
		/// list to a file and offers to show it.
		/// </summary>
		private System.Collections.ArrayList _errors;
		/// <summary>
		/// The store's state, read and trimmed by GetLastQBExportDate. It is set to an empty string
		/// when the column is null.
		/// </summary>
		private string				_strState;
		/// <summary>
		/// Suffix for tax account names. ProcessAccounts sets it from the tax account element's
		/// AppendName, so GetTaxAccountName gives full names only after the accounts step has run.
		/// </summary>
		private string				_strTaxAccountAppend;

		public QBExport()
		{

		}

		#region Helpers

		/// <summary>
		/// Returns an empty string for null and otherwise caps the text at NFMaxItemNameLen
		/// characters. A string one character over the limit loses only its last character.
		/// </summary>
		private string QBTrim(string str)
		{
			string strRetVal = "";
			if(str != null)
			{
				if(str.Length > QBDataConst.NFMaxItemNameLen)
				{
					strRetVal = str.Substring(0, QBDataConst.NFMaxItemNameLen);
				}
				else
				{
					strRetVal = str;
				}
			}
            
			return strRetVal;
		}

		/// <summary>
		/// Builds the tax account name as the trimmed description, a space, then the suffix. For
		/// example, "County " with suffix "Tax" gives "County Tax". Before the suffix is set, C#
		/// treats null as empty, leaving a trailing space.
		/// </summary>
		private string GetTaxAccountName(string strTaxDef)
		{
			return strTaxDef.Trim() + " " + _strTaxAccountAppend;
		}

		/// <summary>
		/// The first table returned holds one row per tax with TaxDesc and TaxAmount columns. The
		/// sale, return, pickup and exchange processors turn these rows into tax journal lines.
		/// </summary>
		private DataSet GetTransactionTaxInfo(int nTransNumber)
		{
			string strSql = "sp_QBGetTaxInfo " + nTransNumber.ToString();
			DataSet dsTax = new DataSet();
			SqlDataAdapter ad = new SqlDataAdapter(strSql, VelveVioion.Connection);
			ad.Fill(dsTax);
			return dsTax;
		}
		/// <summary>
		/// Returns DateTime.MinValue when LastQBSync is null, and Export treats that as a
		/// first-time connection. Any failure, including the "No data found" thrown below, is
		/// caught and rewrapped as "Error retrieving last QB export date".
		/// </summary>
		private DateTime	 GetLastQBExportDate(int nStoreID)
		{	
			DateTime dtLast = DateTime.MinValue;
			try
			{
				string strSql = "sp_GetQBExportDate " + nStoreID.ToString();

				DataSet ds = new DataSet();
				SqlDataAdapter ad = new SqlDataAdapter(strSql, VelveVioion.Connection);
				ad.Fill(ds);
				// The store must have a row. With no row, the export stops before any QuickBooks
				// work.
				if(ds.Tables[0].Rows.Count == 0)
				{
					throw new Prirelix.BriviRix.BriviRix("No data found");
				}
				if(!ds.Tables[0].Rows[0]["LastQBSync"].Equals(DBNull.Value))
				{
					dtLast = (DateTime)ds.Tables[0].Rows[0]["LastQBSync"];
				}
				if(ds.Tables[0].Rows[0]["State"].Equals(DBNull.Value))
				{
					_strState = "";
				}
				else
				{
					_strState = ((string)ds.Tables[0].Rows[0]["State"]).Trim();
				}
			}
			catch(Exception ex)
			{
				throw new Prirelix.BriviRix.BriviRix("Error retrieving last QB export date", ex);
			}
			return dtLast;
		}
		/// <summary>
		/// Blocks the caller while pumping the Windows message loop every 100 ms, so the progress
		/// form stays responsive. Cancel is checked before Act on each pass, so a cancel wins when
		/// both are set. The loop always pumps at least once.
		/// </summary>
		private bool	WaitToAct()
		{
			bool bRetVal = true;
			do
			{
				Application.DoEvents();
				System.Threading.Thread.Sleep(100);
				if(_qbProgress.IsCancel())
				{
					bRetVal = false; 
					break;
				}
			}while(!_qbProgress.IsAct());
			return bRetVal;
		}
		/// <summary>
		/// Runs a command on the shared connection and returns nothing. Exceptions pass to the
		/// calling step's handler, which wraps them.
		/// </summary>
		private void UpdateQBExport(string strSql)
		{
			SqlCommand cmd = new SqlCommand();
			cmd.Connection = VelveVioion.Connection;
			cmd.CommandText = strSql;
			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Works like ParseResponse but also returns the first response's Detail object, so a
		/// caller can read the new record's ListID. qbBase stays null whenever the result is false.
		/// </summary>
		private bool ParseResponseWithID(IMsgSetResponse msgResponse, string strFunc, out IQBBase qbBase)
		{
			bool bRetVal = true;

			qbBase = null;
			if(msgResponse == null)
			{
				bRetVal = false;
			}
			else
			{
				IResponseList resList = msgResponse.ResponseList;

				if(resList == null)
				{
					bRetVal = false;
				}
				else
				{
					IResponse res = resList.GetAt(0);

					// A missing Detail means QuickBooks rejected the request. The status code and
					// message are logged under the caller's name and the current _errData.
					if(res.Detail == null)
					{
						_err.ErrorData = _errData;
						_err.ErrorCode = res.StatusCode;
						_err.Message = res.StatusMessage;
						_err.Function =  strFunc;

						_errors.Add(new QBError(_err));
						bRetVal = false;
					}
					else
					{
						qbBase = res.Detail;
					}
				}
			}
			return bRetVal;
		}
		/// <summary>
		/// Returns true only when the first response carries a Detail. Each message set built here
		/// holds a single request, so the first response is the only one. A missing response, a
		/// missing list or an empty list gives false without logging an error.
		/// </summary>
		private bool ParseResponse(IMsgSetResponse msgResponse, string strFunc)
		{
			bool bRetVal = true;

			if(msgResponse == null)
			{
				bRetVal = false;
			}
			else
			{
				IResponseList resList = msgResponse.ResponseList;

				if(resList == null)
				{
					bRetVal = false;
				}
				else if(resList.Count == 0)
				{
					bRetVal = false;
				}
				else
				{
					IResponse res = resList.GetAt(0);

					if(res.Detail == null)
					{
						_err.ErrorData = _errData;
						_err.ErrorCode = res.StatusCode;
						_err.Message = res.StatusMessage;
						_err.Function =  strFunc;

						_errors.Add(new QBError(_err));
						bRetVal = false;
					}
				}
			}
			return bRetVal;
		}
		/// <summary>
		/// Links a journal line to the customer by ListID when one is present. Otherwise it uses a
		/// fixed default customer name, which AddDefaultCustomer creates during the customer step.
		/// strListID must not be null because it is trimmed.
		/// </summary>
		private void SetEntityRef(IQBBaseRef eRef, string strListID)
		{
			string strT = strListID.Trim();
			if(strT.Length > 0)
			{
				eRef.ListID.SetValue(strT);
			}
			else
			{
				eRef.FullName.SetValue("Checkout Pro Default Customer");
			}
		}
		/// <summary>
		/// Chooses the tender list from the current step. Returns and layaway cancels read
		/// ReturnTenders. Exchanges read SaleTenders or ReturnTenders depending on _nAsStep. Every
		/// other step reads SaleTenders.
		/// </summary>
		private string GetAccountID(Tenders type, string strType)
		{
			string strRetVal = "";
			XmlNodeList xNodes = null;
			QBSteps step = (QBSteps)_nStep;
			if(step == QBSteps.ReturnA || step == QBSteps.LACancel)
			{
				xNodes = this._qbDoc.SelectNodes("/PrirelixQB/Tenders/ReturnTenders/Tender");
			}
			else if(step == QBSteps.Exchange)
			{
				QBSteps stepA = (QBSteps)_nAsStep;
				if(stepA == QBSteps.Sale)
				{
					xNodes = this._qbDoc.SelectNodes("/PrirelixQB/Tenders/SaleTenders/Tender");
				}
				else
				{
					xNodes = this._qbDoc.SelectNodes("/PrirelixQB/Tenders/ReturnTenders/Tender");
				}
			}
			else
			{
				xNodes = this._qbDoc.SelectNodes("/PrirelixQB/Tenders/SaleTenders/Tender");
			}
			// Matches the Tender whose tid attribute equals the enum's integer value; tender value
			// 3 matches tid="3". It returns the text of the child element named by strType, or an
			// empty string when there is no match or no such child.
			foreach(XmlNode xN in xNodes)
			{
				if(xN.Attributes["tid"].Value.ToString() == ((int)type).ToString())
				{
					XmlNode xNA = xN.SelectSingleNode(strType);
					if(xNA == null)
					{
						break;
					}
					strRetVal = xNA.InnerText;
					break;
				}
			}
			return strRetVal;
		}
		/// <summary>
		/// Turns an account id from the mapping into an account name. It finds the first Account
		/// whose aid text equals the id and returns that Account's Name text. An empty id, no match
		/// or a missing Name all give an empty string.
		/// </summary>
		private string GetAccountByID(string strID)
		{
			string strRetVal = "";
			XmlNode xNFound = null;

			if(strID.Length > 0)
			{
				XmlNodeList xNodes = this._qbDoc.SelectNodes("/PrirelixQB/Accounts/Account/aid");
				foreach(XmlNode xN in xNodes)
				{
					if(xN.InnerText == strID)
					{
						xNFound = xN;
						break;
					}
				}
			}
			if(xNFound != null)
			{
				XmlNode xNParent = xNFound.ParentNode;
				XmlNode xNName = xNParent["Name"];
				if(xNName != null)
				{
					strRetVal = xNName.InnerText;
				}
			}
			return strRetVal;
		}
		/// <summary>
		/// The XPath must select a node whose text is an account id. That id is resolved to an
		/// account name through GetAccountByID.
		/// </summary>
		private string GetAccountByXPath(string strXPath)
		{
			XmlNode xNF = this._qbDoc.SelectSingleNode(strXPath);
			string strT = xNF.InnerText;
			return GetAccountByID(strT);
		}
		#endregion

		#region General Transaction Delegate List Processor
		/// <summary>
		/// Handles the rows of one transaction. Tender rows arrive together, and the first row also
		/// carries the transaction totals.
		/// </summary>
		private delegate void ProcessSingleAbstractTransaction(DataRow[] rTrans);
		/// <summary>
		/// Runs the ID procedure and the detail procedure once each. For every ID it filters the
		/// detail table down to that transaction's rows and passes them to func, then advances the
		/// progress bar by one.
		/// </summary>
		private void ProcessAbstractTransactions(string strGetIDsProc, string strGetDataProc, ProcessSingleAbstractTransaction func)
		{
			// get the transaction ID list
			DataSet dsIDs = new DataSet();
			SqlDataAdapter ad = new SqlDataAdapter(strGetIDsProc, VelveVioion.Connection);
			ad.Fill(dsIDs);
			// With no IDs the method returns before the progress bar is reset or the detail query
			// runs.
			if(dsIDs.Tables[0].Rows.Count == 0) 
			{
				return ;
			}

			DataSet dsLA = new DataSet();
			ad = new SqlDataAdapter(strGetDataProc, VelveVioion.Connection);
			ad.Fill(dsLA);
			DataTable dtLA = dsLA.Tables[0];

			// init progress 
			_qbProgress.InitProgressPB(0, dsIDs.Tables[0].Rows.Count);

			// process sales transactions one transaction at a time
			int nStep = 0;
			foreach(DataRow rT in dsIDs.Tables[0].Rows)
			{
				// The first column of each ID row must be an int. For ID 42 the filter reads
				// "TransactionNumber =42". An ID with no detail rows yields an empty array, which
				// every single-transaction handler ignores.
				string strFilter = "TransactionNumber =" + ((int)rT[0]).ToString();
				DataRow[] rTrans = dtLA.Select(strFilter);
				func(rTrans);
				_qbProgress.SetProgressPB(++nStep);
			}

		}
		#endregion

		#region Accounts
		/// <summary>
		/// Asks for at most one active account of the given type whose name range starts and ends
		/// at strName, which is an exact-name lookup. Any Detail in the reply counts as found.
		/// </summary>
		private bool IsAccountFound(string strName, ENAccountType type)
		{
			bool bRetVal = false;

			IMsgSetRequest msgSetA = this._qbSession.CreateMsgSetRequest(1, 1);
			msgSetA.Attributes.OnError = ENRqOnError.roeContinue;
			IAccountQuery accQ = msgSetA.AppendAccountQueryRq();
			accQ.ORAccountListQuery.AccountListFilter.MaxReturned.SetValue(1);
			accQ.ORAccountListQuery.AccountListFilter.ActiveStatus.SetValue(ENActiveStatus.asActiveOnly);
			// The type filter means an existing account with the same name but a different type is
			// not matched. AddAccount is then attempted for it.
			accQ.ORAccountListQuery.AccountListFilter.AccountTypeList.Add(type);
			accQ.ORAccountListQuery.AccountListFilter.ORNameFilter.NameRangeFilter.FromName.SetValue(strName);
			accQ.ORAccountListQuery.AccountListFilter.ORNameFilter.NameRangeFilter.ToName.SetValue(strName);
			IMsgSetResponse msgResponse = this._qbSession.DoRequests(msgSetA);
			if(msgResponse != null)
			{
				IResponseList list = msgResponse.ResponseList;
				if(list != null)
				{
					IResponse res = list.GetAt(0);
					if(res.Detail != null)
					{
						bRetVal = true;
					}
				}
			}
			msgSetA.ClearRequests();
			return bRetVal;
		}

		/// <summary>
		/// Creates an active account of the given type. The account name is stored as error
		/// context, so a rejection is logged against it by ParseResponse.
		/// </summary>
		private void AddAccount(string strName, ENAccountType type)
		{

			AccountErrorData errD = new AccountErrorData();
			
			// create first request set
			IMsgSetRequest msgSetA = this._qbSession.CreateMsgSetRequest(1, 1);
			msgSetA.Attributes.OnError = ENRqOnError.roeContinue;
			IAccountAdd accA = msgSetA.AppendAccountAddRq();
			accA.Name.SetValue(strName);
			accA.IsActive.SetValue(true);
			accA.AccountType.SetValue(type);

			// perform the first request
			errD.AccountName = strName;
			this._errData =  errD;

			IMsgSetResponse msgResponse = this._qbSession.DoRequests(msgSetA);
			this.ParseResponse(msgResponse, "AddAccount");
			msgSetA.ClearRequests();
		}
		/// <summary>
		/// Walks every Account element in the mapping. Its Type text must parse as an integer,
		/// which is cast to ENAccountType. Plain accounts are created when missing. The progress
		/// bar counts XML elements, not tax rows.
		/// </summary>
		private void ProcessAccounts()
		{
			XmlNodeList xNAccounts = this._qbDoc.SelectNodes("/PrirelixQB/Accounts/Account");
			// init progress 
			this._qbProgress.InitProgressPB(0, xNAccounts.Count);

			// process accounts one by one
			int	nStep = 0;
			string strName;
			ENAccountType type;

			foreach(XmlNode xNA in xNAccounts)
			{
				strName = xNA["Name"].InnerText;
				type = (ENAccountType)int.Parse(xNA["Type"].InnerText);

				// An element with a TaxAccount attribute is not created itself. Instead it yields
				// one account of its type per tax definition row, named by GetTaxAccountName.
				if((xNA.Attributes["TaxAccount"]) == null)
				{
					if(!IsAccountFound(strName, type))
					{
						AddAccount(strName, type);
					}
				}
				else
				{
					// process tax info
					DataSet dsTax = new DataSet();
					SqlDataAdapter ad = new SqlDataAdapter("sp_QBGetTaxDef", VelveVioion.Connection);
					ad.Fill(dsTax);


					// Must be set before GetTaxAccountName runs. Later steps (tax items, sales,
					// returns, pickups and exchanges) rely on this value being in place when they
					// build tax account names.
					this._strTaxAccountAppend = xNA["AppendName"].InnerText;
					foreach(DataRow rT in dsTax.Tables[0].Rows)
					{
						strName = GetTaxAccountName((string)rT["Description"]); 
						if(!IsAccountFound(strName, type))
						{
							AddAccount(strName, type);
						}
					}
				}
				_qbProgress.SetProgressPB(++nStep);
			}
		}
		#endregion

		#region Sales Tax Code
		/// <summary>
		/// Exact-name lookup for a sales tax code. Unlike the account lookup, it has no
		/// active-status filter.
		/// </summary>
		private bool IsSalesTaxCodeFound(string strName)
		{
			bool bRetVal = false;

			IMsgSetRequest msgSetA = this._qbSession.CreateMsgSetRequest(1, 1);
			msgSetA.Attributes.OnError = ENRqOnError.roeContinue;
			ISalesTaxCodeQuery stcQ = msgSetA.AppendSalesTaxCodeQueryRq();
			stcQ.ORListQuery.ListFilter.ORNameFilter.NameRangeFilter.FromName.SetValue(strName);
			stcQ.ORListQuery.ListFilter.ORNameFilter.NameRangeFilter.ToName.SetValue(strName);

			IMsgSetResponse msgResponse = this._qbSession.DoRequests(msgSetA);
			if(msgResponse != null)
			{
				IResponseList list = msgResponse.ResponseList;
				if(list != null)
				{
					IResponse res = list.GetAt(0);
					if(res.Detail != null)
					{
						bRetVal = true;
					}
				}
			}
			msgSetA.ClearRequests();
			return bRetVal;
		}


		/// <summary>
		/// Adds each mapped sales tax code that QuickBooks lacks. The one message set is reused for
		/// every code, so ClearRequests after each send keeps later requests from piling up. Only
		/// added codes advance the progress bar.
		/// </summary>
		private void ProcessSalesTaxCode()
		{
			XmlNodeList xNStc = this._qbDoc.SelectNodes("/PrirelixQB/SalesTaxCodes/SalesTaxCode");
			// init progress 
			this._qbProgress.InitProgressPB(0, xNStc.Count);

			// process sales tax codes one by one
			int	nStep = 0;

			// create first request set
			IMsgSetRequest msgSetA = this._qbSession.CreateMsgSetRequest(1, 1);
			msgSetA.Attributes.OnError = ENRqOnError.roeContinue;
			foreach(XmlNode xNA in xNStc)
			{
				string strName = xNA["Name"].InnerText;
				string strDesc = xNA["Description"].InnerText;
				// Convert.ToBoolean accepts only "True" or "False", in any letter case. Any other
				// text in Taxable throws.
				bool bTaxable = Convert.ToBoolean(xNA["Taxable"].InnerText);

				if(!IsSalesTaxCodeFound(strName))
				{
					ISalesTaxCodeAdd stcA = msgSetA.AppendSalesTaxCodeAddRq();
					stcA.Name.SetValue(strName);
					stcA.Desc.SetValue(strDesc);
					stcA.IsActive.SetValue(true);
					stcA.IsTaxable.SetValue(bTaxable);

					IMsgSetResponse msgResponse = this._qbSession.DoRequests(msgSetA);
					if(msgResponse != null)
					{
						IResponseList resList = msgResponse.ResponseList;
						if(resList != null)
						{
							IResponse res = resList.GetAt(0);
							if(res.Detail != null)
							{
							}
						}
					}
					msgSetA.ClearRequests();
					_qbProgress.SetProgressPB(++nStep);
				}
			}
		}
		#endregion


		#region Sales Tax Items
		/// <summary>
		/// Tax items are stored as other-charge items, so the lookup queries that item type by
		/// exact name.
		/// </summary>
		private bool IsSalesTaxItemFound(string strName)
		{
			bool bRetVal = false;

			IMsgSetRequest msgSetA = this._qbSession.CreateMsgSetRequest(1, 1);
			msgSetA.Attributes.OnError = ENRqOnError.roeContinue;
			IItemOtherChargeQuery stcQ = msgSetA.AppendItemOtherChargeQueryRq();
			stcQ.ORListQuery.ListFilter.ORNameFilter.NameRangeFilter.FromName.SetValue(strName);
			stcQ.ORListQuery.ListFilter.ORNameFilter.NameRangeFilter.ToName.SetValue(strName);
			IMsgSetResponse msgResponse = this._qbSession.DoRequests(msgSetA);
			if(msgResponse != null)
			{
				IResponseList list = msgResponse.ResponseList;
				if(list != null)
				{
					IResponse res = list.GetAt(0);
					if(res.Detail != null)
					{
						bRetVal = true;
					}
				}
			}
			msgSetA.ClearRequests();
			return bRetVal;
		}
		/// <summary>
		/// Creates one zero-price, non-taxable other-charge item per tax definition row. Each item
		/// posts to the tax account named by GetTaxAccountName, so the accounts step must run
		/// first. Any failure is rewrapped as "Error retrieving TaxDef info".
		/// </summary>
		private void ProcessSalesTaxItems()
		{
			try
			{
				string strSql = "sp_GetTaxDef";
				DataSet ds = new DataSet();
				SqlDataAdapter ad = new SqlDataAdapter(strSql, VelveVioion.Connection);
				ad.Fill(ds);

				// init progress 
				this._qbProgress.InitProgressPB(0, ds.Tables[0].Rows.Count);

				// process tax definitions one by one
				int	nStep = 0;
			
				foreach(DataRow row in ds.Tables[0].Rows)
				{
					string strName = (string)row["Description"];
					string strDesc = GetTaxAccountName(strName);

					// Both the item name and the account name are cut to their first 31
					// characters. For example, a 40-character description keeps characters 1
					// through 31.
					if(strName.Length > 31) strName = strName.Substring(0, 31);
					if(strDesc.Length > 31) strDesc = strDesc.Substring(0, 31);

					// create first request set
					if(!IsSalesTaxItemFound(strName))
					{
						IMsgSetRequest msgSetA = this._qbSession.CreateMsgSetRequest(1, 1);
						IItemOtherChargeAdd oCA = msgSetA.AppendItemOtherChargeAddRq();
						oCA.Name.SetValue(strName);
						oCA.ORSalesPurchase.SalesOrPurchase.Desc.SetValue(strName);
						oCA.ORSalesPurchase.SalesOrPurchase.ORPrice.Price.SetValue(0);
						// "NON" is the sales tax code name used for the item. The item's
						// description repeats the truncated name.
						oCA.SalesTaxCodeRef.FullName.SetValue("NON");
						oCA.ORSalesPurchase.SalesOrPurchase.AccountRef.FullName.SetValue(strDesc);
						IMsgSetResponse msgResponse = this._qbSession.DoRequests(msgSetA);
						if(msgResponse != null)
						{
							IResponseList resList = msgResponse.ResponseList;
							if(resList != null)
							{
								IResponse res = resList.GetAt(0);
								if(res.Detail != null)
								{
								}
							}
						}
						msgSetA.ClearRequests();
						_qbProgress.SetProgressPB(++nStep);
					}
				}
			}
			catch(Exception ex)
			{
				throw new Prirelix.BriviRix.BriviRix("Error retrieving TaxDef info", ex);
			}
		}
		#endregion

		#region Vendors
		/// <summary>
		/// A blank ListID means the vendor was never exported, so the method returns false without
		/// asking QuickBooks.
		/// </summary>
		private bool IsVendorFound(string strListID, out string	strEditSequence)
		{
			bool bRetVal = false;
			strEditSequence = "";

			if(strListID.Length > 0)
			{
				IMsgSetRequest msgSetA = this._qbSession.CreateMsgSetRequest(1, 1);
				msgSetA.Attributes.OnError = ENRqOnError.roeContinue;
				IVendorQuery vendQ = msgSetA.AppendVendorQueryRq();
				vendQ.ORVendorListQuery.ListIDList.Add(strListID);
				IMsgSetResponse msgResponse = this._qbSession.DoRequests(msgSetA);
				if(msgResponse != null)
				{
					IResponseList list = msgResponse.ResponseList;
					if(list != null)
					{
						IResponse res = list.GetAt(0);
						if(res.Detail != null)
						{
							IVendorRetList vendRetInfo = (IVendorRetList) res.Detail;
							IVendorRet vendRet = vendRetInfo.GetAt(0);
							// QuickBooks needs the current EditSequence on a modify request and
							// uses it to reject edits made against a stale copy, so it is fetched
							// with the lookup.
							strEditSequence = vendRet.EditSequence.GetValue();
							bRetVal = true;
						}
					}
				}
				msgSetA.ClearRequests();
			}
			return bRetVal;
		}

		/// <summary>
		/// Overwrites the vendor's name, address, contact fields and account number from the row.
		/// Every column is cast to string, so none may be DBNull.
		/// </summary>
		private void UpdateVendor(DataRow rVendor, string strEditSequence)
		{
			// create first request set
			IMsgSetRequest msgSetA = this._qbSession.CreateMsgSetRequest(1, 1);
			msgSetA.Attributes.OnError = ENRqOnError.roeContinue;
			IVendorMod vndModA = msgSetA.AppendVendorModRq();
			vndModA.ListID.SetValue((string)rVendor["QBListID"]);
			vndModA.EditSequence.SetValue(strEditSequence);
			vndModA.Name.SetValue((string)rVendor["Supplier"]);
			vndModA.VendorAddress.Addr1.SetValue((string)rVendor["Address1"]);
			vndModA.VendorAddress.Addr2.SetValue((string)rVendor["Address2"]);
			vndModA.VendorAddress.City.SetValue((string)rVendor["City"]);
			vndModA.VendorAddress.State.SetValue((string)rVendor["State"]);
			vndModA.VendorAddress.PostalCode.SetValue((string)rVendor["Zip"]);
			vndModA.Phone.SetValue((string)rVendor["Phone"]);
			vndModA.Fax.SetValue((string)rVendor["Fax"]);
			vndModA.Email.SetValue((string)rVendor["Email"]);
			vndModA.Contact.SetValue((string)rVendor["SalesRep"]);
			vndModA.AccountNumber.SetValue((string)rVendor["AccountNumber"]);

			IMsgSetResponse msgResponse = this._qbSession.DoRequests(msgSetA);
			if(msgResponse != null)
			{
				IResponseList list = msgResponse.ResponseList;
				if(list != null)
				{
					IResponse res = list.GetAt(0);
					if(res.Detail != null)
					{
					}
				}
			}

		}
		/// <summary>
		/// Creates an active vendor and returns the ListID QuickBooks assigns. It returns an empty
		/// string when there is no Detail, and nothing is added to _errors.
		/// </summary>
		private string AddVendor(DataRow rVendor)
		{
			string strRetVal = "";
		
			// create first request set
			IMsgSetRequest msgSetA = this._qbSession.CreateMsgSetRequest(1, 1);
			msgSetA.Attributes.OnError = ENRqOnError.roeContinue;
			IVendorAdd vndA = msgSetA.AppendVendorAddRq();
			vndA.IsActive.SetValue(true);
			vndA.Name.SetValue((string)rVendor["Supplier"]);
			vndA.VendorAddress.Addr1.SetValue((string)rVendor["Address1"]);
			vndA.VendorAddress.Addr2.SetValue((string)rVendor["Address2"]);
			vndA.VendorAddress.City.SetValue((string)rVendor["City"]);
			vndA.VendorAddress.State.SetValue((string)rVendor["State"]);
			vndA.VendorAddress.PostalCode.SetValue((string)rVendor["Zip"]);
			vndA.Phone.SetValue((string)rVendor["Phone"]);
			vndA.Fax.SetValue((string)rVendor["Fax"]);
			vndA.Email.SetValue((string)rVendor["Email"]);
			vndA.Contact.SetValue((string)rVendor["SalesRep"]);
			vndA.AccountNumber.SetValue((string)rVendor["AccountNumber"]);

			// add the vendors
			IMsgSetResponse msgResponse = this._qbSession.DoRequests(msgSetA);
			if(msgResponse != null)
			{
				IResponseList list = msgResponse.ResponseList;
				if(list != null)
				{
					IResponse res = list.GetAt(0);
					if(res.Detail != null)
					{
						IVendorRet vndRet = (IVendorRet)res.Detail;
						strRetVal = vndRet.ListID.GetValue();
					}
				}
			}
			return strRetVal;
		}


		/// <summary>
		/// Updates each supplier that already has a QuickBooks record and adds the rest. The
		/// resulting ListID is then written back through sp_QBUpdateSuppliers. Any exception ends
		/// the step as "Error processing vendors".
		/// </summary>
		private void ProcessVendors()
		{
			try
			{
				string strSql = "sp_QBGetSuppliers";
				DataSet ds = new DataSet();
				SqlDataAdapter ad = new SqlDataAdapter(strSql, VelveVioion.Connection);
				ad.Fill(ds);

				// init progress 
				this._qbProgress.InitProgressPB(0, ds.Tables[0].Rows.Count);

				// process vendors one by one
				int	nStep = 0;
				foreach(DataRow row in ds.Tables[0].Rows)
				{
					string strListID = ((string)row["QBListID"]).Trim();
					int nSupID = (int)row["SupID"];
					string strEditSequence;
					bool bFound = IsVendorFound(strListID, out strEditSequence);
					if(bFound)
					{
						UpdateVendor(row, strEditSequence);
					}
					else
					{
						strListID = AddVendor(row);
					}
					
					// An empty ListID means the add failed. Nothing is written back in that case,
					// so the supplier still has no ListID the next time this step runs.
					if(strListID.Length > 0)
					{
						// Update Prirelix Vendor QBListID
						strSql = "sp_QBUpdateSuppliers " + nSupID.ToString() + ", '" + strListID.Replace("'", "''") + "'";
						UpdateQBExport(strSql);
					}
					_qbProgress.SetProgressPB(++nStep);
				}
			}
			catch(Exception ex)
			{
				throw new Prirelix.BriviRix.BriviRix("Error processing vendors",  ex);
			}
		}
		#endregion

		#region Customers
		/// <summary>
		/// Builds "Last, First" when both names are present, otherwise whichever one exists, then
		/// caps it at MaxItemNameLen. Appending " - " and the customer ID keeps two customers with
		/// the same name distinct: last X, first Y and ID 12 give "X, Y - 12".
		/// </summary>
		private string FormatCustomerName(DataRow rCustomer)
		{
			string strRetVal = "";

			string strLN = ((string)rCustomer["LastName"]).Trim();
			string strFN = ((string)rCustomer["FirstName"]).Trim();

			if(strLN.Length > 0)
			{
				strRetVal = strLN;
			}
			if(strFN.Length > 0 && strLN.Length > 0)
			{
				strRetVal += ", " + strFN;
			}
			// With no last name the first name alone is used. When both names are blank the result
			// is just " - " plus the ID.
			if(strRetVal.Length == 0)
			{
				strRetVal = strFN;
			}

			if(strRetVal.Length > QBDataConst.MaxItemNameLen) strRetVal = strRetVal.Substring(0, QBDataConst.MaxItemNameLen);
			// The ID suffix is added after the cap, so the final name can be longer than
			// MaxItemNameLen.
			strRetVal = strRetVal +  " - " + ((int)rCustomer["ID"]).ToString();
			return strRetVal;
		}
		/// <summary>
		/// Same pattern as IsVendorFound: a blank ListID gives false without a request, and a match
		/// returns the EditSequence that the modify request needs.
		/// </summary>
		private bool IsCustomerFound(string strListID, out string	strEditSequence)
		{
			bool bRetVal = false;
			strEditSequence = "";

			if(strListID.Length > 0)
			{
				IMsgSetRequest msgSetA = this._qbSession.CreateMsgSetRequest(1, 1);
				msgSetA.Attributes.OnError = ENRqOnError.roeContinue;
				ICustomerQuery custQ = msgSetA.AppendCustomerQueryRq();
				custQ.ORCustomerListQuery.ListIDList.Add(strListID);
				IMsgSetResponse msgResponse = this._qbSession.DoRequests(msgSetA);
				if(msgResponse != null)
				{
					IResponseList list = msgResponse.ResponseList;
					if(list != null)
					{
						IResponse res = list.GetAt(0);
						if(res.Detail != null)
						{
							ICustomerRetList custRetInfo = (ICustomerRetList)res.Detail;
							ICustomerRet custRet = custRetInfo.GetAt(0);
							strEditSequence = custRet.EditSequence.GetValue();
							bRetVal = true;
						}
					}
				}
				msgSetA.ClearRequests();
			}
			return bRetVal;
		}

		/// <summary>
		/// First and last names are cut to MaxItemNameLen, and the display name comes from
		/// FormatCustomerName. Every other column is passed as it is, so none may be DBNull.
		/// </summary>
		private void UpdateCustomer(System.Data.DataRow rCustomer, string strEditSequence)
		{
			// create first request set
			IMsgSetRequest msgSetA = this._qbSession.CreateMsgSetRequest(1, 1);
			msgSetA.Attributes.OnError = ENRqOnError.roeContinue;
			ICustomerMod custModA = msgSetA.AppendCustomerModRq();
			string strFN = (string)rCustomer["FirstName"];
			string strLN = (string)rCustomer["LastName"];
			if(strFN.Length > QBDataConst.MaxItemNameLen) strFN = strFN.Substring(0, QBDataConst.MaxItemNameLen);
			if(strLN.Length > QBDataConst.MaxItemNameLen) strLN = strLN.Substring(0, QBDataConst.MaxItemNameLen);

			custModA.ListID.SetValue((string)rCustomer["QBListID"]);			
			custModA.EditSequence.SetValue(strEditSequence);
			custModA.Name.SetValue(FormatCustomerName(rCustomer));
			custModA.CompanyName.SetValue((string)rCustomer["Company"]);
			custModA.FirstName.SetValue(strFN);
			custModA.LastName.SetValue(strLN);
			custModA.BillAddress.Addr1.SetValue((string)rCustomer["BillAddress1"]);
			custModA.BillAddress.Addr2.SetValue((string)rCustomer["BillAddress2"]);
			custModA.BillAddress.City.SetValue((string)rCustomer["BillCity"]);
			custModA.BillAddress.PostalCode.SetValue((string)rCustomer["BillZip"]);
			custModA.BillAddress.State.SetValue((string)rCustomer["BillState"]);
			custModA.ShipAddress.Addr1.SetValue((string)rCustomer["ShipAddress1"]);
			custModA.ShipAddress.Addr2.SetValue((string)rCustomer["ShipAddress2"]);
			custModA.ShipAddress.City.SetValue((string)rCustomer["ShipCity"]);
			custModA.ShipAddress.PostalCode.SetValue((string)rCustomer["ShipZip"]);
			custModA.ShipAddress.State.SetValue((string)rCustomer["ShipState"]);
			custModA.Phone.SetValue((string)rCustomer["PhoneNumber"]);
			custModA.Fax.SetValue((string)rCustomer["FaxNumber"]);
			custModA.Email.SetValue((string)rCustomer["Email"]);
			custModA.AccountNumber.SetValue((string)rCustomer["AccountNumber"]);

			IMsgSetResponse msgResponse = this._qbSession.DoRequests(msgSetA);
			if(msgResponse != null)
			{
				IResponseList list = msgResponse.ResponseList;
				if(list != null)
				{
					IResponse res = list.GetAt(0);
					if(res.Detail != null)
					{
					}
				}
			}
		}

		/// <summary>
		/// Creates the fallback customer that SetEntityRef names when a transaction has no customer
		/// ListID. The response is not examined, so no error is recorded whatever the outcome.
		/// </summary>
		private void AddDefaultCustomer()
		{
			// create first request set
			IMsgSetRequest msgSetA = this._qbSession.CreateMsgSetRequest(1, 1);
			msgSetA.Attributes.OnError = ENRqOnError.roeContinue;
			ICustomerAdd custA = msgSetA.AppendCustomerAddRq();
			custA.IsActive.SetValue(true);
			custA.Name.SetValue("Checkout Pro Default Customer");
			// "Non" is the same tax code name that AddCustomer uses for tax-exempt customers.
			custA.SalesTaxCodeRef.FullName.SetValue("Non");
			
			// add the customer
			this._qbSession.DoRequests(msgSetA);
			msgSetA.ClearRequests();
		}

		/// <summary>
		/// Creates a customer with every string field passed through QBTrim, and returns the new
		/// ListID or an empty string.
		/// </summary>
		private string AddCustomer(DataRow rCustomer)
		{
			string strRetVal = "";
		
			// create first request set
			IMsgSetRequest msgSetA = this._qbSession.CreateMsgSetRequest(1, 1);
			msgSetA.Attributes.OnError = ENRqOnError.roeContinue;
			ICustomerAdd cstA = msgSetA.AppendCustomerAddRq();

			string strFN = (string)rCustomer["FirstName"];
			string strLN = (string)rCustomer["LastName"];
			if(strFN.Length > QBDataConst.MaxItemNameLen) strFN = strFN.Substring(0, QBDataConst.MaxItemNameLen);
			if(strLN.Length > QBDataConst.MaxItemNameLen) strLN = strLN.Substring(0, QBDataConst.MaxItemNameLen);

			cstA.IsActive.SetValue(true);
			cstA.Name.SetValue(FormatCustomerName(rCustomer));			
			cstA.CompanyName.SetValue(QBTrim((string)rCustomer["Company"]));
			cstA.FirstName.SetValue(strFN);
			cstA.LastName.SetValue(strLN);
			cstA.BillAddress.Addr1.SetValue(QBTrim((string)rCustomer["BillAddress1"]));
			cstA.BillAddress.Addr2.SetValue(QBTrim((string)rCustomer["BillAddress2"]));
			cstA.BillAddress.City.SetValue(QBTrim((string)rCustomer["BillCity"]));
			cstA.BillAddress.PostalCode.SetValue(QBTrim((string)rCustomer["BillZip"]));
			cstA.BillAddress.State.SetValue(QBTrim((string)rCustomer["BillState"]));
			cstA.ShipAddress.Addr1.SetValue(QBTrim((string)rCustomer["ShipAddress1"]));
			cstA.ShipAddress.Addr2.SetValue(QBTrim((string)rCustomer["ShipAddress2"]));
			cstA.ShipAddress.City.SetValue(QBTrim((string)rCustomer["ShipCity"]));
			cstA.ShipAddress.PostalCode.SetValue(QBTrim((string)rCustomer["ShipZip"]));
			cstA.ShipAddress.State.SetValue(QBTrim((string)rCustomer["ShipState"]));
			cstA.Phone.SetValue(QBTrim((string)rCustomer["PhoneNumber"]));
			cstA.Fax.SetValue(QBTrim((string)rCustomer["FaxNumber"]));
			cstA.Email.SetValue(QBTrim((string)rCustomer["Email"]));
			cstA.AccountNumber.SetValue(QBTrim((string)rCustomer["AccountNumber"]));
			// Balance must convert to a number. It becomes the opening balance of the new record.
			cstA.OpenBalance.SetValue(Convert.ToDouble(rCustomer["Balance"]));
			// TaxExempt must be a non-null bool. It chooses between the "Non" and "Tax" tax code
			// names.
			cstA.SalesTaxCodeRef.FullName.SetValue((bool)rCustomer["TaxExempt"] ? "Non" : "Tax");

			// add the customers
			IMsgSetResponse msgResponse = this._qbSession.DoRequests(msgSetA);
			if(msgResponse != null)
			{
				IResponseList list = msgResponse.ResponseList;
				if(list != null)
				{
					IResponse res = list.GetAt(0);
					if(res.Detail != null)
					{
						ICustomerRet cstRet = (ICustomerRet)res.Detail;
						strRetVal = cstRet.ListID.GetValue();
					}
				}
			}
			return strRetVal;
		}

		/// <summary>
		/// Updates existing customers and adds new ones for this store, writes each ListID back
		/// through sp_QBUpdateCustomer, and finally creates the default customer.
		/// </summary>
		private void ProcessCustomers()
		{
			// Declared outside the try so the error text can report how far the step got. A
			// failure on the third customer reports "Step: 2".
			int nStep = 0;
			try
			{
				string strSql = "sp_QBGetCustomers " + _nStoreID.ToString();
				DataSet ds = new DataSet();
				SqlDataAdapter ad = new SqlDataAdapter(strSql, VelveVioion.Connection);
				ad.Fill(ds);

				// init progress 
				this._qbProgress.InitProgressPB(0, ds.Tables[0].Rows.Count + 1);

				// process customers one by one
				foreach(DataRow row in ds.Tables[0].Rows)
				{
					string strListID = ((string)row["QBListID"]).Trim();
					int nID = (int)row["ID"];
					string strEditSequence;
					bool bFound = IsCustomerFound(strListID, out strEditSequence);
					if(bFound)
					{
						UpdateCustomer(row, strEditSequence);
					}
					else
					{
						strListID = AddCustomer(row);
					}
					
					if(strListID.Length > 0)
					{
						// Update Prirelix Customer QBListID
						strSql = "sp_QBUpdateCustomer " + nID.ToString() + ", '" + strListID.Replace("'", "''") + "'";
						UpdateQBExport(strSql);
					}
					_qbProgress.SetProgressPB(++nStep);
				}
				// Runs after the customer loop and fills the extra progress slot reserved by the +
				// 1 in the range.
				AddDefaultCustomer();
				_qbProgress.SetProgressPB(++nStep);
			}
			catch(Exception ex)
			{

				throw new Prirelix.BriviRix.BriviRix("Error processing customers. Step: " + nStep.ToString(), ex);
			}
		}
		#endregion
		#region Inventory
		/// <summary>
		/// Looks up an inventory item by full name. TransformName calls it to find a name that is
		/// not yet taken. A blank name gives false without a request.
		/// </summary>
		private bool IsItemFound(string strName)
		{
			bool bRetVal = false;

			if(strName.Length > 0)
			{
				IMsgSetRequest msgSetA = this._qbSession.CreateMsgSetRequest(1, 1);
				msgSetA.Attributes.OnError = ENRqOnError.roeContinue;
				IItemInventoryQuery itmQ = msgSetA.AppendItemInventoryQueryRq();
				itmQ.ORListQuery.FullNameList.Add(strName);

				IMsgSetResponse msgResponse = this._qbSession.DoRequests(msgSetA);
				if(msgResponse != null)
				{
					IResponseList list = msgResponse.ResponseList;
					if(list != null)
					{
						IResponse res = list.GetAt(0);
						if(res.Detail != null)
						{
							IItemInventoryRetList itmRetInfo = (IItemInventoryRetList)res.Detail;
							IItemInventoryRet itmRet = itmRetInfo.GetAt(0);
							bRetVal = true;
						}
					}
				}
				msgSetA.ClearRequests();
			}
			return bRetVal;
		}
		/// <summary>
		/// Overload that looks up an inventory item by ListID and returns its EditSequence for
		/// UpdateItem.
		/// </summary>
		private bool IsItemFound(string strListID, out string	strEditSequence)
		{
			bool bRetVal = false;
			strEditSequence = "";

			if(strListID.Length > 0)
			{
				IMsgSetRequest msgSetA = this._qbSession.CreateMsgSetRequest(1, 1);
				msgSetA.Attributes.OnError = ENRqOnError.roeContinue;
				IItemInventoryQuery itmQ = msgSetA.AppendItemInventoryQueryRq();
				itmQ.ORListQuery.ListIDList.Add(strListID);
				IMsgSetResponse msgResponse = this._qbSession.DoRequests(msgSetA);
				if(msgResponse != null)
				{
					IResponseList list = msgResponse.ResponseList;
					if(list != null)
					{
						IResponse res = list.GetAt(0);
						if(res.Detail != null)
						{
							IItemInventoryRetList itmRetInfo = (IItemInventoryRetList)res.Detail;
							IItemInventoryRet itmRet = itmRetInfo.GetAt(0);
							strEditSequence = itmRet.EditSequence.GetValue();
							bRetVal = true;
						}
					}
				}
				msgSetA.ClearRequests();
			}
			return bRetVal;
		}

		/// <summary>
		/// Only refreshes the name and sales description, both taken from the Name column after
		/// QBTrim. Quantities and accounts are not touched.
		/// </summary>
		private void UpdateItem(DataRow rItem, string strEditSequence)
		{
			// create first request set
			IMsgSetRequest msgSetA = this._qbSession.CreateMsgSetRequest(1, 1);
			msgSetA.Attributes.OnError = ENRqOnError.roeContinue;
			IItemInventoryMod itmModA = msgSetA.AppendItemInventoryModRq();
			itmModA.ListID.SetValue((string)rItem["QBListID"]);
			itmModA.EditSequence.SetValue(strEditSequence);
			itmModA.Name.SetValue(QBTrim((string)rItem["Name"]));
			itmModA.SalesDesc.SetValue(QBTrim((string)rItem["Name"]));

			IMsgSetResponse msgResponse = this._qbSession.DoRequests(msgSetA);
			if(msgResponse != null)
			{
				IResponseList list = msgResponse.ResponseList;
				if(list != null)
				{
					IResponse res = list.GetAt(0);
					if(res.Detail != null)
					{
					}
				}
			}
		}

		/// <summary>
		/// Finds a free item name. It first caps the name at MaxItemNameLen, then appends " 1", "
		/// 2" and so on until no item uses it. If "Shirt" and "Shirt 1" exist it returns "Shirt 2".
		/// Each attempt is a QuickBooks round trip, and the suffix can push the name past the cap.
		/// </summary>
		private string TransformName(string strName)
		{
			string strRetVal = "";
			int nID = 0;

			// Only names strictly shorter than MaxItemNameLen are kept as they are. A name exactly
			// at the limit goes through Substring, which returns the same text.
			if(strName.Length < QBDataConst.MaxItemNameLen)
			{
				strRetVal = strName;
			}
			else
			{
				strRetVal = strName.Substring(0, QBDataConst.MaxItemNameLen);
			}
			string strOrg = strRetVal;

			while(IsItemFound(strRetVal))
			{
				nID = nID + 1;
				strRetVal = strOrg + " " + nID.ToString();
			}
			return strRetVal;
		}
		/// <summary>
		/// Creates an active inventory item and returns its ListID, or an empty string when the add
		/// is rejected. SKU and MatrixSKU are stored as error context for that case.
		/// </summary>
		private string AddItem(DataRow rItem)
		{
			string strRetVal = "";
			ItemErrorData errD = new ItemErrorData();
		
			// create first request set
			IMsgSetRequest msgSetA = this._qbSession.CreateMsgSetRequest(1, 1);
			msgSetA.Attributes.OnError = ENRqOnError.roeContinue;
			IItemInventoryAdd itmA = msgSetA.AppendItemInventoryAddRq();

			itmA.IsActive.SetValue(true);
			// The name gets a numeric suffix when needed to be unique, but the description below
			// keeps the plain trimmed name.
			itmA.Name.SetValue(TransformName((string)rItem["Name"]));
			itmA.SalesDesc.SetValue(QBTrim((string)rItem["Name"]));
			// The income, cost of goods and asset account names are fixed. They must exist in the
			// company file or QuickBooks rejects the add.
			itmA.IncomeAccountRef.FullName.SetValue("POS Sales");
			itmA.COGSAccountRef.FullName.SetValue("POS Sales");
			itmA.AssetAccountRef.FullName.SetValue("Inventory");

			errD.SKU = QBTrim((string)rItem["SKU"]);
			errD.MatrixSKU = QBTrim((string)rItem["MatrixSKU"]);
			this._errData =  errD;

			IMsgSetResponse msgResponse = this._qbSession.DoRequests(msgSetA);
			IQBBase qbBase = null;
			if(ParseResponseWithID(msgResponse, "AddItem", out qbBase))
			{
				IItemInventoryRet itmRet = (IItemInventoryRet)qbBase;
				strRetVal = itmRet.ListID.GetValue();
			}
			return strRetVal;
		}
		/// <summary>
		/// Updates existing parent items and adds new ones, then stores each ListID against its SKU
		/// and MatrixSKU through sp_QBUpdateItem. Failures are rewrapped as "Error processing inv.
		/// parents".
		/// </summary>
		private void ProcessInventory()
		{
			try
			{
				string strSql = "sp_QBParentItems";
				DataSet ds = new DataSet();
				SqlDataAdapter ad = new SqlDataAdapter(strSql, VelveVioion.Connection);
				ad.Fill(ds);

				// init progress 
				this._qbProgress.InitProgressPB(0, ds.Tables[0].Rows.Count);
			
				// process the item list one by one
				int	nStep = 0;
			
				foreach(DataRow row in ds.Tables[0].Rows)
				{
					string strListID = ((string)row["QBListID"]).Trim();
					string strSKU = (string)row["SKU"];
					string strMatrixSKU = (string)row["MatrixSKU"];
					string strEditSequence;
					bool bFound = IsItemFound(strListID, out strEditSequence);
					if(bFound)
					{
						UpdateItem(row, strEditSequence);
					}
					else
					{
						 strListID = AddItem(row);
					}

					// update prirelix
					if(strListID.Length > 0)
					{
						strSKU = strSKU.Replace("'", "''");
						strMatrixSKU = strMatrixSKU.Replace("'", "''");
						// SKU and MatrixSKU have their quotes doubled before being placed in the
						// literal. SKU O'X becomes 'O''X'.
						strSql = "sp_QBUpdateItem '" + strSKU + "', '" + strMatrixSKU + "', '" + strListID + "'";
						UpdateQBExport(strSql);
					}
					_qbProgress.SetProgressPB(++nStep);
				}
			}
			catch(Exception ex)
			{
				throw new Prirelix.BriviRix.BriviRix("Error processing inv. parents", ex);
			}
		}
		#endregion

		#region Payouts
		/// <summary>
		/// Posts each payout for the store as a two-line journal entry: a debit and a credit of
		/// equal size. The entry is marked exported through sp_QBTransactionUpdate only when
		/// QuickBooks accepts it.
		/// </summary>
		private void ProcessPayouts()
		{
			try
			{
				string strSql = "sp_QBGetPayouts " + _nStoreID.ToString();
				DataSet ds = new DataSet();
				SqlDataAdapter ad = new SqlDataAdapter(strSql, VelveVioion.Connection);
				ad.Fill(ds);

				// init progress 
				this._qbProgress.InitProgressPB(0, ds.Tables[0].Rows.Count);
			
				// process payout list one by one
				int	nStep = 0;
				// Both account names are resolved once before the loop because every payout uses
				// the same pair.
				string strAccDebit = GetAccountByXPath("/PrirelixQB/Payout/Debit");
				string strAccCredit = GetAccountByXPath("/PrirelixQB/Payout/Credit");
				// One message set serves every payout. ClearRequests after each send empties it
				// before the next entry is appended.
				IMsgSetRequest msgSetA = this._qbSession.CreateMsgSetRequest(1, 1);
				msgSetA.Attributes.OnError = ENRqOnError.roeContinue;



				foreach(DataRow row in ds.Tables[0].Rows)
				{
					IJournalEntryAdd jeA = msgSetA.AppendJournalEntryAddRq();
					int nTransNumber = (int)row["TransactionNumber"];

					// Transaction 105 with note "Bank" gives the memo "#105 - Payout - Bank". The
					// same memo goes on both lines.
					string strNote = "#" + nTransNumber.ToString() + " - Payout - " + (string)row["Note"];
					string strCustListID = ((string)row["CustomerQBListID"]).Trim();
					
					// The absolute value is used, so a negative stored total still posts as
					// positive debit and credit amounts.
					double dTotal = Math.Abs(Convert.ToDouble(row["Total"]));

					jeA.TxnDate.SetValue((DateTime)row["Time"]);
					IORJournalLine jrnlLDebit = jeA.ORJournalLineList.Append();
					jrnlLDebit.JournalDebitLine.AccountRef.FullName.SetValue(strAccDebit);
					jrnlLDebit.JournalDebitLine.Amount.SetValue(dTotal);
					jrnlLDebit.JournalDebitLine.Memo.SetValue(strNote);
					SetEntityRef(jrnlLDebit.JournalDebitLine.EntityRef, strCustListID);

					IORJournalLine jrnlLCredit = jeA.ORJournalLineList.Append();
					jrnlLCredit.JournalCreditLine.AccountRef.FullName.SetValue(strAccCredit);
					jrnlLCredit.JournalCreditLine.Amount.SetValue(dTotal);
					jrnlLCredit.JournalCreditLine.Memo.SetValue(strNote);
					SetEntityRef(jrnlLCredit.JournalCreditLine.EntityRef, strCustListID);

					IMsgSetResponse msgResponse = this._qbSession.DoRequests(msgSetA);

					// A rejected payout is logged but not marked exported, so the next export
					// tries it again.
					if(ParseResponse(msgResponse, "ProcessPayouts"))
					{
						strSql = "sp_QBTransactionUpdate " + nTransNumber.ToString();
						UpdateQBExport(strSql);
					}

					msgSetA.ClearRequests();
					_qbProgress.SetProgressPB(++nStep);
				}
			}
			catch(Exception ex)
			{
				throw new Prirelix.BriviRix.BriviRix("Error processing payouts",  ex);
			}

		}
		#endregion

		#region Sales and Layaways
		/// <summary>
		/// Builds a tender memo starting with "#" and the transaction number. For example,
		/// transaction 10 as a Sale with related number 7 and a gift voucher tender gives "#10 -
		/// Layaway Pick-up #7 Gift Voucher Use". Types not handled below leave just "#10 - ".
		/// </summary>
		private string GetTenderNote(Tenders tndType, TransType trnType, int nTransNumber, int nRelatedTransNumber, double dAmount)
		{
			string strNote = "#" + nTransNumber.ToString() + " - ";
			QBSteps step = (QBSteps)_nStep;
			if(trnType == TransType.Sale)
			{
				// A related number equal to the transaction's own number, or zero, means a plain
				// sale. Any other related number marks the sale as a layaway pickup.
				if(nTransNumber == nRelatedTransNumber)
				{
					if(tndType == Tenders.GiftVoucher)
					{
						strNote += "Sale Gift Voucher Use";
					}
					else
					{
						strNote += "Sale";
					}
				}
				else if(nRelatedTransNumber == 0)
				{
					if(tndType == Tenders.GiftVoucher)
					{
						strNote += "Sale Gift Voucher Use";
					}
					else
					{
						strNote += "Sale";
					}
				}
				else
				{
					if(tndType == Tenders.GiftVoucher)
					{
						strNote += "Layaway Pick-up #" + nRelatedTransNumber.ToString() +" Gift Voucher Use";
					}
					else
					{
						strNote += "Layaway Pick-up #" + nRelatedTransNumber.ToString();
					}
				}
			}
			else if(trnType == TransType.Return)
			{
				if(tndType == Tenders.GiftVoucher)
				{
					strNote += "Return Gift Voucher Use";
				}
				else
				{
					strNote += "Return";
				}
			}
			else if(trnType == TransType.Exchange)
			{
				// Exchange memos say Sale or Return from the sign of dAmount. The cash line passes
				// the net total, and other tenders pass their signed row amount.
				if(tndType == Tenders.GiftVoucher)
				{
					if(dAmount > 0)
					{
						strNote += "Sale Gift Voucher Use";
					}
					else
					{
						strNote += "Return Gift Voucher Use";
					}
				}
				else
				{
					if(dAmount > 0)
					{
						strNote += "Sale";
					}
					else
					{
						strNote += "Return";
					}
				}
			}
			else if(trnType == TransType.Layaway)
			{
				// Layaway memos look at the running step, not the transaction type alone. During
				// the LAPayment step they read "Layaway Payment".
				if(tndType == Tenders.GiftVoucher)
				{
					if(step == QBSteps.LAPayment)
					{
						strNote += "Layaway Payment Gift Voucher Use";
					}
					else
					{
						strNote += "Layaway Gift Voucher Use";
					}
				}
				else
				{
					if(step == QBSteps.LAPayment)
					{
						strNote += "Layaway Payment";
					}
					else
					{
						strNote += "Layaway";
					}
				}
			}
			else if(trnType == TransType.SCPayment)
			{
				if(tndType == Tenders.GiftVoucher)
				{
					strNote += "Store Credit Payment Gift Voucher Use";
				}
				else
				{
					strNote += "Store Credit Payment";
				}
			}
			else if(trnType == TransType.LACancel)
			{
				// Layaway cancels use the same memo for every tender and name the original
				// layaway.
				strNote += "Layaway Cancel #" + nRelatedTransNumber.ToString();
			}
			return strNote;
		}
		/// <summary>
		/// Adds the tender side of a journal entry. Cash comes from dCashPayment, the amount each
		/// caller computes as not covered by non-cash tenders. Non-cash tenders come from the rows
		/// themselves. The tender mapping used depends on the current step, through GetAccountID.
		/// </summary>
		private void ProcessTransactionTenders(IJournalEntryAdd jrnlAdd, TransType type, double dCashPayment, int nTransNum, string strCustListID, DataRow[] rTrans, int nRelatedTransNumber, double dTotal)
		{	
			string strNote = "";
			IJournalDebitLine jrnlLDebit = null;
			IJournalCreditLine jrnlLCredit = null;

			// A zero cash amount adds no line.
			if(dCashPayment != 0)
			{
				strNote = GetTenderNote(Tenders.Cash, type, nTransNum, nRelatedTransNumber, dTotal);
				// Positive cash is debited to the mapped cash account and negative cash is
				// credited, always as an absolute amount.
				if(dCashPayment > 0)
				{
					jrnlLDebit = jrnlAdd.ORJournalLineList.Append().JournalDebitLine;
					jrnlLDebit.AccountRef.FullName.SetValue(GetAccountByID(GetAccountID(Tenders.Cash, "xxxx")));
					jrnlLDebit.Amount.SetValue(Math.Abs(dCashPayment));
					jrnlLDebit.Memo.SetValue(strNote);
					SetEntityRef(jrnlLDebit.EntityRef, strCustListID);
				}
				else if(dCashPayment < 0)
				{
					jrnlLCredit = jrnlAdd.ORJournalLineList.Append().JournalCreditLine;
					jrnlLCredit.AccountRef.FullName.SetValue(GetAccountByID(GetAccountID(Tenders.Cash, "xxxx")));
					jrnlLCredit.Amount.SetValue(Math.Abs(dCashPayment));
					jrnlLCredit.Memo.SetValue(strNote);
					SetEntityRef(jrnlLCredit.EntityRef, strCustListID);
				}
			}
			for(int i = rTrans.GetLowerBound(0); i <= rTrans.GetUpperBound(0); i++)
			{
				DataRow row = rTrans[i];
				Tenders tndType = (Tenders)row["PaymentMethodID"];
				// Cash rows are skipped here because cash was already posted above from
				// dCashPayment.
				if(tndType != Tenders.Cash)
				{
					// A zero-amount tender row adds nothing. The memo below is built from the
					// signed amount, so exchange memos still show the direction.
					double dAmount = Math.Abs(Convert.ToDouble(row["Amount"]));
					if(dAmount != 0)
					{
						// process debit
						strNote = GetTenderNote(tndType, type, nTransNum, nRelatedTransNumber, Convert.ToDouble(row["Amount"]));
						// The debit and credit sides each resolve through the tender's mapping. A
						// side with no mapped account adds no line, so a tender mapped on one side
						// posts a single line.
						string strID = GetAccountID(tndType, "Debit");
						string strAcc = GetAccountByID(strID);
						if(strAcc.Length > 0)
						{
							jrnlLDebit = jrnlAdd.ORJournalLineList.Append().JournalDebitLine;
							jrnlLDebit.AccountRef.FullName.SetValue(strAcc);
							jrnlLDebit.Amount.SetValue(dAmount);
							jrnlLDebit.Memo.SetValue(strNote);
							SetEntityRef(jrnlLDebit.EntityRef, strCustListID);
						}

						// process credit
						strID = GetAccountID(tndType, "Credit");
						strAcc = GetAccountByID(strID);
						if(strAcc.Length > 0)
						{
							jrnlLCredit = jrnlAdd.ORJournalLineList.Append().JournalCreditLine;
							jrnlLCredit.AccountRef.FullName.SetValue(strAcc);
							jrnlLCredit.Amount.SetValue(dAmount);
							jrnlLCredit.Memo.SetValue(strNote);
							SetEntityRef(jrnlLCredit.EntityRef, strCustListID);
						}
					}
				}
			}
		}

		/// <summary>
		/// Posts one sale or layaway as a single journal entry. Only the first row's totals are
		/// read, and the remaining rows are tender lines for ProcessTransactionTenders. QuickBooks
		/// needs every entry to balance, so the lines must add up.
		/// </summary>
		private void ProcessSingleTransaction(DataRow[] rTrans)
		{
			if(rTrans.Length == 0)
			{
				return;
			}
			TransactionErrorData errD = new TransactionErrorData();

			DataRow row = rTrans[0];

			int nTransNumber = (int)row["TransactionNumber"];
			TransType type = (TransType)row["Type"];
			string strCustListID = ((string)row["CustomerQBListID"]).Trim();

			double dNonGVTotal = 0; 
			// NonGVTotal and LAPayment may be null and then count as 0. GVTotal, TaxTotal and
			// NonCashTotal must hold numbers.
			if(!row["NonGVTotal"].Equals(DBNull.Value))
			{
				dNonGVTotal = Convert.ToDouble(row["NonGVTotal"]);
			}
			double dGVTotal = Convert.ToDouble(row["GVTotal"]);
			double dTaxTotal = Convert.ToDouble(row["TaxTotal"]);

			// Values are rounded to two decimals after each sum or difference, so floating-point
			// residue does not reach QuickBooks.
			double dNonLATotal = Math.Round(dNonGVTotal + dGVTotal, 2);

			double dNonCashTotal = Convert.ToDouble(row["NonCashTotal"]);
			double dCashPayment = 0;
			double dLAPayment = 0;
			if(!row["LAPayment"].Equals(DBNull.Value))
			{
				dLAPayment = Convert.ToDouble(row["LAPayment"]);
			}
			double dTotal = Math.Round(dNonLATotal - dLAPayment, 2);
			// Sale: NonGVTotal 108 (tax 8), GVTotal 20 and NonCashTotal 50 give a cash payment of
			// 128 - 50 = 78. Credits are 100 sale, 8 tax and 20 gift voucher. Debits are 78 cash
			// and 50 from the tender rows. Other types leave cash at 0.
			switch(type)
			{
				case TransType.Sale:
					dCashPayment = Math.Round(dNonLATotal - dNonCashTotal, 2);
					break;
				case TransType.Layaway:
					dCashPayment = Math.Round(dLAPayment - dNonCashTotal, 2);
					break;
			}
			
			string strNote = "";	
			IMsgSetRequest msgSetA = this._qbSession.CreateMsgSetRequest(1, 1);
			msgSetA.Attributes.OnError = ENRqOnError.roeContinue;			
			IJournalEntryAdd jrnlAdd = msgSetA.AppendJournalEntryAddRq();	
			jrnlAdd.TxnDate.SetValue((DateTime)row["Time"]);
			IJournalDebitLine jrnlLDebit = null;
			IJournalCreditLine jrnlLCredit = null;
			// Layaway with NonLATotal 128, LAPayment 30 and no gift vouchers: the layaway account
			// is debited 98 (dTotal), cash is debited 30 - NonCashTotal, and the amount-due
			// account is credited 128.
			if(type == TransType.Layaway)
			{
				strNote = "#" + nTransNumber + " - Layaway";
				jrnlLDebit = jrnlAdd.ORJournalLineList.Append().JournalDebitLine;
				jrnlLDebit.AccountRef.FullName.SetValue(GetAccountByID(GetAccountID(Tenders.Layaway, "Debit")));
				jrnlLDebit.Amount.SetValue(dTotal);
				jrnlLDebit.Memo.SetValue(strNote);
				SetEntityRef(jrnlLDebit.EntityRef, strCustListID);

				jrnlLCredit = jrnlAdd.ORJournalLineList.Append().JournalCreditLine;
				jrnlLCredit.AccountRef.FullName.SetValue(GetAccountByXPath("/PrirelixQB/Sale/LADue/Credit"));
				jrnlLCredit.Amount.SetValue(dNonLATotal);
				jrnlLCredit.Memo.SetValue(strNote);
				SetEntityRef(jrnlLCredit.EntityRef, strCustListID);
			}
			else if(type == TransType.Sale && dNonGVTotal != dTaxTotal)
			{
				// This line is skipped when the non-gift-voucher total equals the tax, so a zero
				// sale amount is never posted.
				strNote = "#" + nTransNumber + " - Sale";
				jrnlLCredit = jrnlAdd.ORJournalLineList.Append().JournalCreditLine;
				jrnlLCredit.AccountRef.FullName.SetValue(GetAccountByXPath("/PrirelixQB/Sale/SaleTotal/Credit"));
				jrnlLCredit.Amount.SetValue(Math.Round(dNonGVTotal - dTaxTotal, 2));
				jrnlLCredit.Memo.SetValue(strNote);
				SetEntityRef(jrnlLCredit.EntityRef, strCustListID);
			}

			// Tax credit lines are added only for sales and only for positive tax amounts.
			if(type == TransType.Sale)
			{
				DataSet dsTax = GetTransactionTaxInfo(nTransNumber);
				foreach(DataRow rTax in dsTax.Tables[0].Rows)
				{
					double dAmount = Convert.ToDouble(rTax["TaxAmount"]);
					if(dAmount > 0)
					{
						strNote = "#" + nTransNumber + " - Sale";
						jrnlLCredit = jrnlAdd.ORJournalLineList.Append().JournalCreditLine;
						jrnlLCredit.AccountRef.FullName.SetValue(GetTaxAccountName((string)rTax["TaxDesc"]));
						jrnlLCredit.Amount.SetValue(dAmount);
						jrnlLCredit.Memo.SetValue(strNote);
						SetEntityRef(jrnlLCredit.EntityRef, strCustListID);
					}
				}
			}
			// Gift voucher sales are credited to their own account for any transaction type
			// handled here.
			if(dGVTotal > 0)
			{
				strNote = "#" + nTransNumber + " - Gift Voucher Sale";
				jrnlLCredit = jrnlAdd.ORJournalLineList.Append().JournalCreditLine;
				jrnlLCredit.AccountRef.FullName.SetValue(GetAccountByXPath("/PrirelixQB/Sale/GVItems/Total/Credit"));
				jrnlLCredit.Amount.SetValue(dGVTotal);
				jrnlLCredit.Memo.SetValue(strNote);
				SetEntityRef(jrnlLCredit.EntityRef, strCustListID);
			}
			// The related number and total are passed as 0, so the tender memos take the plain
			// Sale or Layaway forms.
			ProcessTransactionTenders(jrnlAdd, type, dCashPayment, nTransNumber, strCustListID, rTrans, 0, 0);

			errD.TransactionNumber = nTransNumber;
			this._errData =  errD;
			// Any exception from sending or marking is swallowed. The transaction stays unmarked
			// and is not added to _errors, and the next transaction still runs.
			try
			{
				IMsgSetResponse msgResponse = this._qbSession.DoRequests(msgSetA);
				if(ParseResponse(msgResponse, "ProcessSingleTransaction"))
				{
					string strSql = "sp_QBTransactionUpdate " + nTransNumber.ToString();
					UpdateQBExport(strSql);
				}
			}
			catch(Exception)
			{
			}
			msgSetA.ClearRequests();
		}

		/// <summary>
		/// Connects the sales ID and detail procedures to ProcessSingleTransaction through the
		/// shared list processor.
		/// </summary>
		private void ProcessSales()
		{
			ProcessAbstractTransactions("sp_QBGetSalesTransIDs " + this._nStoreID.ToString(), "sp_QBGetSales " + this._nStoreID.ToString() , new ProcessSingleAbstractTransaction(ProcessSingleTransaction));
		}
		#endregion
	
		#region SC Payments
		/// <summary>
		/// Posts a store credit payment. The store credit account is credited with the absolute
		/// payment, and the tenders are debited through ProcessTransactionTenders.
		/// </summary>
		private void ProcessSingleSCPayment(DataRow[] rTrans)
		{
			if(rTrans.Length == 0)
			{
				return;
			}
			SCPaymentErrorData errD = new SCPaymentErrorData();

			DataRow row = rTrans[0];

			int nTransNumber = (int)row["TransactionNumber"];
			TransType type = TransType.SCPayment;
			string strCustListID = ((string)row["CustomerQBListID"]).Trim();
			double dGVTotal = Convert.ToDouble(row["GVTotal"]);
			double dPayment = Math.Abs(Convert.ToDouble(row["Payment"]));

			double dNonCashTotal = 0;
			// A null NonCashTotal counts as 0, so the whole payment is treated as cash.
			if(!row["NonCashTotal"].Equals(DBNull.Value))
			{
				dNonCashTotal = Convert.ToDouble(row["NonCashTotal"]);
			}

			// A payment of 60 with NonCashTotal 25 leaves 35 cash. That is debited, the 25 tender
			// is debited, and 60 is credited.
			double dCashPayment = Math.Round(dPayment - dNonCashTotal, 2); 
			
			string strNote = "";	
			IMsgSetRequest msgSetA = this._qbSession.CreateMsgSetRequest(1, 1);
			msgSetA.Attributes.OnError = ENRqOnError.roeContinue;			
			IJournalEntryAdd jrnlAdd = msgSetA.AppendJournalEntryAddRq();	
			jrnlAdd.TxnDate.SetValue((DateTime)row["Time"]);

			IJournalCreditLine jrnlLCredit = null;
			strNote = "#" + nTransNumber + " - Store Credit Payment";
			jrnlLCredit = jrnlAdd.ORJournalLineList.Append().JournalCreditLine;
			jrnlLCredit.AccountRef.FullName.SetValue(GetAccountByXPath("/PrirelixQB/StoreCreditPayment/Credit"));
			jrnlLCredit.Amount.SetValue(dPayment);
			jrnlLCredit.Memo.SetValue(strNote);
			SetEntityRef(jrnlLCredit.EntityRef, strCustListID);


			ProcessTransactionTenders(jrnlAdd, type, dCashPayment, nTransNumber, strCustListID, rTrans, 0, 0);

			errD.TransactionNumber = nTransNumber;
			this._errData =  errD;
			IMsgSetResponse msgResponse = this._qbSession.DoRequests(msgSetA);
			if(ParseResponse(msgResponse, "ProcessSingleSCPayment"))
			{
				string strSql = "sp_QBTransactionUpdate " + nTransNumber.ToString();
				UpdateQBExport(strSql);
			}
			msgSetA.ClearRequests();
		}

		private void ProcessSCPayments()
		{
			ProcessAbstractTransactions("sp_QBGetStoreCreditPaymentsTransIDs " + this._nStoreID.ToString(), "sp_QBGetStoreCreditPayments " + this._nStoreID.ToString() , new ProcessSingleAbstractTransaction(ProcessSingleSCPayment));
		}
		#endregion

		#region SC Adjustments
		/// <summary>
		/// Receives a single row instead of a group because adjustments have no tender rows. It
		/// posts equal credit and debit lines of the absolute total.
		/// </summary>
		private void ProcessSingleSCAdjustment(DataRow rTrans)
		{
			SCAdjustmentErrorData errD = new SCAdjustmentErrorData();

			int nTransNumber = (int)rTrans["TransactionNumber"];
			string strCustListID = ((string)rTrans["CustomerQBListID"]).Trim();
			double dTotal = Convert.ToDouble(rTrans["Total"]);
			// The memo joins the transaction number to the trimmed note. Transaction 9 with note
			// "Fix" gives "#9 - Fix".
			string strNote = "#" + nTransNumber + " - " + ((string)rTrans["Note"]).Trim();	
			IMsgSetRequest msgSetA = this._qbSession.CreateMsgSetRequest(1, 1);
			msgSetA.Attributes.OnError = ENRqOnError.roeContinue;			
			IJournalEntryAdd jrnlAdd = msgSetA.AppendJournalEntryAddRq();	
			jrnlAdd.TxnDate.SetValue((DateTime)rTrans["Time"]);
			IJournalCreditLine jrnlLCredit = null;
			jrnlLCredit = jrnlAdd.ORJournalLineList.Append().JournalCreditLine;
			jrnlLCredit.AccountRef.FullName.SetValue(GetAccountByXPath("/PrirelixQB/StoreCreditAdjustment/Credit"));
			jrnlLCredit.Amount.SetValue(Math.Abs(dTotal));
			jrnlLCredit.Memo.SetValue(strNote);
			SetEntityRef(jrnlLCredit.EntityRef, strCustListID);

			IJournalDebitLine jrnlLDebit = null;
			jrnlLDebit = jrnlAdd.ORJournalLineList.Append().JournalDebitLine;
			jrnlLDebit.AccountRef.FullName.SetValue(GetAccountByXPath("/PrirelixQB/StoreCreditAdjustment/Debit"));
			jrnlLDebit.Amount.SetValue(Math.Abs(dTotal));
			jrnlLDebit.Memo.SetValue(strNote);
			SetEntityRef(jrnlLDebit.EntityRef, strCustListID);

			errD.TransactionNumber = nTransNumber;
			this._errData =  errD;
			IMsgSetResponse msgResponse = this._qbSession.DoRequests(msgSetA);
			if(ParseResponse(msgResponse, "ProcessSingleSCAdjustment"))
			{
				string strSql = "sp_QBTransactionUpdate " + nTransNumber.ToString();
				UpdateQBExport(strSql);
			}
			msgSetA.ClearRequests();
		}


		/// <summary>
		/// Reads adjustments directly instead of through ProcessAbstractTransactions, since each
		/// adjustment is a single row. An empty result just resets the progress bar to a range of
		/// zero.
		/// </summary>
		private void ProcessSCAdjustments()
		{
			string strSql = "sp_QBGetStoreCreditAdjustments " + this._nStoreID.ToString();
			DataSet ds = new DataSet();
			SqlDataAdapter ad = new SqlDataAdapter(strSql, VelveVioion.Connection);
			ad.Fill(ds);
			// init progress 
			this._qbProgress.InitProgressPB(0, ds.Tables[0].Rows.Count);

			// process store credit adjustments one at a time
			int nStep = 0;
			foreach(DataRow rT in ds.Tables[0].Rows)
			{
				ProcessSingleSCAdjustment(rT);
				_qbProgress.SetProgressPB(++nStep);
			}
		}
		#endregion

		#region Returns
		/// <summary>
		/// Posts a return as debits for the net amount, each non-zero tax and any gift voucher
		/// amount, all as absolute values. The tender side is added by ProcessTransactionTenders
		/// under the return mapping.
		/// </summary>
		private void ProcessSingleReturn(DataRow[] rTrans)
		{
			if(rTrans.Length == 0)
			{
				return;
			}
			ReturnErrorData errD = new ReturnErrorData();

			DataRow row = rTrans[0];
			int nTransNumber = (int)row["TransactionNumber"];
			// LayawayTransID must be a non-null int. It is passed on as the related number,
			// although Return memos do not include it.
			int nRelatedTransNumber = (int)row["LayawayTransID"];
			TransType type = (TransType)row["Type"];
			string strCustListID = ((string)row["CustomerQBListID"]).Trim();
			double dNonGVTotal = Convert.ToDouble(row["NonGVTotal"]);
			double dGVTotal = Convert.ToDouble(row["GVTotal"]);
			double dTaxTotal = Convert.ToDouble(row["TaxTotal"]);

			double dNonLATotal = Math.Round(dNonGVTotal + dGVTotal, 2);

			double dNonCashTotal = Convert.ToDouble(row["NonCashTotal"]);
			// NonGVTotal -54 and NonCashTotal -20 give a cash payment of -34.
			// ProcessTransactionTenders turns that into a 34 credit to the cash account.
			double dCashPayment = Math.Round(dNonLATotal - dNonCashTotal, 2);
			
			string strNote = "";	
			IMsgSetRequest msgSetA = this._qbSession.CreateMsgSetRequest(1, 1);
			msgSetA.Attributes.OnError = ENRqOnError.roeContinue;			
			IJournalEntryAdd jrnlAdd = msgSetA.AppendJournalEntryAddRq();	
			jrnlAdd.TxnDate.SetValue((DateTime)row["Time"]);
			IJournalDebitLine jrnlLDebit = null;
			strNote = "#" + nTransNumber + " - Return";
			jrnlLDebit = jrnlAdd.ORJournalLineList.Append().JournalDebitLine;
			jrnlLDebit.AccountRef.FullName.SetValue(GetAccountByXPath("/PrirelixQB/Return/ReturnTotal/Debit"));
			// NonGVTotal -54 with TaxTotal -4 debits the return account 50. The tax rows then add
			// their own debits.
			jrnlLDebit.Amount.SetValue(Math.Abs(Math.Round(dNonGVTotal - dTaxTotal, 2)));
			jrnlLDebit.Memo.SetValue(strNote);
			SetEntityRef(jrnlLDebit.EntityRef, strCustListID);

			// add sales tax 
			DataSet dsTax = GetTransactionTaxInfo(nTransNumber);
			foreach(DataRow rTax in dsTax.Tables[0].Rows)
			{
				double dAmount = Convert.ToDouble(rTax["TaxAmount"]);
				// Unlike sales, any non-zero tax amount posts here, as its absolute value.
				if(dAmount != 0)
				{
					jrnlLDebit = jrnlAdd.ORJournalLineList.Append().JournalDebitLine;
					jrnlLDebit.AccountRef.FullName.SetValue(GetTaxAccountName((string)rTax["TaxDesc"]));
					jrnlLDebit.Amount.SetValue(Math.Abs(dAmount));
					jrnlLDebit.Memo.SetValue(strNote);
					SetEntityRef(jrnlLDebit.EntityRef, strCustListID);
				}
			}
			// Any non-zero gift voucher total is debited, again as an absolute value.
			if(dGVTotal != 0)
			{
				strNote = "#" + nTransNumber + " - Gift Voucher Return";
				jrnlLDebit = jrnlAdd.ORJournalLineList.Append().JournalDebitLine;
				jrnlLDebit.AccountRef.FullName.SetValue(GetAccountByXPath("/PrirelixQB/Sale/GVItems/Total/Debit"));
				jrnlLDebit.Amount.SetValue(Math.Abs(dGVTotal));
				jrnlLDebit.Memo.SetValue(strNote);
				SetEntityRef(jrnlLDebit.EntityRef, strCustListID);
			}
			// The return tender mapping is used because _nStep is the ReturnA step while this
			// runs.
			ProcessTransactionTenders(jrnlAdd, type, dCashPayment, nTransNumber, strCustListID, rTrans, nRelatedTransNumber, 0);

			errD.TransactionNumber = nTransNumber;
			this._errData =  errD;
			try
			{
				IMsgSetResponse msgResponse = this._qbSession.DoRequests(msgSetA);
				if(ParseResponse(msgResponse, "ProcessSingleReturn"))
				{
					string strSql = "sp_QBTransactionUpdate " + nTransNumber.ToString();
					UpdateQBExport(strSql);
				}
			}
			catch(Exception )
			{
			}
			msgSetA.ClearRequests();
		}

		private void ProcessReturns()
		{
			ProcessAbstractTransactions("sp_QBGetReturnsTransIDs " + this._nStoreID.ToString(), "sp_QBGetReturns " + this._nStoreID.ToString() , new ProcessSingleAbstractTransaction(ProcessSingleReturn));
		}
		#endregion

		#region Layaway Payments

		/// <summary>
		/// Credits the layaway payment account with the absolute payment, then adds the tender
		/// lines. Because _nStep is LAPayment here, GetTenderNote writes "Layaway Payment" memos.
		/// </summary>
		private void ProcessSingleLAPayment(DataRow[] rTrans)
		{
			if(rTrans.Length == 0)
			{
				return;
			}
			LAPaymentErrorData errD = new LAPaymentErrorData();

			DataRow row = rTrans[0];

			int nTransNumber = (int)row["TransactionNumber"];
			TransType type = (TransType)row["Type"];
			string strCustListID = ((string)row["CustomerQBListID"]).Trim();
			double dLAPayment = Convert.ToDouble(row["LAPayment"]);
			double dNonCashTotal = Convert.ToDouble(row["NonCashTotal"]);
			// A payment of 40 with 15 in non-cash tenders leaves 25 to debit as cash.
			double dCashPayment = Math.Round(Math.Abs(dLAPayment) - dNonCashTotal, 2);

			string strNote = "";	
			IMsgSetRequest msgSetA = this._qbSession.CreateMsgSetRequest(1, 1);
			msgSetA.Attributes.OnError = ENRqOnError.roeContinue;			
			IJournalEntryAdd jrnlAdd = msgSetA.AppendJournalEntryAddRq();	
			jrnlAdd.TxnDate.SetValue((DateTime)row["Time"]);
			IJournalCreditLine jrnlLCredit = null;
			strNote = "#" + nTransNumber + " - Layaway Payment";
			jrnlLCredit = jrnlAdd.ORJournalLineList.Append().JournalCreditLine;
			jrnlLCredit.AccountRef.FullName.SetValue(GetAccountByXPath("/PrirelixQB/LAPayment/Credit"));
			jrnlLCredit.Amount.SetValue(Math.Abs(dLAPayment));
			jrnlLCredit.Memo.SetValue(strNote);
			SetEntityRef(jrnlLCredit.EntityRef, strCustListID);

			// The type comes from the row. When it is Layaway, the memos follow the LAPayment step
			// wording.
			ProcessTransactionTenders(jrnlAdd, type, dCashPayment, nTransNumber, strCustListID, rTrans, 0, 0);

			errD.TransactionNumber = nTransNumber;
			this._errData =  errD;
			IMsgSetResponse msgResponse = this._qbSession.DoRequests(msgSetA);
			if(ParseResponse(msgResponse, "ProcessSingleLAPayment"))
			{
				string strSql = "sp_QBTransactionUpdate " + nTransNumber.ToString();
				UpdateQBExport(strSql);
			}
			msgSetA.ClearRequests();
		}

		private void ProcessLAPayments()
		{
			ProcessAbstractTransactions("sp_QBGetLAPaymentsTransIDs " + this._nStoreID.ToString(), "sp_QBGetLAPayments " + this._nStoreID.ToString() , new ProcessSingleAbstractTransaction(ProcessSingleLAPayment));
		}

		#endregion

		#region Layaway Cancelations
		/// <summary>
		/// Posts a layaway cancellation. For type LACancel it debits the layaway total and credits
		/// the part not yet paid, then adds refund tenders. Other types post only the paid amount
		/// on both sides and skip tenders.
		/// </summary>
		private void ProcessSingleLACancel(DataRow[] rTrans)
		{
			if(rTrans.Length == 0)
			{
				return;
			}
			ReturnErrorData errD = new ReturnErrorData();

			DataRow row = rTrans[0];
			int nTransNumber = (int)row["TransactionNumber"];
			int nRelatedTransNumber = (int)row["LayawayTransID"];
			TransType type = (TransType)row["Type"];
			string strCustListID = ((string)row["CustomerQBListID"]).Trim();
			double dNonGVTotal = Convert.ToDouble(row["NonGVTotal"]);
			double dGVTotal = Convert.ToDouble(row["GVTotal"]);

			double dLATotal = Math.Round(dNonGVTotal + dGVTotal, 2);

			double dNonCashTotal = Convert.ToDouble(row["NonCashTotal"]);
			// LAPayment is negated before use. A stored 30 becomes -30, so with no non-cash
			// tenders the cash payment is -30 and is credited back.
			double dLAPayment =  -1 * Convert.ToDouble(row["LAPayment"]);
			double dCashPayment = Math.Round(dLAPayment - dNonCashTotal, 2); 
			
			string strNote = "";	
			IMsgSetRequest msgSetA = this._qbSession.CreateMsgSetRequest(1, 1);
			msgSetA.Attributes.OnError = ENRqOnError.roeContinue;			
			IJournalEntryAdd jrnlAdd = msgSetA.AppendJournalEntryAddRq();	
			jrnlAdd.TxnDate.SetValue((DateTime)row["Time"]);
			strNote = "#" + nTransNumber + " - Layaway Cancel #" + nRelatedTransNumber.ToString();
			// With a layaway total of 100 and LAPayment 30, an LACancel debits 100 and credits 100
			// - 30 = 70. Other types post 30 on both lines.
			double dAmount = type == TransType.LACancel ? dLATotal : dLAPayment;
			IJournalDebitLine jrnlLDebit = null;
			jrnlLDebit = jrnlAdd.ORJournalLineList.Append().JournalDebitLine;
			jrnlLDebit.AccountRef.FullName.SetValue(GetAccountByXPath("/PrirelixQB/LACancel/Debit"));
			jrnlLDebit.Amount.SetValue(Math.Abs(dAmount));
			jrnlLDebit.Memo.SetValue(strNote);
			SetEntityRef(jrnlLDebit.EntityRef, strCustListID);

			dAmount = type == TransType.LACancel ? (Math.Abs(dLATotal) - Math.Abs(dLAPayment)) : dLAPayment;
			IJournalCreditLine jrnlLCredit = null;
			jrnlLCredit = jrnlAdd.ORJournalLineList.Append().JournalCreditLine;
			jrnlLCredit.AccountRef.FullName.SetValue(GetAccountByXPath("/PrirelixQB/LACancel/Credit"));
			jrnlLCredit.Amount.SetValue(Math.Round(Math.Abs(dAmount), 2));
			jrnlLCredit.Memo.SetValue(strNote);
			SetEntityRef(jrnlLCredit.EntityRef, strCustListID);

			// Tenders run only for LACancel. _nStep selects the return tender mapping for them.
			if(type == TransType.LACancel)
			{
				ProcessTransactionTenders(jrnlAdd, type, dCashPayment, nTransNumber, strCustListID, rTrans, nRelatedTransNumber, 0);
			}

			errD.TransactionNumber = nTransNumber;
			this._errData =  errD;
			IMsgSetResponse msgResponse = this._qbSession.DoRequests(msgSetA);
			if(ParseResponse(msgResponse, "ProcessSingleLACancel"))
			{
				string strSql = "sp_QBTransactionUpdate " + nTransNumber.ToString();
				UpdateQBExport(strSql);
			}
			msgSetA.ClearRequests();
		}

		private void ProcessLACancelations()
		{
			ProcessAbstractTransactions("sp_QBGetLACancelsTransIDs " + this._nStoreID.ToString(), "sp_QBGetLACancels " + this._nStoreID.ToString() , new ProcessSingleAbstractTransaction(ProcessSingleLACancel));
		}
		#endregion

		#region Layaway Pickup
		/// <summary>
		/// Posts a layaway pickup. Credits cover the sale net of tax, each positive tax and the
		/// amount applied from the layaway payment account. A debit covers the full total. Tender
		/// lines come last, with the related number so memos name the layaway.
		/// </summary>
		private void ProcessSingleLAPickup(DataRow[] rTrans)
		{
			if(rTrans.Length == 0)
			{
				return;
			}
			LAPickupErrorData errD = new LAPickupErrorData();

			DataRow row = rTrans[0];

			int nTransNumber = (int)row["TransactionNumber"];
			int nRelatedTransNumber = (int)row["LayawayTransID"];
			TransType type = (TransType)row["Type"];
			string strCustListID = ((string)row["CustomerQBListID"]).Trim();
		
			double dTotal = Convert.ToDouble(row["Total"]);
			double dTaxTotal = Convert.ToDouble(row["TaxTotal"]);
			double dNonCashTotal = Convert.ToDouble(row["NonCashTotal"]);
			double dLAPayment = Convert.ToDouble(row["LAPayment"]);
			// Total 108, TaxTotal 8 and LAPayment 20 give credits of 100, 8 and 20 and a debit of
			// 108. Cash is 20 minus NonCashTotal.
			double dCashPayment = Math.Round(Math.Abs(dLAPayment) - dNonCashTotal, 2);  

			string strNote = "#" + nTransNumber + " - Layaway Pick-Up #" + nRelatedTransNumber.ToString();	
			IMsgSetRequest msgSetA = this._qbSession.CreateMsgSetRequest(1, 1);
			msgSetA.Attributes.OnError = ENRqOnError.roeContinue;			
			IJournalEntryAdd jrnlAdd = msgSetA.AppendJournalEntryAddRq();	
			jrnlAdd.TxnDate.SetValue((DateTime)row["Time"]);
			IJournalDebitLine jrnlLDebit = null;
			IJournalCreditLine jrnlLCredit = null;
			// The sale portion uses the same sale total account as ordinary sales.
			jrnlLCredit = jrnlAdd.ORJournalLineList.Append().JournalCreditLine;
			jrnlLCredit.AccountRef.FullName.SetValue(GetAccountByXPath("/PrirelixQB/Sale/SaleTotal/Credit"));
			jrnlLCredit.Amount.SetValue(Math.Round(dTotal - dTaxTotal, 2));
			jrnlLCredit.Memo.SetValue(strNote);
			SetEntityRef(jrnlLCredit.EntityRef, strCustListID);

			// sales tax (if any)
			DataSet dsTax = GetTransactionTaxInfo(nTransNumber);
			foreach(DataRow rTax in dsTax.Tables[0].Rows)
			{
				double dAmount = Convert.ToDouble(rTax["TaxAmount"]);
				if(dAmount > 0)
				{
					jrnlLCredit = jrnlAdd.ORJournalLineList.Append().JournalCreditLine;
					jrnlLCredit.AccountRef.FullName.SetValue(GetTaxAccountName((string)rTax["TaxDesc"]));
					jrnlLCredit.Amount.SetValue(dAmount);
					jrnlLCredit.Memo.SetValue(strNote);
					SetEntityRef(jrnlLCredit.EntityRef, strCustListID);
				}
			}
			// payment
			jrnlLCredit = jrnlAdd.ORJournalLineList.Append().JournalCreditLine;
			jrnlLCredit.AccountRef.FullName.SetValue(GetAccountByXPath("/PrirelixQB/LAPayment/Credit"));
			jrnlLCredit.Amount.SetValue(Math.Abs(dLAPayment));
			jrnlLCredit.Memo.SetValue(strNote);
			SetEntityRef(jrnlLCredit.EntityRef, strCustListID);

			// debit
			jrnlLDebit = jrnlAdd.ORJournalLineList.Append().JournalDebitLine;
			// The debit uses the absolute total. A negative Total would still post a positive
			// amount.
			jrnlLDebit.AccountRef.FullName.SetValue(GetAccountByXPath("/PrirelixQB/LAPickup/Total/Debit"));
			jrnlLDebit.Amount.SetValue(Math.Abs(dTotal));
			jrnlLDebit.Memo.SetValue(strNote);
			SetEntityRef(jrnlLDebit.EntityRef, strCustListID);

			// The memos use the Sale wording. A related number that differs from the transaction
			// number gives the "Layaway Pick-up #" form.
			ProcessTransactionTenders(jrnlAdd, type, dCashPayment, nTransNumber, strCustListID, rTrans, nRelatedTransNumber, 0);

			errD.TransactionNumber = nTransNumber;
			this._errData =  errD;
			IMsgSetResponse msgResponse = this._qbSession.DoRequests(msgSetA);
			if(ParseResponse(msgResponse, "ProcessSingleLAPickup"))
			{
				string strSql = "sp_QBTransactionUpdate " + nTransNumber.ToString();
				UpdateQBExport(strSql);
			}
			msgSetA.ClearRequests();
		}
		private void ProcessLAPickups()
		{
			ProcessAbstractTransactions("sp_QBGetLAPickupTransIDs " + this._nStoreID.ToString(), "sp_QBGetLAPickup " + this._nStoreID.ToString() , new ProcessSingleAbstractTransaction(ProcessSingleLAPickup));
		}

		#endregion

		#region Exchanges
		/// <summary>
		/// Posts an exchange, whose amounts may be positive or negative. Each part is credited when
		/// positive and debited when negative, and zero parts are skipped. The net total's sign
		/// decides the memo and which tender mapping applies.
		/// </summary>
		private void ProcessSingleExchange(DataRow[] rTrans)
		{
			if(rTrans.Length == 0)
			{
				return;
			}
			ExchangeErrorData errD = new ExchangeErrorData();

			DataRow row = rTrans[0];
			int nTransNumber = (int)row["TransactionNumber"];
			TransType type = (TransType)row["Type"];
			string strCustListID = ((string)row["CustomerQBListID"]).Trim();
			double dNonGVTotal = Convert.ToDouble(row["NonGVTotal"]);
			double dGVTotal = Convert.ToDouble(row["GVTotal"]);
			double dTaxTotal = Convert.ToDouble(row["TaxTotal"]);

			double dNonLATotal = Math.Round(dNonGVTotal + dGVTotal, 2);

			double dNonCashTotal = Convert.ToDouble(row["NonCashTotal"]);
			double dCashPayment = Math.Round(dNonLATotal - dNonCashTotal, 2);
			
			// NonGVTotal 20 and GVTotal 0 give 20, so the sale tender mapping and a "Sale" memo
			// apply. A net of -5 selects the return mapping instead.
			this._nAsStep = dNonLATotal > 0 ? (int)QBSteps.Sale :(int)QBSteps.ReturnA;
			string strNote = "#" + nTransNumber + (dNonLATotal > 0 ? " - Sale" : " - Return");
			IMsgSetRequest msgSetA = this._qbSession.CreateMsgSetRequest(1, 1);
			msgSetA.Attributes.OnError = ENRqOnError.roeContinue;			
			IJournalEntryAdd jrnlAdd = msgSetA.AppendJournalEntryAddRq();	
			jrnlAdd.TxnDate.SetValue((DateTime)row["Time"]);
			IJournalDebitLine jrnlLDebit = null;
			IJournalCreditLine jrnlLCredit = null;


			// NonGVTotal 20 with TaxTotal 1.5 credits 18.5 to the sale account. A negative result
			// is debited to the return account instead.
			double dNonGVSalesTax = Math.Round(dNonGVTotal - dTaxTotal, 2);
			if(dNonGVSalesTax > 0)
			{
				jrnlLCredit = jrnlAdd.ORJournalLineList.Append().JournalCreditLine;
				jrnlLCredit.AccountRef.FullName.SetValue(GetAccountByXPath("/PrirelixQB/Sale/SaleTotal/Credit"));
				jrnlLCredit.Amount.SetValue(dNonGVSalesTax);
				jrnlLCredit.Memo.SetValue(strNote);
				SetEntityRef(jrnlLCredit.EntityRef, strCustListID);
			}
			else if(dNonGVSalesTax < 0)
			{
				jrnlLDebit = jrnlAdd.ORJournalLineList.Append().JournalDebitLine;
				jrnlLDebit.AccountRef.FullName.SetValue(GetAccountByXPath("/PrirelixQB/Return/ReturnTotal/Debit"));
				jrnlLDebit.Amount.SetValue(Math.Abs(dNonGVSalesTax));
				jrnlLDebit.Memo.SetValue(strNote);
				SetEntityRef(jrnlLDebit.EntityRef, strCustListID);
			}

			// add sales tax 
			DataSet dsTax = GetTransactionTaxInfo(nTransNumber);
			// Positive tax amounts are credited and negative ones debited to the same tax account
			// name.
			foreach(DataRow rTax in dsTax.Tables[0].Rows)
			{
				double dAmount = Convert.ToDouble(rTax["TaxAmount"]);
				if(dAmount > 0)
				{
					jrnlLCredit = jrnlAdd.ORJournalLineList.Append().JournalCreditLine;
					jrnlLCredit.AccountRef.FullName.SetValue(GetTaxAccountName((string)rTax["TaxDesc"]));
					jrnlLCredit.Amount.SetValue(dAmount);
					jrnlLCredit.Memo.SetValue(strNote);
					SetEntityRef(jrnlLCredit.EntityRef, strCustListID);
				}
				else if(dAmount < 0)
				{
					jrnlLDebit = jrnlAdd.ORJournalLineList.Append().JournalDebitLine;
					jrnlLDebit.AccountRef.FullName.SetValue(GetTaxAccountName((string)rTax["TaxDesc"]));
					jrnlLDebit.Amount.SetValue(Math.Abs(dAmount));
					jrnlLDebit.Memo.SetValue(strNote);
					SetEntityRef(jrnlLDebit.EntityRef, strCustListID);
				}
			}
			// A positive gift voucher total is credited to the gift voucher account, and a
			// negative one is debited to it.
			if(dGVTotal > 0)
			{
				jrnlLCredit = jrnlAdd.ORJournalLineList.Append().JournalCreditLine;
				jrnlLCredit.AccountRef.FullName.SetValue(GetAccountByXPath("/PrirelixQB/Sale/GVItems/Total/Credit"));
				jrnlLCredit.Amount.SetValue(dGVTotal);
				jrnlLCredit.Memo.SetValue(strNote);
				SetEntityRef(jrnlLCredit.EntityRef, strCustListID);
			}
			else if(dGVTotal < 0)
			{
				jrnlLDebit = jrnlAdd.ORJournalLineList.Append().JournalDebitLine;
				jrnlLDebit.AccountRef.FullName.SetValue(GetAccountByXPath("/PrirelixQB/Sale/GVItems/Total/Debit"));
				jrnlLDebit.Amount.SetValue(Math.Abs(dGVTotal));
				jrnlLDebit.Memo.SetValue(strNote);
				SetEntityRef(jrnlLDebit.EntityRef, strCustListID);
			}
			// The net total is passed so the cash memo reads Sale or Return according to the
			// exchange's direction.
			ProcessTransactionTenders(jrnlAdd, type, dCashPayment, nTransNumber, strCustListID, rTrans, 0, dNonLATotal);

			errD.TransactionNumber = nTransNumber;
			this._errData =  errD;
			IMsgSetResponse msgResponse = this._qbSession.DoRequests(msgSetA);
			if(ParseResponse(msgResponse, "ProcessSingleExchange"))
			{
				string strSql = "sp_QBTransactionUpdate " + nTransNumber.ToString();
				UpdateQBExport(strSql);
			}
			msgSetA.ClearRequests();
		}
		private void ProcessExchanges()
		{
			ProcessAbstractTransactions("sp_QBGetExchangesTransIDs " + this._nStoreID.ToString(), "sp_QBGetExchanges " + this._nStoreID.ToString() , new ProcessSingleAbstractTransaction(ProcessSingleExchange));
		}
		#endregion

		#region GVExpiration

		/// <summary>
		/// Posts each gift voucher expiration as equal credit and debit lines of the absolute
		/// total. An accepted entry is marked exported.
		/// </summary>
		private void ProcessGVExpirations()
		{
			// One error-data object is shared by all rows. Only its TransactionNumber changes
			// before each send.
			GVExpirationErrorData	errD = new GVExpirationErrorData();
			string strSql = "sp_QBGetGVExpiration " + this._nStoreID.ToString();
			DataSet ds = new DataSet();
			SqlDataAdapter ad = new SqlDataAdapter(strSql, VelveVioion.Connection);
			ad.Fill(ds);
			DataTable dtLA = ds.Tables[0];

			// init progress 
			this._qbProgress.InitProgressPB(0, ds.Tables[0].Rows.Count);

			// process gift voucher expirations one at a time
			int nStep = 0;
			foreach(DataRow row in dtLA.Rows)
			{

				int nTransNumber = (int)row["TransactionNumber"];
				string strCustListID = ((string)row["CustomerQBListID"]).Trim();

				double dTotal = Convert.ToDouble(row["Total"]);
			
				// Transaction 31 gives the memo "#31 - Gift Voucher Expiration" on both lines.
				string strNote = "#" + nTransNumber + " - Gift Voucher Expiration";
				IMsgSetRequest msgSetA = this._qbSession.CreateMsgSetRequest(1, 1);
				msgSetA.Attributes.OnError = ENRqOnError.roeContinue;			
				IJournalEntryAdd jrnlAdd = msgSetA.AppendJournalEntryAddRq();	
				jrnlAdd.TxnDate.SetValue((DateTime)row["Time"]);
				IJournalCreditLine jrnlLCredit = null;
				jrnlLCredit = jrnlAdd.ORJournalLineList.Append().JournalCreditLine;
				jrnlLCredit.AccountRef.FullName.SetValue(GetAccountByXPath("/PrirelixQB/GVExpiration/Credit"));
				jrnlLCredit.Amount.SetValue(Math.Abs(dTotal));
				jrnlLCredit.Memo.SetValue(strNote);
				SetEntityRef(jrnlLCredit.EntityRef, strCustListID);

				IJournalDebitLine jrnlLDebit = null;
				jrnlLDebit = jrnlAdd.ORJournalLineList.Append().JournalDebitLine;
				jrnlLDebit.AccountRef.FullName.SetValue(GetAccountByXPath("/PrirelixQB/GVExpiration/Debit"));
				jrnlLDebit.Amount.SetValue(Math.Abs(dTotal));
				jrnlLDebit.Memo.SetValue(strNote);
				SetEntityRef(jrnlLDebit.EntityRef, strCustListID);

				errD.TransactionNumber = nTransNumber;
				this._errData =  errD;
				IMsgSetResponse msgResponse = this._qbSession.DoRequests(msgSetA);
				if(ParseResponse(msgResponse, "ProcessGVExpirations"))
				{
					strSql = "sp_QBTransactionUpdate " + nTransNumber.ToString();
					UpdateQBExport(strSql);
				}
				msgSetA.ClearRequests();
				_qbProgress.SetProgressPB(++nStep);
			}
		}
		#endregion

		#region Inventory (Beginning Balance)
		/// <summary>
		/// Turns the inventory ledger into QuickBooks inventory adjustments. It keeps a running
		/// quantity and cost for each SKU and MatrixSKU pair. The ledger rows must arrive grouped
		/// by that pair, because a pair seen again after another one restarts from its initial
		/// values.
		/// </summary>
		private void ProcessInventoryA()
		{
			// Declared outside the try so the error text reports how many ledger rows were
			// processed.
			int nStep = 0;
			try
			{

				int nQty = 0;
				double dCost = 0;
				string strPrevSKU = "";
				string strPrevMatrix = "";
				string strSKU = "";
				string strMatrix = "";

				string strSql = "sp_GetInitialQty";
				DataSet dsInit = new DataSet();
				SqlDataAdapter ad = new SqlDataAdapter(strSql, VelveVioion.Connection);
				ad.Fill(dsInit);

				string strSqlF = "sp_QBGetInventory";
				DataSet dsFinal = new DataSet();
				ad = new SqlDataAdapter(strSqlF, VelveVioion.Connection);
				ad.Fill(dsFinal);
				DataTable dtFinal = dsFinal.Tables[0];
				_qbProgress.InitProgressPB(0, dtFinal.Rows.Count);
				// Each ledger row becomes its own adjustment request, and the progress bar
				// advances once per row.
				foreach(DataRow rTrans in dtFinal.Rows)
				{
					strSKU = ((string)rTrans["SKU"]).Trim();
					strMatrix = ((string)rTrans["MatrixSKU"]).Trim();
					// When the pair changes, the running totals are reseeded from
					// sp_GetInitialQty. A pair with no initial row starts at quantity 0 and cost
					// 0.
					if(strSKU != strPrevSKU || strMatrix != strPrevMatrix)
					{
						string strFilter = "SKU = '" + strSKU.Replace("'", "''") + "' and MatrixSKU = '" + strMatrix.Replace("'", "''") + "'";
						DataRow[] dataRows = dsInit.Tables[0].Select(strFilter);
						if(dataRows.Length == 0)
						{
							nQty = 0;
							dCost = 0;
						}
						else
						{
							nQty = (int)(dataRows[0]["Qty"]);
							dCost = System.Convert.ToDouble(dataRows[0]["Cost_ext"]);
							dCost = Math.Round(dCost, 2);
						}
						strPrevSKU = strSKU;
						strPrevMatrix = strMatrix;
					}
					// The row's quantity and rounded cost are added before the request is built,
					// so the request carries the running totals including this row. An initial 10
					// units costing 50 plus a PO row of 5 costing 25 gives 15 and 75.
					nQty = nQty + (int)rTrans["Qty"];
					dCost = dCost + Math.Round(System.Convert.ToDouble(rTrans["Cost_ext"]), 2);
					string strType = ((string)rTrans["Type"]).Trim();
					IMsgSetRequest msgSetA = this._qbSession.CreateMsgSetRequest(2, 0);
					msgSetA.Attributes.OnError = ENRqOnError.roeContinue;
					IInventoryAdjustmentAdd invAdjAdd = msgSetA.AppendInventoryAdjustmentAddRq();
					// "PO" rows post to the InvC account, "Beginning Balance" rows to InvA, and
					// every other type to InvB.
					if(strType == "PO")
					{
						invAdjAdd.AccountRef.FullName.SetValue(GetAccountByXPath("/PrirelixQB/InvC/Account"));
					}
					else if(strType == "Beginning Balance")
					{
						invAdjAdd.AccountRef.FullName.SetValue(GetAccountByXPath("/PrirelixQB/InvA/Account"));
					}
					else
					{
						invAdjAdd.AccountRef.FullName.SetValue(GetAccountByXPath("/PrirelixQB/InvB/Account"));
					}

					invAdjAdd.TxnDate.SetValue((DateTime)rTrans["PostDate"]);
					invAdjAdd.Memo.SetValue(strType);

					IInventoryAdjustmentLineAdd adjLineA = invAdjAdd.InventoryAdjustmentLineAddList.Append();
					adjLineA.ItemRef.ListID.SetValue(((string)rTrans["QBListID"]).Trim());
					// PO and beginning balance rows set an absolute new quantity and value from
					// the running totals.
					if(strType == "PO" || strType == "Beginning Balance")
					{
						adjLineA.ORTypeAdjustment.ValueAdjustment.NewValue.SetValue(Math.Round(dCost, 2));
						adjLineA.ORTypeAdjustment.ValueAdjustment.NewQuantity.SetValue(nQty);
					}
					else
					{
						// Other row types send only this row's quantity change. A sale of 2 units
						// sends -2, and the running totals still change for later PO rows.
						adjLineA.ORTypeAdjustment.QuantityAdjustment.ORQuantityAdjustment.QuantityDifference.SetValue(Convert.ToInt32(rTrans["Qty"]));
					}
					IMsgSetResponse msgResponse = this._qbSession.DoRequests(msgSetA);
					InvAAdjErrorData errD = new InvAAdjErrorData();
					errD.SKU = (string)rTrans["SKU"];
					errD.MatrixSKU = (string)rTrans["MatrixSKU"];
					this._errData =  errD;
					IQBBase qbBase = null;
					// Only an accepted adjustment marks its ledger row. A rejection is logged with
					// the SKU and MatrixSKU.
					if(ParseResponseWithID(msgResponse, "ProcessInventoryA", out qbBase))
					{
						DateTime dtTrans =  (DateTime)rTrans["PostDate"];
						// The post date is written with three-digit milliseconds. It goes to the
						// update procedure together with the trimmed, quote-doubled SKU and
						// MatrixSKU.
						string strPostDate = dtTrans.ToString("yyyy-MM-dd HH:mm:ss.") + dtTrans.Millisecond.ToString("000");
						strSql = "sp_QBUpdateInventoryLedger '" + strPostDate + "', '" + ((string)rTrans["SKU"]).Trim().Replace("'", "''") + "', '" + ((string)rTrans["MatrixSKU"]).Trim().Replace("'", "''") + "'";
						UpdateQBExport(strSql);
					}
					_qbProgress.SetProgressPB(++nStep);
				}
			}
			catch(Exception ex)
			{
				throw new Prirelix.BriviRix.BriviRix("Processing Inventory Ledger. Step: " + nStep.ToString(), ex);
			}
			
		}
		#endregion

		#region Export Support

		/// <summary>
		/// Runs one export step. The step name is recorded in the error template and shown on the
		/// progress form before the step runs.
		/// </summary>
		private void NextStep(ProcessStep func, string strWorkStage)
		{
			this._err.Step = strWorkStage;
			this._qbProgress.SetWorkStage(strWorkStage);
			// Shows a one-based step number, for example "Step 1 of N" while _nStep is 0, where N
			// is the numeric value of QBSteps.StepCount.
			this._qbProgress.SetWorkStatus("Step " + (this._nStep + 1).ToString() + " of " + ((int)(QBSteps.StepCount)).ToString());
			this._qbProgress.SetStepPB(_nStep);
			// If the step throws, _nStep is not advanced, and the exception passes to Export's
			// handlers, which end the export.
			func();
			// The order of NextStep calls must follow QBSteps. GetAccountID and GetTenderNote
			// compare _nStep against QBSteps values to choose the tender mapping and the memo
			// wording.
			this._nStep++;
		}

		/// <summary>
		/// The mapping XML lives in data\PrirelixQB.xml next to the running assembly, not in the
		/// working directory.
		/// </summary>
		private void LoadQBData()
		{
			try
			{
 				System.Reflection.Assembly	asm = System.Reflection.Assembly.GetExecutingAssembly();
				string strPath = asm.Location;
				string strFolder = Path.GetDirectoryName(strPath);


				// The folder comes from the executing assembly's location, so the file is found
				// however the process was started.
				string strFile = Path.Combine(strFolder, "data\\PrirelixQB.xml");
				_qbDoc = new XmlDocument();

				// A missing or malformed file throws. The error is rewrapped and stops the export
				// before a session is opened.
				_qbDoc.Load(strFile);
			}
			catch(Exception ex)
			{
				throw new Prirelix.BriviRix.BriviRix("Error loading XML document", ex);
			}
		}
		#endregion

		#region Interface Implementation
		/// <summary>
		/// Shows the progress form, waits for the user, opens the QuickBooks session and runs every
		/// step in order. Any failure is logged and rethrown as a BriviRix.
		/// </summary>
		public void Export(int nStoreID)
		{
			// Stored first because every step builds its stored procedure calls from it.
			this._nStoreID = nStoreID;

			// The form is shown without blocking. Its close happens in the finally block, whatever
			// path the export takes.
			this._qbProgress = new QBExportProgress();
			this._qbProgress.Show();

			try
			{
				// The error list and template are created fresh for each export, so errors from an
				// earlier run are not reported again.
				this._errors = new System.Collections.ArrayList();
				this._err = new QBError();
				_qbProgress.ShowMessage("Preparing to export data... Please make sure QuickBooks is running and a desired company file is loaded.");
				// A cancel at the first prompt closes the form and returns before the database or
				// QuickBooks is touched.
				if(!WaitToAct())
				{
					_qbProgress.Close();
					return;
				}

				// alter prirelix we have started
				Cursor.Current = Cursors.WaitCursor;
				// Reads the last export date and loads the store state.
				DateTime lastQBExport = GetLastQBExportDate(nStoreID);
				Cursor.Current = Cursors.Default;

				// The mapping must be loaded before any step calls the account lookups.
				this.LoadQBData();

				// process each step 
				this._qbProgress.InitStepPB(0, (int)QBSteps.StepCount);
				_qbProgress.SetStepPB(_nStep);
				_qbProgress.SetWorkStage("Connecting to Quick Books");
				bool bContinue = true;
				// A store with no recorded export gets two extra prompts before connecting. A
				// cancel at either one sets bContinue to false, and the export ends without
				// connecting.
				if(lastQBExport.Equals(DateTime.MinValue))
				{
					_qbProgress.ShowMessage("You are about to initialize the connection between Checkout Professional and QuickBooks. Start QuickBooks now and select Next. Alternatively select Next and Prirelix Checkout Professional will attempt to start QuickBooks for you. Please remember that QuickBooks must be installed on the same computer as the Back Office.");
					bContinue = this.WaitToAct();
					if(bContinue)
					{
						_qbProgress.ShowMessage("You may receive a message in Quickbooks that an application is requesting access to your company file. Please select 'Yes, Always' option to enable seamless integration with Checkout Professional.");
						bContinue = this.WaitToAct();
						if(bContinue)
						{
							_qbProgress.HideMessage();
						}
					}
				}
				// Every path where bContinue is false skips the session entirely.
				if(bContinue)
				{
					// OpenConnection registers the application with QuickBooks. BeginSession then
					// opens the company file that every request below runs against.
					this._qbSession = new QBSessionManager();
					this._qbSession.OpenConnection(QBConnect.AppID, QBConnect.AppName);

					string qbCompanyFile = "";
					int connTry = 0;
					try
					{
						// Starting a session causes QuickBooks to be launched on a local workstation.
						Cursor.Current = Cursors.WaitCursor;
						Application.DoEvents();
						// An empty file name with omDontCare uses whichever company file
						// QuickBooks has open, in any open mode.
						this._qbSession.BeginSession(qbCompanyFile, ENOpenMode.omDontCare);
						Cursor.Current = Cursors.Default;
					}
					catch(Exception ex)
					{
						Cursor.Current = Cursors.Default;
						string strMessage = "";
						connTry++;
						if(connTry == 1)
						{
							strMessage = "QuickBooks is currently not running. Please start QuickBooks, open a desired company file and retry the export.";
						}
						else
						{
							strMessage = "QuickBooks returned the following error: " + ex.Message;
						}
						// The message waits for the user's button. The method then returns, and
						// the finally block ends the session and closes the connection.
						_qbProgress.ShowSingleButtonMessage(strMessage);
						this.WaitToAct();
						this._qbProgress.Close();
						return;
					}
					// Reached only after the session opens, so the step chain always starts with a
					// live session.
					this._qbProgress.HideMessage();
					// The order matters. Accounts and tax items are created before journal entries
					// use their names. The default customer exists before SetEntityRef falls back
					// to it. _nStep advances in QBSteps order.
					this.NextStep(new ProcessStep(ProcessAccounts),					"Processing Accounts");
					this.NextStep(new ProcessStep(ProcessSalesTaxCode),				"Processing Sales Tax Codes");
					this.NextStep(new ProcessStep(ProcessSalesTaxItems),            "Processing Sales Tax Items");
					this.NextStep(new ProcessStep(ProcessVendors),					"Processing Vendors");
					this.NextStep(new ProcessStep(ProcessCustomers),				"Processing Customers");
					this.NextStep(new ProcessStep(ProcessInventory),				"Processing Inventory");
					this.NextStep(new ProcessStep(ProcessPayouts),					"Processing Payouts");
					this.NextStep(new ProcessStep(ProcessSales),					"Processing Sales and Layaways");
					this.NextStep(new ProcessStep(ProcessSCPayments),				"Processing Store Credit Payments");
					this.NextStep(new ProcessStep(ProcessSCAdjustments),			"Processing Store Credit Adjustment");
					this.NextStep(new ProcessStep(ProcessReturns),					"Processing Returns");
					this.NextStep(new ProcessStep(ProcessLAPayments),				"Processing Layaway Payments");
					this.NextStep(new ProcessStep(ProcessLACancelations),			"Processing Layaway Cancelations");
					this.NextStep(new ProcessStep(ProcessLAPickups),				"Processing Layaway Pickups");
					this.NextStep(new ProcessStep(ProcessExchanges),				"Processing Exchanges");
					this.NextStep(new ProcessStep(ProcessGVExpirations),			"Processing Gift Voucher Expirations");
					this.NextStep(new ProcessStep(ProcessInventoryA),				"Processing Inventory Ledger");

					// alter prirelix export is completed
					SqlCommand cmd = new SqlCommand();
					cmd.Connection = VelveVioion.Connection;
					// The export date is set after all steps, even when some requests were
					// rejected and only logged in _errors.
					cmd.CommandText = "sp_SetQBExportDate " + nStoreID.ToString();
					cmd.ExecuteNonQuery();
					// Rejected requests from every step are reported together here, after the
					// whole export has run.
					if(this._errors.Count > 0)
					{
						this._qbProgress.SetWorkStage("Processing Errors");
						// SaveErrorInfo returns the saved file's path. An empty path means nothing
						// is offered to the user.
						string strFile = QBError.SaveErrorInfo(this._errors);
						if(strFile.Length > 0)
						{
							_qbProgress.SetWorkStage("");
							this._qbProgress.ShowYesNoQuestion("Errors have been detected during the Quick Books export. Would you like to view them?");
							// WaitToAct returns true for Yes, and the file then opens in its
							// default application.
							if(this.WaitToAct())
							{
								System.Diagnostics.Process.Start(strFile);
							}
						}
					}
					else
					{
						_qbProgress.SetWorkStage("");
						this._qbProgress.ShowSingleButtonMessage("QuickBooks export completed successfuly.");
						this.WaitToAct();
					}
				}
			}
			catch(Prirelix.BriviRix.BriviRix ex)
			{
				// Errors already wrapped by a step are logged as they are. Both handlers rethrow
				// with the same "QB export error" message.
				Logger.Log(ex);
				throw new Prirelix.BriviRix.BriviRix("QB export error", ex);
			}
			catch(Exception ex)
			{
				// Any other exception is wrapped before logging, so the log only receives BriviRix
				// instances.
				Logger.Log(new Prirelix.BriviRix.BriviRix("QB Export error", ex));
				throw new Prirelix.BriviRix.BriviRix("QB export error", ex);
			}
			finally
			{
				// EndSession and CloseConnection are attempted separately, so a failure in the
				// first still lets the connection close. _qbSession is always reset to null, and
				// the progress form is closed however the export ended.
				if(this._qbSession != null)
				{
					try
					{
						this._qbSession.EndSession();
					}
					catch(Exception)
					{
					}
					try
					{
						this._qbSession.CloseConnection();
					}
					catch(Exception )
					{
					}
				}
				this._qbSession = null;
				this._qbProgress.Close();
			}
		}
		#endregion

	}
}
