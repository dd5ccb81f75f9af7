<?xml version="1.0" encoding="utf-8"?>
<!-- The view of QBError.xml, the report of the requests QuickBooks refused during an export. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" />
  <xsl:template match="/QBErrors">
    <html>
      <head><title>QuickBooks export errors</title></head>
      <body>
        <h1>QuickBooks export errors of <xsl:value-of select="@ExportDate" /></h1>
        <xsl:for-each select="QBStep">
          <h2><xsl:value-of select="@StepName" /></h2>
          <table border="1">
            <tr><th>Code</th><th>Message</th><th>Function</th><th>Data</th></tr>
            <xsl:for-each select="QBError">
              <tr>
                <td><xsl:value-of select="ErrorCode" /></td>
                <td><xsl:value-of select="ErrorMessage" /></td>
                <td><xsl:value-of select="Function" /></td>
                <td>
                  <xsl:if test="AccountName">Account <xsl:value-of select="AccountName" /></xsl:if>
                  <xsl:if test="SKU">SKU <xsl:value-of select="SKU" />, matrix SKU <xsl:value-of select="MatrixSKU" /></xsl:if>
                  <xsl:if test="TransactionNumber">Transaction #<xsl:value-of select="TransactionNumber" /></xsl:if>
                </td>
              </tr>
            </xsl:for-each>
          </table>
        </xsl:for-each>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
