-- The Checkout2k database in its plainest working form, in PostgreSQL's language since the SQL
-- Server stand-in (stubs/SqlServer) keeps its data there: the tables, and one function per stored
-- procedure that the parts call, named as they call it and returning the columns they read.

CREATE TABLE SupplierMatrix (
    SupID int NOT NULL,
    SKU text NOT NULL,
    MatrixSKU text NOT NULL DEFAULT '',
    Cost numeric(12, 2) NOT NULL DEFAULT 0,
    MinOrder int NOT NULL DEFAULT 1,
    PartNo text NOT NULL DEFAULT '',
    Priority int NOT NULL DEFAULT 0
);

-- A supplier's price matrix, in ascending MinOrder within an item.
CREATE FUNCTION sp_GetSupplierMatrix(p_SupID int)
RETURNS TABLE ("SKU" text, "MatrixSKU" text, "Cost" numeric, "MinOrder" int, "PartNo" text, "Priority" int)
LANGUAGE sql AS $$
    SELECT SKU, MatrixSKU, Cost, MinOrder, PartNo, Priority FROM SupplierMatrix
    WHERE SupID = p_SupID ORDER BY SKU, MatrixSKU, MinOrder
$$;

-- QuickBooks export (QBInterface.QBExport) ----------------------------------------------------

CREATE TABLE Store (
    StoreID int PRIMARY KEY,
    State text,
    LastQBSync timestamp(3)
);
INSERT INTO Store (StoreID, State) VALUES (1, '');

CREATE TABLE TaxDef (
    TaxID serial PRIMARY KEY,
    Description text NOT NULL
);

CREATE TABLE Supplier (
    SupID int PRIMARY KEY,
    Supplier text NOT NULL,
    Address1 text NOT NULL DEFAULT '', Address2 text NOT NULL DEFAULT '',
    City text NOT NULL DEFAULT '', State text NOT NULL DEFAULT '', Zip text NOT NULL DEFAULT '',
    Phone text NOT NULL DEFAULT '', Fax text NOT NULL DEFAULT '', Email text NOT NULL DEFAULT '',
    SalesRep text NOT NULL DEFAULT '', AccountNumber text NOT NULL DEFAULT '',
    QBListID text NOT NULL DEFAULT ''
);

CREATE TABLE Customer (
    ID int PRIMARY KEY,
    StoreID int NOT NULL,
    FirstName text NOT NULL DEFAULT '', LastName text NOT NULL DEFAULT '', Company text NOT NULL DEFAULT '',
    BillAddress1 text NOT NULL DEFAULT '', BillAddress2 text NOT NULL DEFAULT '', BillCity text NOT NULL DEFAULT '',
    BillState text NOT NULL DEFAULT '', BillZip text NOT NULL DEFAULT '',
    ShipAddress1 text NOT NULL DEFAULT '', ShipAddress2 text NOT NULL DEFAULT '', ShipCity text NOT NULL DEFAULT '',
    ShipState text NOT NULL DEFAULT '', ShipZip text NOT NULL DEFAULT '',
    PhoneNumber text NOT NULL DEFAULT '', FaxNumber text NOT NULL DEFAULT '', Email text NOT NULL DEFAULT '',
    AccountNumber text NOT NULL DEFAULT '',
    Balance numeric(12, 2) NOT NULL DEFAULT 0,
    TaxExempt boolean NOT NULL DEFAULT false,
    QBListID text NOT NULL DEFAULT ''
);

CREATE TABLE Item (
    SKU text NOT NULL,
    MatrixSKU text NOT NULL DEFAULT '',
    Name text NOT NULL,
    QBListID text NOT NULL DEFAULT '',
    PRIMARY KEY (SKU, MatrixSKU)
);

-- Stock movements; Type is 'Beginning Balance', 'PO' or another movement such as 'Sale'.
CREATE TABLE InventoryLedger (
    PostDate timestamp(3) NOT NULL,
    SKU text NOT NULL,
    MatrixSKU text NOT NULL DEFAULT '',
    Qty int NOT NULL,
    Cost_ext numeric(12, 2) NOT NULL,
    Type text NOT NULL,
    QBExported boolean NOT NULL DEFAULT false
);

