/*
 * Holds context attached to a BriviRix exception: a timestamp fixed at construction plus
 * transaction, customer and SKU fields, which GetLogEntries renders as tab-separated lines.
 */
using System;
using System.Collections;

namespace Prirelix.BriviRix
{

	public class BriviRixData
	{

		private DateTime _date;
		private int _transNum;
		private int _custId;
		private string _sku;
		private string _matrixSku;

		public BriviRixData()
		{
			// Local time, and there is no setter, so it records when the record was created.
			_date = System.DateTime.Now;
		}

		public System.DateTime ExceptionDateTime
		{
			get { return _date; }
		}

		public int TransactionNumber
		{
			get
			{
				return _transNum;
			}
			set
			{
				_transNum = value;
			}
		}
		public int CustomerId
		{
			get
			{
				return _custId;
			}
			set
			{
				_custId = value;
			}
		}
		public string SKU
		{
			get
			{
				return _sku;
			}
			set
			{
				_sku = value;
			}
		}
		public string MatrixSKU
		{
			get
			{
				return _matrixSku;
			}
			set
			{
				_matrixSku = value;
			}
		}

		internal ArrayList GetLogEntries()
		{
			ArrayList entries = new ArrayList();
			
			entries.Add("Error date/time:\t" + _date.ToString("G"));
			entries.Add("Transaction number:\t" + _transNum.ToString());
			entries.Add("Customer ID:\t" + _custId.ToString());
			// Null SKUs are omitted but empty strings still print; the int fields always print,
			// defaulting to 0.
			if (_sku != null)
				entries.Add("SKU:\t" + _sku);
			if (_matrixSku != null)
				entries.Add("Matrix SKU:\t" + _matrixSku);

			return entries;
		}

	}

}
