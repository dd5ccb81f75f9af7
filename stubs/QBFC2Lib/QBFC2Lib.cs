// Stand-in for the QuickBooks SDK (QBFC2Lib) and QuickBooks itself, which cannot be had on this
// machine. It holds only the types and members QBExport calls, written from those callers; the
// types keep the SDK's interface names but are plain classes. The open company is an XML file
// named by the environment variable QB_COMPANY_FILE: BeginSession fails when it is not set, as
// when QuickBooks is not running, and a file that does not exist yet starts as an empty company.
// Requests are answered as QuickBooks answers them: found entries, new entries with a ListID and
// EditSequence, or a refusal with a non-zero StatusCode, a StatusMessage and no Detail.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace QBFC2Lib
{
	public enum ENRqOnError { roeContinue }
	public enum ENActiveStatus { asActiveOnly }
	public enum ENOpenMode { omDontCare }
	/// <summary>The account kinds are the numbers the caller's data gives; the stand-in only stores them.</summary>
	public enum ENAccountType { }

	#region Values and lists

	internal interface IQBValue
	{
		bool IsSet { get; }
		string Text { get; }
	}

	public class QBValue<T> : IQBValue
	{
		private T _value;
		public bool IsSet { get; private set; }
		public void SetValue(T value) { _value = value; IsSet = true; }
		public T GetValue() { return _value; }
		string IQBValue.Text { get { return Convert.ToString(_value is Enum ? Convert.ToInt32(_value) : (object)_value, CultureInfo.InvariantCulture); } }
	}

	public class QBAppendList<T> : List<T> where T : new()
	{
		public T Append() { T t = new T(); Add(t); return t; }
	}

	public class IQBBaseRef
	{
		public QBValue<string> ListID { get; } = new QBValue<string>();
		public QBValue<string> FullName { get; } = new QBValue<string>();
		internal bool IsSet { get { return ListID.IsSet || FullName.IsSet; } }
	}

	public class QBAddress
	{
		public QBValue<string> Addr1 { get; } = new QBValue<string>();
		public QBValue<string> Addr2 { get; } = new QBValue<string>();
		public QBValue<string> City { get; } = new QBValue<string>();
		public QBValue<string> State { get; } = new QBValue<string>();
		public QBValue<string> PostalCode { get; } = new QBValue<string>();

		internal void Fill(QBFields f, string strPrefix)
		{
			f.Add(strPrefix + "Addr1", Addr1); f.Add(strPrefix + "Addr2", Addr2); f.Add(strPrefix + "City", City);
			f.Add(strPrefix + "State", State); f.Add(strPrefix + "PostalCode", PostalCode);
		}
	}

	#endregion

	#region Session, request set and responses

	public interface IQBSessionManager
	{
		void OpenConnection(string strAppID, string strAppName);
		void BeginSession(string strCompanyFile, ENOpenMode mode);
		IMsgSetRequest CreateMsgSetRequest(int nMajorVersion, int nMinorVersion);
		IMsgSetResponse DoRequests(IMsgSetRequest request);
		void EndSession();
		void CloseConnection();
	}

	public class QBSessionManager : IQBSessionManager
	{
		public const string CompanyFileVariable = "QB_COMPANY_FILE";
		private QBCompany _company;

		/// <summary>
		/// Does nothing in this stub, while the SDK's OpenConnection connects to QuickBooks and
		/// throws when it cannot.
		/// </summary>
		public void OpenConnection(string strAppID, string strAppName) { }

		/// <summary>The company file comes from QB_COMPANY_FILE; the name passed in, often "", means the open one.</summary>
		public void BeginSession(string strCompanyFile, ENOpenMode mode)
		{
			string strPath = Environment.GetEnvironmentVariable(CompanyFileVariable);
			if (string.IsNullOrEmpty(strPath))
				throw new InvalidOperationException("Could not start QuickBooks: no company file is open.");
			_company = new QBCompany(strPath);
		}

		public IMsgSetRequest CreateMsgSetRequest(int nMajorVersion, int nMinorVersion)
		{
			// The version numbers are ignored here, while the SDK uses them to choose the qbXML
			// version of the requests it builds.
			return new IMsgSetRequest();
		}

		public IMsgSetResponse DoRequests(IMsgSetRequest request)
		{
			if (_company == null)
				throw new InvalidOperationException("No QuickBooks session is open.");
			IMsgSetResponse response = new IMsgSetResponse();
			foreach (QBRequest rq in request.Requests)
				response.ResponseList.Add(rq.Process(_company));
			return response;
		}

		/// <summary>
		/// Changes reach the company file only here, so requests done in a session that never ends
		/// are lost; in QuickBooks each successful request is written as it is processed.
		/// </summary>
		public void EndSession()
		{
			if (_company != null)
				_company.Save();
			_company = null;
		}

		public void CloseConnection()
		{
			EndSession();
		}
	}

	public class QBMsgSetAttributes
	{
		public ENRqOnError OnError { get; set; }
	}

	public class IMsgSetRequest
	{
		internal readonly List<QBRequest> Requests = new List<QBRequest>();
		public QBMsgSetAttributes Attributes { get; } = new QBMsgSetAttributes();

		public void ClearRequests() { Requests.Clear(); }

		private T Append<T>(T rq) where T : QBRequest { Requests.Add(rq); return rq; }

		public IAccountQuery AppendAccountQueryRq() { return Append(new IAccountQuery()); }
		public IAccountAdd AppendAccountAddRq() { return Append(new IAccountAdd()); }
		public ISalesTaxCodeQuery AppendSalesTaxCodeQueryRq() { return Append(new ISalesTaxCodeQuery()); }
		public ISalesTaxCodeAdd AppendSalesTaxCodeAddRq() { return Append(new ISalesTaxCodeAdd()); }
		public IItemOtherChargeQuery AppendItemOtherChargeQueryRq() { return Append(new IItemOtherChargeQuery()); }
		public IItemOtherChargeAdd AppendItemOtherChargeAddRq() { return Append(new IItemOtherChargeAdd()); }
		public IVendorQuery AppendVendorQueryRq() { return Append(new IVendorQuery()); }
		public IVendorAdd AppendVendorAddRq() { return Append(new IVendorAdd()); }
		public IVendorMod AppendVendorModRq() { return Append(new IVendorMod()); }
		public ICustomerQuery AppendCustomerQueryRq() { return Append(new ICustomerQuery()); }
		public ICustomerAdd AppendCustomerAddRq() { return Append(new ICustomerAdd()); }
		public ICustomerMod AppendCustomerModRq() { return Append(new ICustomerMod()); }
		public IItemInventoryQuery AppendItemInventoryQueryRq() { return Append(new IItemInventoryQuery()); }
		public IItemInventoryAdd AppendItemInventoryAddRq() { return Append(new IItemInventoryAdd()); }
		public IItemInventoryMod AppendItemInventoryModRq() { return Append(new IItemInventoryMod()); }
		public IJournalEntryAdd AppendJournalEntryAddRq() { return Append(new IJournalEntryAdd()); }
		public IInventoryAdjustmentAdd AppendInventoryAdjustmentAddRq() { return Append(new IInventoryAdjustmentAdd()); }
	}

	public class IMsgSetResponse
	{
		public IResponseList ResponseList { get; } = new IResponseList();
	}

	public class IResponseList : List<IResponse>
	{
		public IResponse GetAt(int i) { return this[i]; }
	}

	public class IResponse
	{
		public IQBBase Detail { get; internal set; }
		public int StatusCode { get; internal set; }
		public string StatusMessage { get; internal set; }

		internal static IResponse Refused(int nCode, string strMessage)
		{
			return new IResponse { StatusCode = nCode, StatusMessage = strMessage };
		}
	}

	#endregion

	#region Returned entries

	public interface IQBBase { }

	public class QBRet : IQBBase
	{
		public QBValue<string> ListID { get; } = new QBValue<string>();
		public QBValue<string> EditSequence { get; } = new QBValue<string>();

		internal static T From<T>(XmlElement e) where T : QBRet, new()
		{
			T ret = new T();
			ret.ListID.SetValue(e.GetAttribute("ListID"));
			ret.EditSequence.SetValue(e.GetAttribute("EditSequence"));
			return ret;
		}
	}

	public class QBRetList<T> : List<T>, IQBBase where T : QBRet, new()
	{
		public T GetAt(int i) { return this[i]; }
	}

	public class IVendorRet : QBRet { }
	public class ICustomerRet : QBRet { }
	public class IItemInventoryRet : QBRet { }
	public class IVendorRetList : QBRetList<IVendorRet> { }
	public class ICustomerRetList : QBRetList<ICustomerRet> { }
	public class IItemInventoryRetList : QBRetList<IItemInventoryRet> { }

	#endregion

	#region Requests

	public abstract class QBRequest
	{
		internal abstract IResponse Process(QBCompany company);
	}

	public class QBNameRangeFilter
	{
		public QBValue<string> FromName { get; } = new QBValue<string>();
		public QBValue<string> ToName { get; } = new QBValue<string>();
	}

	public class QBNameFilter
	{
		public QBNameRangeFilter NameRangeFilter { get; } = new QBNameRangeFilter();
	}

	public class QBListFilter
	{
		public QBValue<int> MaxReturned { get; } = new QBValue<int>();
		public QBValue<ENActiveStatus> ActiveStatus { get; } = new QBValue<ENActiveStatus>();
		public List<ENAccountType> AccountTypeList { get; } = new List<ENAccountType>();
		public QBNameFilter ORNameFilter { get; } = new QBNameFilter();
	}

	public class QBListQuery
	{
		public List<string> ListIDList { get; } = new List<string>();
		public List<string> FullNameList { get; } = new List<string>();
		public QBListFilter ListFilter { get; } = new QBListFilter();
		public QBListFilter AccountListFilter { get { return ListFilter; } }

		/// <summary>Whether entry e passes the ListIDs, full names or the filter, whichever was given.</summary>
		internal bool Matches(XmlElement e)
		{
			if (ListIDList.Count > 0)
				return ListIDList.Contains(e.GetAttribute("ListID"));
			string strName = e.GetAttribute("Name");
			if (FullNameList.Count > 0)
				return FullNameList.Exists(n => QBCompany.SameName(n, strName));
			QBListFilter f = ListFilter;
			QBNameRangeFilter range = f.ORNameFilter.NameRangeFilter;
			if (range.FromName.IsSet && string.Compare(strName, range.FromName.GetValue(), StringComparison.OrdinalIgnoreCase) < 0)
				return false;
			if (range.ToName.IsSet && string.Compare(strName, range.ToName.GetValue(), StringComparison.OrdinalIgnoreCase) > 0)
				return false;
			// When ActiveStatus is not set this stub also returns inactive entries, whereas a
			// QuickBooks list query returns active entries only by default.
			if (f.ActiveStatus.IsSet && e.GetAttribute("IsActive") != "True")
				return false;
			return f.AccountTypeList.Count == 0 || f.AccountTypeList.Exists(t => ((int)t).ToString() == e.GetAttribute("AccountType"));
		}
	}

	/// <summary>A query of one list; it answers a list of the entries found, or status 1 when none is.</summary>
	public abstract class QBQuery<TRet, TList> : QBRequest where TRet : QBRet, new() where TList : QBRetList<TRet>, new()
	{
		protected readonly QBListQuery _query = new QBListQuery();
		protected abstract string List { get; }

		internal override IResponse Process(QBCompany company)
		{
			TList found = new TList();
			foreach (XmlElement e in company.Entries(List))
			{
				if (_query.Matches(e) && (!_query.ListFilter.MaxReturned.IsSet || found.Count < _query.ListFilter.MaxReturned.GetValue()))
					found.Add(QBRet.From<TRet>(e));
			}
			if (found.Count == 0)
				return IResponse.Refused(1, "A query request did not find a matching object in QuickBooks");
			return new IResponse { Detail = found, StatusMessage = "Status OK" };
		}
	}

	public class IAccountQuery : QBQuery<QBRet, QBRetList<QBRet>>
	{
		protected override string List { get { return "Account"; } }
		public QBListQuery ORAccountListQuery { get { return _query; } }
	}

	public class ISalesTaxCodeQuery : QBQuery<QBRet, QBRetList<QBRet>>
	{
		protected override string List { get { return "SalesTaxCode"; } }
		public QBListQuery ORListQuery { get { return _query; } }
	}

	public class IItemOtherChargeQuery : QBQuery<QBRet, QBRetList<QBRet>>
	{
		protected override string List { get { return "ItemOtherCharge"; } }
		public QBListQuery ORListQuery { get { return _query; } }
	}

	public class IVendorQuery : QBQuery<IVendorRet, IVendorRetList>
	{
		protected override string List { get { return "Vendor"; } }
		public QBListQuery ORVendorListQuery { get { return _query; } }
	}

	public class ICustomerQuery : QBQuery<ICustomerRet, ICustomerRetList>
	{
		protected override string List { get { return "Customer"; } }
		public QBListQuery ORCustomerListQuery { get { return _query; } }
	}

	public class IItemInventoryQuery : QBQuery<IItemInventoryRet, IItemInventoryRetList>
	{
		protected override string List { get { return "ItemInventory"; } }
		public QBListQuery ORListQuery { get { return _query; } }
	}

	/// <summary>
	/// The field values and references of an add or mod, gathered before the entry is written. A
	/// reference to an entry that does not exist is kept in Error.
	/// </summary>
	internal class QBFields
	{
		internal readonly Dictionary<string, string> Values = new Dictionary<string, string>();
		internal string Error;
		private readonly QBCompany _company;

		internal QBFields(QBCompany company) { _company = company; }

		internal void Add(string strName, IQBValue value)
		{
			if (value.IsSet)
				Values[strName] = value.Text;
		}

		internal void Ref(string strName, IQBBaseRef r, params string[] lists)
		{
			if (!r.IsSet)
				return;
			XmlElement e = _company.FindRef(r, lists);
			if (e == null)
				Error = "There is an invalid reference to QuickBooks " + strName + " \"" + (r.FullName.IsSet ? r.FullName.GetValue() : r.ListID.GetValue()) + "\" in the request.";
			else
				Values[strName] = e.GetAttribute("Name");
		}
	}

	/// <summary>
	/// Adds a named entry to a list, or, as a mod, changes the entry with ListID whose EditSequence
	/// is current. Names are required and unique in their list, compared without case.
	/// </summary>
	public abstract class QBListEntry<TRet> : QBRequest where TRet : QBRet, new()
	{
		public QBValue<string> Name { get; } = new QBValue<string>();
		public QBValue<bool> IsActive { get; } = new QBValue<bool>();
		public QBValue<string> ListID { get; } = new QBValue<string>();
		public QBValue<string> EditSequence { get; } = new QBValue<string>();
		protected bool _bMod;
		protected abstract string List { get; }
		internal virtual void Fill(QBFields f) { }

		internal override IResponse Process(QBCompany company)
		{
			XmlElement e = null;
			if (_bMod)
			{
				e = company.Find(List, "ListID", ListID.GetValue());
				if (e == null)
					return IResponse.Refused(3000, "The given object ID \"" + ListID.GetValue() + "\" in the field \"list id\" is invalid.");
				if (e.GetAttribute("EditSequence") != EditSequence.GetValue())
					return IResponse.Refused(3200, "The provided edit sequence \"" + EditSequence.GetValue() + "\" is out-of-date.");
			}
			else if (!Name.IsSet || Name.GetValue().Trim().Length == 0)
				return IResponse.Refused(3090, "There is a missing element: \"Name\".");
			if (Name.IsSet)
			{
				// Uniqueness is checked only within this list and with no length limit; QuickBooks
				// also refuses a customer or vendor name already used in another name list, and
				// names longer than the list allows.
				XmlElement same = company.Find(List, "Name", Name.GetValue());
				if (same != null && same != e)
					return IResponse.Refused(3100, "The name \"" + Name.GetValue() + "\" of the list element is already in use.");
			}
			QBFields f = new QBFields(company);
			f.Add("Name", Name);
			f.Add("IsActive", IsActive);
			Fill(f);
			if (f.Error != null)
				return IResponse.Refused(3140, f.Error);
			if (e == null)
			{
				e = company.NewEntry(List, "ListID");
				e.SetAttribute("IsActive", "True");
			}
			foreach (KeyValuePair<string, string> v in f.Values)
				e.SetAttribute(v.Key, v.Value);
			e.SetAttribute("EditSequence", company.NewID());
			return new IResponse { Detail = QBRet.From<TRet>(e), StatusMessage = "Status OK" };
		}
	}

	public class IAccountAdd : QBListEntry<QBRet>
	{
		protected override string List { get { return "Account"; } }
		public QBValue<ENAccountType> AccountType { get; } = new QBValue<ENAccountType>();
		internal override void Fill(QBFields f) { f.Add("AccountType", AccountType); }
	}

	public class ISalesTaxCodeAdd : QBListEntry<QBRet>
	{
		protected override string List { get { return "SalesTaxCode"; } }
		public QBValue<string> Desc { get; } = new QBValue<string>();
		public QBValue<bool> IsTaxable { get; } = new QBValue<bool>();
		internal override void Fill(QBFields f) { f.Add("Desc", Desc); f.Add("IsTaxable", IsTaxable); }
	}

	public class QBPrice
	{
		public QBValue<double> Price { get; } = new QBValue<double>();
	}

	public class QBSalesOrPurchase
	{
		public QBValue<string> Desc { get; } = new QBValue<string>();
		public QBPrice ORPrice { get; } = new QBPrice();
		public IQBBaseRef AccountRef { get; } = new IQBBaseRef();
	}

	public class QBORSalesPurchase
	{
		public QBSalesOrPurchase SalesOrPurchase { get; } = new QBSalesOrPurchase();
	}

	public class IItemOtherChargeAdd : QBListEntry<QBRet>
	{
		protected override string List { get { return "ItemOtherCharge"; } }
		public QBORSalesPurchase ORSalesPurchase { get; } = new QBORSalesPurchase();
		public IQBBaseRef SalesTaxCodeRef { get; } = new IQBBaseRef();

		internal override void Fill(QBFields f)
		{
			QBSalesOrPurchase sp = ORSalesPurchase.SalesOrPurchase;
			f.Add("Desc", sp.Desc);
			f.Add("Price", sp.ORPrice.Price);
			f.Ref("Account", sp.AccountRef, "Account");
			f.Ref("SalesTaxCode", SalesTaxCodeRef, "SalesTaxCode");
		}
	}

	public class IVendorAdd : QBListEntry<IVendorRet>
	{
		protected override string List { get { return "Vendor"; } }
		public QBAddress VendorAddress { get; } = new QBAddress();
		public QBValue<string> Phone { get; } = new QBValue<string>();
		public QBValue<string> Fax { get; } = new QBValue<string>();
		public QBValue<string> Email { get; } = new QBValue<string>();
		public QBValue<string> Contact { get; } = new QBValue<string>();
		public QBValue<string> AccountNumber { get; } = new QBValue<string>();

		internal override void Fill(QBFields f)
		{
			VendorAddress.Fill(f, "");
			f.Add("Phone", Phone); f.Add("Fax", Fax); f.Add("Email", Email);
			f.Add("Contact", Contact); f.Add("AccountNumber", AccountNumber);
		}
	}

	public class IVendorMod : IVendorAdd
	{
		public IVendorMod() { _bMod = true; }
	}

	public class ICustomerAdd : QBListEntry<ICustomerRet>
	{
		protected override string List { get { return "Customer"; } }
		public QBValue<string> CompanyName { get; } = new QBValue<string>();
		public QBValue<string> FirstName { get; } = new QBValue<string>();
		public QBValue<string> LastName { get; } = new QBValue<string>();
		public QBAddress BillAddress { get; } = new QBAddress();
		public QBAddress ShipAddress { get; } = new QBAddress();
		public QBValue<string> Phone { get; } = new QBValue<string>();
		public QBValue<string> Fax { get; } = new QBValue<string>();
		public QBValue<string> Email { get; } = new QBValue<string>();
		public QBValue<string> AccountNumber { get; } = new QBValue<string>();
		public QBValue<double> OpenBalance { get; } = new QBValue<double>();
		public IQBBaseRef SalesTaxCodeRef { get; } = new IQBBaseRef();

		internal override void Fill(QBFields f)
		{
			f.Add("CompanyName", CompanyName); f.Add("FirstName", FirstName); f.Add("LastName", LastName);
			BillAddress.Fill(f, "Bill"); ShipAddress.Fill(f, "Ship");
			f.Add("Phone", Phone); f.Add("Fax", Fax); f.Add("Email", Email);
			f.Add("AccountNumber", AccountNumber); f.Add("OpenBalance", OpenBalance);
			f.Ref("SalesTaxCode", SalesTaxCodeRef, "SalesTaxCode");
		}
	}

	public class ICustomerMod : ICustomerAdd
	{
		public ICustomerMod() { _bMod = true; }
	}

	public class IItemInventoryAdd : QBListEntry<IItemInventoryRet>
	{
		protected override string List { get { return "ItemInventory"; } }
		public QBValue<string> SalesDesc { get; } = new QBValue<string>();
		public IQBBaseRef IncomeAccountRef { get; } = new IQBBaseRef();
		public IQBBaseRef COGSAccountRef { get; } = new IQBBaseRef();
		public IQBBaseRef AssetAccountRef { get; } = new IQBBaseRef();

		internal override void Fill(QBFields f)
		{
			f.Add("SalesDesc", SalesDesc);
			f.Ref("IncomeAccount", IncomeAccountRef, "Account");
			f.Ref("COGSAccount", COGSAccountRef, "Account");
			f.Ref("AssetAccount", AssetAccountRef, "Account");
		}
	}

	public class IItemInventoryMod : IItemInventoryAdd
	{
		public IItemInventoryMod() { _bMod = true; }
	}

	/// <summary>The transaction a successful add answers with.</summary>
	public class QBTxnRet : IQBBase
	{
		public QBValue<string> TxnID { get; } = new QBValue<string>();
	}

	public class IJournalDebitLine
	{
		public IQBBaseRef AccountRef { get; } = new IQBBaseRef();
		public QBValue<double> Amount { get; } = new QBValue<double>();
		public QBValue<string> Memo { get; } = new QBValue<string>();
		public IQBBaseRef EntityRef { get; } = new IQBBaseRef();
		internal bool IsSet { get { return AccountRef.IsSet || Amount.IsSet; } }
	}

	public class IJournalCreditLine : IJournalDebitLine { }

	public class IORJournalLine
	{
		public IJournalDebitLine JournalDebitLine { get; } = new IJournalDebitLine();
		public IJournalCreditLine JournalCreditLine { get; } = new IJournalCreditLine();
	}

	/// <summary>A journal entry is kept only when its debits and credits are equal and every reference exists.</summary>
	public class IJournalEntryAdd : QBRequest
	{
		public QBValue<DateTime> TxnDate { get; } = new QBValue<DateTime>();
		public QBAppendList<IORJournalLine> ORJournalLineList { get; } = new QBAppendList<IORJournalLine>();

		internal override IResponse Process(QBCompany company)
		{
			XmlElement je = company.CreateEntry("JournalEntry");
			decimal dDebits = 0, dCredits = 0;
			foreach (IORJournalLine l in ORJournalLineList)
			{
				bool bDebit = l.JournalDebitLine.IsSet;
				IJournalDebitLine line = bDebit ? l.JournalDebitLine : l.JournalCreditLine;
				QBFields f = new QBFields(company);
				f.Add("Amount", line.Amount);
				f.Add("Memo", line.Memo);
				f.Ref("Account", line.AccountRef, "Account");
				f.Ref("Entity", line.EntityRef, "Customer", "Vendor");
				if (!line.AccountRef.IsSet)
					f.Error = "There is a missing element: \"AccountRef\".";
				if (f.Error != null)
					return IResponse.Refused(3140, f.Error);
				decimal dAmount = Math.Round((decimal)line.Amount.GetValue(), 2);
				if (bDebit) dDebits += dAmount; else dCredits += dAmount;
				XmlElement xL = (XmlElement)je.AppendChild(je.OwnerDocument.CreateElement(bDebit ? "Debit" : "Credit"));
				foreach (KeyValuePair<string, string> v in f.Values)
					xL.SetAttribute(v.Key, v.Value);
			}
			if (dDebits != dCredits)
				return IResponse.Refused(3020, "Transaction is not in balance: debits " + dDebits.ToString(CultureInfo.InvariantCulture) + ", credits " + dCredits.ToString(CultureInfo.InvariantCulture) + ".");
			return company.AddTxn(je, TxnDate);
		}
	}

	public class QBQuantityDifference
	{
		public QBValue<int> QuantityDifference { get; } = new QBValue<int>();
	}

	public class QBQuantityAdjustment
	{
		public QBQuantityDifference ORQuantityAdjustment { get; } = new QBQuantityDifference();
	}

	public class QBValueAdjustment
	{
		public QBValue<double> NewQuantity { get; } = new QBValue<double>();
		public QBValue<double> NewValue { get; } = new QBValue<double>();
	}

	public class QBTypeAdjustment
	{
		public QBQuantityAdjustment QuantityAdjustment { get; } = new QBQuantityAdjustment();
		public QBValueAdjustment ValueAdjustment { get; } = new QBValueAdjustment();
	}

	public class IInventoryAdjustmentLineAdd
	{
		public IQBBaseRef ItemRef { get; } = new IQBBaseRef();
		public QBTypeAdjustment ORTypeAdjustment { get; } = new QBTypeAdjustment();
	}

	/// <summary>
	/// Each line sets the item's quantity and value (a value adjustment) or changes its quantity,
	/// the value following at the item's average cost (a quantity adjustment).
	/// </summary>
	public class IInventoryAdjustmentAdd : QBRequest
	{
		public IQBBaseRef AccountRef { get; } = new IQBBaseRef();
		public QBValue<DateTime> TxnDate { get; } = new QBValue<DateTime>();
		public QBValue<string> Memo { get; } = new QBValue<string>();
		public QBAppendList<IInventoryAdjustmentLineAdd> InventoryAdjustmentLineAddList { get; } = new QBAppendList<IInventoryAdjustmentLineAdd>();

		internal override IResponse Process(QBCompany company)
		{
			XmlElement adj = company.CreateEntry("InventoryAdjustment");
			QBFields f = new QBFields(company);
			f.Add("Memo", Memo);
			// A missing AccountRef is accepted here, while QuickBooks refuses an inventory
			// adjustment without its account.
			f.Ref("Account", AccountRef, "Account");
			List<XmlElement> items = new List<XmlElement>();
			foreach (IInventoryAdjustmentLineAdd l in InventoryAdjustmentLineAddList)
			{
				f.Ref("Item", l.ItemRef, "ItemInventory");
				items.Add(company.FindRef(l.ItemRef, "ItemInventory"));
			}
			if (f.Error != null)
				return IResponse.Refused(3140, f.Error);
			foreach (KeyValuePair<string, string> v in f.Values)
				adj.SetAttribute(v.Key, v.Value);
			for (int i = 0; i < items.Count; i++)
			{
				XmlElement item = items[i];
				QBTypeAdjustment t = InventoryAdjustmentLineAddList[i].ORTypeAdjustment;
				double dQty = QBCompany.Number(item, "QuantityOnHand"), dValue = QBCompany.Number(item, "TotalValue");
				if (t.ValueAdjustment.NewQuantity.IsSet || t.ValueAdjustment.NewValue.IsSet)
				{
					if (t.ValueAdjustment.NewQuantity.IsSet) dQty = t.ValueAdjustment.NewQuantity.GetValue();
					if (t.ValueAdjustment.NewValue.IsSet) dValue = t.ValueAdjustment.NewValue.GetValue();
				}
				else
				{
					int nDiff = t.QuantityAdjustment.ORQuantityAdjustment.QuantityDifference.GetValue();
					dValue = dQty > 0 ? Math.Round(dValue + nDiff * dValue / dQty, 2) : dValue;
					dQty += nDiff;
				}
				XmlElement xL = (XmlElement)adj.AppendChild(adj.OwnerDocument.CreateElement("Line"));
				xL.SetAttribute("Item", item.GetAttribute("Name"));
				xL.SetAttribute("NewQuantity", dQty.ToString(CultureInfo.InvariantCulture));
				xL.SetAttribute("NewValue", dValue.ToString(CultureInfo.InvariantCulture));
				item.SetAttribute("QuantityOnHand", dQty.ToString(CultureInfo.InvariantCulture));
				item.SetAttribute("TotalValue", dValue.ToString(CultureInfo.InvariantCulture));
				item.SetAttribute("EditSequence", company.NewID());
			}
			return company.AddTxn(adj, TxnDate);
		}
	}

	#endregion

	/// <summary>The open company file: one element per list entry or transaction under its root.</summary>
	internal class QBCompany
	{
		private readonly XmlDocument _doc = new XmlDocument();
		private readonly string _strPath;

		internal QBCompany(string strPath)
		{
			_strPath = strPath;
			if (File.Exists(strPath))
				_doc.Load(strPath);
			else
				_doc.AppendChild(_doc.CreateElement("Company")).Attributes.Append(_doc.CreateAttribute("NextID")).Value = "1";
		}

		internal void Save() { _doc.Save(_strPath); }

		internal static bool SameName(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

		internal static double Number(XmlElement e, string strAttr)
		{
			string s = e.GetAttribute(strAttr);
			return s.Length == 0 ? 0 : double.Parse(s, CultureInfo.InvariantCulture);
		}

		internal string NewID()
		{
			XmlElement root = _doc.DocumentElement;
			int nID = int.Parse(root.GetAttribute("NextID"));
			root.SetAttribute("NextID", (nID + 1).ToString());
			return nID.ToString("X8");
		}

		internal IEnumerable<XmlElement> Entries(string strList)
		{
			foreach (XmlElement e in _doc.DocumentElement.SelectNodes(strList))
				yield return e;
		}

		/// <summary>The entry of strList whose attribute equals strValue; names compare without case.</summary>
		internal XmlElement Find(string strList, string strAttr, string strValue)
		{
			foreach (XmlElement e in Entries(strList))
			{
				if (strAttr == "Name" ? SameName(e.GetAttribute(strAttr), strValue) : e.GetAttribute(strAttr) == strValue)
					return e;
			}
			return null;
		}

		internal XmlElement FindRef(IQBBaseRef r, params string[] lists)
		{
			foreach (string strList in lists)
			{
				XmlElement e = r.ListID.IsSet ? Find(strList, "ListID", r.ListID.GetValue()) : Find(strList, "Name", r.FullName.GetValue());
				if (e != null)
					return e;
			}
			return null;
		}

		internal XmlElement CreateEntry(string strList) { return _doc.CreateElement(strList); }

		internal XmlElement NewEntry(string strList, string strIDAttr)
		{
			XmlElement e = (XmlElement)_doc.DocumentElement.AppendChild(CreateEntry(strList));
			e.SetAttribute(strIDAttr, NewID() + "-" + DateTime.Now.Ticks.ToString());
			return e;
		}

		internal IResponse AddTxn(XmlElement txn, QBValue<DateTime> date)
		{
			_doc.DocumentElement.AppendChild(txn);
			string strTxnID = NewID();
			txn.SetAttribute("TxnID", strTxnID);
			// An unset TxnDate is written as the default DateTime, "0001-01-01", where QuickBooks
			// uses the current date.
			txn.SetAttribute("TxnDate", date.GetValue().ToString("yyyy-MM-dd"));
			QBTxnRet ret = new QBTxnRet();
			ret.TxnID.SetValue(strTxnID);
			return new IResponse { Detail = ret, StatusMessage = "Status OK" };
		}
	}
}