-- Kind says which export step takes the transaction: Sale, Layaway, Payout, SCPayment,
-- SCAdjustment, Return, LAPayment, LACancel, LAPickup, Exchange or GVExpiration. Type is the
-- transaction type the export reads (1 sale, 4 return, 6 layaway, 7 layaway cancel, 8 store credit
-- payment, 9 store credit adjustment, 12 exchange); a layaway pick-up is a sale of its layaway.
CREATE TABLE Transactions (
    TransactionNumber int PRIMARY KEY,
    StoreID int NOT NULL,
    Kind text NOT NULL,
    Type int NOT NULL DEFAULT 1,
    CustomerID int,
    Time timestamp(3) NOT NULL DEFAULT now(),
    Total numeric(12, 2) NOT NULL DEFAULT 0,
    NonGVTotal numeric(12, 2) NOT NULL DEFAULT 0,
    GVTotal numeric(12, 2) NOT NULL DEFAULT 0,
    LAPayment numeric(12, 2) NOT NULL DEFAULT 0,
    Payment numeric(12, 2) NOT NULL DEFAULT 0,
    LayawayTransID int NOT NULL DEFAULT 0,
    Note text NOT NULL DEFAULT '',
    QBExported boolean NOT NULL DEFAULT false
);

CREATE TABLE TransactionTax (
    TransactionNumber int NOT NULL,
    TaxDesc text NOT NULL,
    TaxAmount numeric(12, 2) NOT NULL
);

-- Tenders of a transaction; PaymentMethodID 1 is cash.
CREATE TABLE TransactionTender (
    TransactionNumber int NOT NULL,
    PaymentMethodID int NOT NULL,
    Amount numeric(12, 2) NOT NULL
);

CREATE VIEW QBTransaction AS
    SELECT t.*, COALESCE(c.QBListID, '') AS CustomerQBListID,
        (SELECT COALESCE(sum(TaxAmount), 0) FROM TransactionTax x WHERE x.TransactionNumber = t.TransactionNumber) AS TaxTotal,
        (SELECT COALESCE(sum(Amount), 0) FROM TransactionTender x WHERE x.TransactionNumber = t.TransactionNumber AND x.PaymentMethodID <> 1) AS NonCashTotal
    FROM Transactions t LEFT JOIN Customer c ON c.ID = t.CustomerID;

-- One row per tender of each transaction.
CREATE VIEW QBTransactionTender AS
    SELECT t.*, tt.PaymentMethodID, tt.Amount FROM QBTransaction t JOIN TransactionTender tt USING (TransactionNumber);

CREATE FUNCTION QBTransactions(p_StoreID int, p_Kinds text[]) RETURNS SETOF QBTransaction
LANGUAGE sql AS $$
    SELECT * FROM QBTransaction WHERE StoreID = p_StoreID AND Kind = ANY (p_Kinds) AND NOT QBExported ORDER BY TransactionNumber
$$;

CREATE FUNCTION QBTransactionTenders(p_StoreID int, p_Kinds text[]) RETURNS SETOF QBTransactionTender
LANGUAGE sql AS $$
    SELECT * FROM QBTransactionTender WHERE StoreID = p_StoreID AND Kind = ANY (p_Kinds) AND NOT QBExported ORDER BY TransactionNumber
$$;

CREATE FUNCTION QBTransactionIDs(p_StoreID int, p_Kinds text[]) RETURNS TABLE ("TransactionNumber" int)
LANGUAGE sql AS $$
    SELECT TransactionNumber FROM QBTransactions(p_StoreID, p_Kinds)
$$;

CREATE FUNCTION sp_GetQBExportDate(p_StoreID int) RETURNS TABLE ("LastQBSync" timestamp, "State" text)
LANGUAGE sql AS $$ SELECT LastQBSync, State FROM Store WHERE StoreID = p_StoreID $$;

