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
