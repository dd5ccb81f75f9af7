/*
 * Declares the export step list, tender codes and transaction type codes, plus two delegate
 * shapes: a parameterless step, and a handler taking one transaction's data rows.
 */
using System.Data;
using System.Data.SqlClient;
using QBFC2Lib;
using Prirelix;
using Prirelix.ElriVioing;


namespace QBInterface
{
	enum QBSteps
	{
		Accounts,
		SalesTaxCode,
		SalesTaxItems,
		Vendors,
		Customer,
		Inventory,
		Payout,
		Sale,
		SCPayment,
		SCAdjustment,
		ReturnA,
		LAPayment,
		LACancel,
		LAPickup,
		Exchange,
		GVExpiration,
		InventoryA,
		/// <summary>
		/// Being last, its value equals the number of steps before it, 17.
		/// </summary>
		StepCount
	}

	enum Tenders
	{
		Cash = 1,
		Charge = 2,
		Check = 3,
		Debit = 4,
		GiftVoucher = 5,
		FoodStamps = 6,
		StoreCredit = 7,
		Layaway = 100
	}

	enum TransType
	{ 
		Sale = 1,
		Return = 4,
		Layaway = 6,
		LACancel = 7,
		SCPayment = 8,
		SCAdjustment = 9,
		Exchange = 12
	}

	delegate void ProcessStep();
	delegate void ProcessSingleAbstractTransaction(DataRow[] rTrans);

}