CREATE FUNCTION sp_SetQBExportDate(p_StoreID int) RETURNS void
LANGUAGE sql AS $$ UPDATE Store SET LastQBSync = localtimestamp WHERE StoreID = p_StoreID $$;

CREATE FUNCTION sp_QBGetTaxDef() RETURNS SETOF TaxDef LANGUAGE sql AS $$ SELECT * FROM TaxDef ORDER BY TaxID $$;
CREATE FUNCTION sp_GetTaxDef() RETURNS SETOF TaxDef LANGUAGE sql AS $$ SELECT * FROM TaxDef ORDER BY TaxID $$;

CREATE FUNCTION sp_QBGetTaxInfo(p_TransactionNumber int) RETURNS SETOF TransactionTax
LANGUAGE sql AS $$ SELECT * FROM TransactionTax WHERE TransactionNumber = p_TransactionNumber $$;

CREATE FUNCTION sp_QBGetSuppliers() RETURNS SETOF Supplier LANGUAGE sql AS $$ SELECT * FROM Supplier ORDER BY SupID $$;

CREATE FUNCTION sp_QBUpdateSuppliers(p_SupID int, p_QBListID text) RETURNS void
LANGUAGE sql AS $$ UPDATE Supplier SET QBListID = p_QBListID WHERE SupID = p_SupID $$;

CREATE FUNCTION sp_QBGetCustomers(p_StoreID int) RETURNS SETOF Customer
LANGUAGE sql AS $$ SELECT * FROM Customer WHERE StoreID = p_StoreID ORDER BY ID $$;

CREATE FUNCTION sp_QBUpdateCustomer(p_ID int, p_QBListID text) RETURNS void
LANGUAGE sql AS $$ UPDATE Customer SET QBListID = p_QBListID WHERE ID = p_ID $$;

CREATE FUNCTION sp_QBParentItems() RETURNS SETOF Item LANGUAGE sql AS $$ SELECT * FROM Item ORDER BY SKU, MatrixSKU $$;

CREATE FUNCTION sp_QBUpdateItem(p_SKU text, p_MatrixSKU text, p_QBListID text) RETURNS void
LANGUAGE sql AS $$ UPDATE Item SET QBListID = p_QBListID WHERE SKU = p_SKU AND MatrixSKU = p_MatrixSKU $$;

CREATE FUNCTION sp_QBTransactionUpdate(p_TransactionNumber int) RETURNS void
LANGUAGE sql AS $$ UPDATE Transactions SET QBExported = true WHERE TransactionNumber = p_TransactionNumber $$;

CREATE FUNCTION sp_QBGetPayouts(p int) RETURNS SETOF QBTransaction LANGUAGE sql AS $$ SELECT * FROM QBTransactions(p, '{Payout}') $$;
CREATE FUNCTION sp_QBGetStoreCreditAdjustments(p int) RETURNS SETOF QBTransaction LANGUAGE sql AS $$ SELECT * FROM QBTransactions(p, '{SCAdjustment}') $$;
CREATE FUNCTION sp_QBGetGVExpiration(p int) RETURNS SETOF QBTransaction LANGUAGE sql AS $$ SELECT * FROM QBTransactions(p, '{GVExpiration}') $$;

CREATE FUNCTION sp_QBGetSalesTransIDs(p int) RETURNS SETOF int LANGUAGE sql AS $$ SELECT * FROM QBTransactionIDs(p, '{Sale,Layaway}') $$;
CREATE FUNCTION sp_QBGetSales(p int) RETURNS SETOF QBTransactionTender LANGUAGE sql AS $$ SELECT * FROM QBTransactionTenders(p, '{Sale,Layaway}') $$;
CREATE FUNCTION sp_QBGetStoreCreditPaymentsTransIDs(p int) RETURNS SETOF int LANGUAGE sql AS $$ SELECT * FROM QBTransactionIDs(p, '{SCPayment}') $$;
CREATE FUNCTION sp_QBGetStoreCreditPayments(p int) RETURNS SETOF QBTransactionTender LANGUAGE sql AS $$ SELECT * FROM QBTransactionTenders(p, '{SCPayment}') $$;
CREATE FUNCTION sp_QBGetReturnsTransIDs(p int) RETURNS SETOF int LANGUAGE sql AS $$ SELECT * FROM QBTransactionIDs(p, '{Return}') $$;
CREATE FUNCTION sp_QBGetReturns(p int) RETURNS SETOF QBTransactionTender LANGUAGE sql AS $$ SELECT * FROM QBTransactionTenders(p, '{Return}') $$;
CREATE FUNCTION sp_QBGetLAPaymentsTransIDs(p int) RETURNS SETOF int LANGUAGE sql AS $$ SELECT * FROM QBTransactionIDs(p, '{LAPayment}') $$;
CREATE FUNCTION sp_QBGetLAPayments(p int) RETURNS SETOF QBTransactionTender LANGUAGE sql AS $$ SELECT * FROM QBTransactionTenders(p, '{LAPayment}') $$;
CREATE FUNCTION sp_QBGetLACancelsTransIDs(p int) RETURNS SETOF int LANGUAGE sql AS $$ SELECT * FROM QBTransactionIDs(p, '{LACancel}') $$;
CREATE FUNCTION sp_QBGetLACancels(p int) RETURNS SETOF QBTransactionTender LANGUAGE sql AS $$ SELECT * FROM QBTransactionTenders(p, '{LACancel}') $$;
CREATE FUNCTION sp_QBGetLAPickupTransIDs(p int) RETURNS SETOF int LANGUAGE sql AS $$ SELECT * FROM QBTransactionIDs(p, '{LAPickup}') $$;
CREATE FUNCTION sp_QBGetLAPickup(p int) RETURNS SETOF QBTransactionTender LANGUAGE sql AS $$ SELECT * FROM QBTransactionTenders(p, '{LAPickup}') $$;
CREATE FUNCTION sp_QBGetExchangesTransIDs(p int) RETURNS SETOF int LANGUAGE sql AS $$ SELECT * FROM QBTransactionIDs(p, '{Exchange}') $$;
CREATE FUNCTION sp_QBGetExchanges(p int) RETURNS SETOF QBTransactionTender LANGUAGE sql AS $$ SELECT * FROM QBTransactionTenders(p, '{Exchange}') $$;

-- What QuickBooks already holds: the ledger rows exported before, per item.
CREATE FUNCTION sp_GetInitialQty() RETURNS TABLE ("SKU" text, "MatrixSKU" text, "Qty" int, "Cost_ext" numeric)
LANGUAGE sql AS $$
    SELECT SKU, MatrixSKU, sum(Qty)::int, sum(Cost_ext) FROM InventoryLedger WHERE QBExported GROUP BY SKU, MatrixSKU
$$;

-- The ledger rows not exported yet, each item's rows together in time order.
CREATE FUNCTION sp_QBGetInventory()
RETURNS TABLE ("SKU" text, "MatrixSKU" text, "Qty" int, "Cost_ext" numeric, "Type" text, "PostDate" timestamp, "QBListID" text)
LANGUAGE sql AS $$
    SELECT l.SKU, l.MatrixSKU, l.Qty, l.Cost_ext, l.Type, l.PostDate, COALESCE(i.QBListID, '')
    FROM InventoryLedger l LEFT JOIN Item i USING (SKU, MatrixSKU)
    WHERE NOT l.QBExported ORDER BY l.SKU, l.MatrixSKU, l.PostDate
$$;

CREATE FUNCTION sp_QBUpdateInventoryLedger(p_PostDate timestamp, p_SKU text, p_MatrixSKU text) RETURNS void
LANGUAGE sql AS $$
    UPDATE InventoryLedger SET QBExported = true WHERE PostDate = p_PostDate AND SKU = p_SKU AND MatrixSKU = p_MatrixSKU
$$;
