/*
 * Builds an XML error report. QBError records one failure's step, code, message and function, and
 * may carry a QBErrorData subclass that appends its own identifying elements. SaveErrorInfo walks
 * a list of errors, groups runs of equal steps under QBStep elements, and calls Add2Xml on each
 * error, which in turn calls the attached data's AddToXml. Every data class except
 * AccountErrorData also stamps a numeric Type attribute, taken from a QBSteps value, onto the
 * QBStep element holding the error. The report is written to QBError.xml in the user's documents
 * folder, with a stylesheet reference pointing beside the running assembly.
 */
using System;
using System.Collections;
using System.Reflection;
using System.IO;
using System.Xml; 

namespace QBInterface
{
    /// <summary>
    /// Base for the extra detail a QBError can carry; AddToXml receives the QBError element,
    /// already attached to its step, and appends children to it.
    /// </summary>
    abstract class QBErrorData
    {
        abstract public void AddToXml(XmlNode nd);
    }

    class AccountErrorData : QBErrorData
    {
        private string _strAccountName = null;

        public string AccountName
        {
            get
            {
                return _strAccountName;
            }
            set
            {
                _strAccountName = value;
            }
        }

        /// <summary>
        /// Writes only an AccountName child and, unlike the other data classes, adds no Type
        /// attribute to the enclosing step element.
        /// </summary>
        public override void AddToXml(XmlNode nd)
        {
            XmlDocument doc = nd.OwnerDocument;
            XmlElement nameEle = doc.CreateElement("AccountName");
            nameEle.InnerText = this.AccountName;
            nd.AppendChild(nameEle);
        }
    }

    class ItemErrorData: QBErrorData
    {
        private string _strSKU = null;
        public string SKU
        {
            get
            {
                return _strSKU;
            }
            set
            {
                _strSKU = value;
            }
        }
	    private string _strMatrixSKU = null;
        public string MatrixSKU
        {
            get
            {
                return _strMatrixSKU;
            }
            set
            {
                _strMatrixSKU = value;
            }
        }

        public override void AddToXml(XmlNode nd)
        {
            XmlDocument doc = nd.OwnerDocument;
            XmlElement skuEle = doc.CreateElement("SKU");
            skuEle.InnerText = this.SKU;
            nd.AppendChild(skuEle);

            XmlElement msEle = doc.CreateElement("MatrixSKU");
            msEle.InnerText = this.MatrixSKU;
            nd.AppendChild(msEle);

            // Flag the type of error data
            XmlNode parent = nd.ParentNode;
            // nd must already be in the tree, because its ParentNode is the QBStep element; a null
            // parent would throw here. Appending an attribute whose name already exists replaces
            // the old one, so when several errors share a QBStep, the last one's Type wins. The
            // enum is written as its decimal integer, not its name.
            XmlAttribute attType = doc.CreateAttribute("Type");
            attType.Value = ((int)QBSteps.Inventory).ToString();
            parent.Attributes.Append(attType);
        }
    }

    /// <summary>
    /// Writes the same SKU and MatrixSKU output as ItemErrorData, but lets a subclass choose which
    /// QBSteps value goes into Type.
    /// </summary>
    abstract class AbstractInvAdjErrorData: ItemErrorData
    {
        protected void AddToXml(XmlNode nd, QBSteps step)
        {
            XmlDocument doc = nd.OwnerDocument;
            XmlElement skuEle = doc.CreateElement("SKU");
            skuEle.InnerText = this.SKU;
            nd.AppendChild(skuEle);

            XmlElement msEle = doc.CreateElement("MatrixSKU");
            msEle.InnerText = this.MatrixSKU;
            nd.AppendChild(msEle);

            // Flag the type of error message
            XmlNode parent = nd.ParentNode;
            XmlAttribute attType = doc.CreateAttribute("Type");
            attType.Value = ((int)step).ToString();
            parent.Attributes.Append(attType);
        }
    }

    class InvAAdjErrorData : AbstractInvAdjErrorData
    {
	    /// <summary>
	    /// Replaces ItemErrorData's output rather than extending it, so the SKU elements are
	    /// written once, tagged InventoryA.
	    /// </summary>
	    public override void AddToXml(XmlNode nd)
        {
            base.AddToXml(nd, QBSteps.InventoryA);
        }
    }

    /// <summary>
    /// Common base for errors identified by a transaction number; subclasses only pick the QBSteps
    /// value recorded as Type.
    /// </summary>
    abstract class AbstractTransactionErrorData: QBErrorData
    {
        protected void AddToXml(XmlNode nd, QBSteps step)
        {
            XmlDocument doc = nd.OwnerDocument;
            XmlElement numEle = doc.CreateElement("TransactionNumber");
            // An unset number is written as 0, the field's default.
            numEle.InnerText = this.TransactionNumber.ToString();
            nd.AppendChild(numEle);

            // Flag the type of error message
            XmlNode parent = nd.ParentNode;
            XmlAttribute attType = doc.CreateAttribute("Type");
            attType.Value = ((int)step).ToString();
            parent.Attributes.Append(attType);
        }

        private int _nTransNum = 0;        

        public int TransactionNumber
        {
            get
            {
                return _nTransNum;
            }
            set
            {
                _nTransNum = value;
            }
        }
    }

    /// <summary>
    /// Tags Sale. It is also the base of ReturnErrorData and the two SC classes below, which
    /// override AddToXml again and so never emit Sale.
    /// </summary>
    class TransactionErrorData: AbstractTransactionErrorData
    {
        public override void AddToXml(XmlNode nd)
        {
            base.AddToXml(nd, QBSteps.Sale);
        }
    }

    class LAPaymentErrorData : AbstractTransactionErrorData
    {
        public override void AddToXml(XmlNode nd)
        {
            base.AddToXml(nd, QBSteps.LAPayment);
        }
    }

    class LAPickupErrorData : AbstractTransactionErrorData
    {
        public override void AddToXml(XmlNode nd)
        {
            base.AddToXml(nd, QBSteps.LAPickup);
        }
    }

    class GVExpirationErrorData : AbstractTransactionErrorData
    {
        public override void AddToXml(XmlNode nd)
        {
            base.AddToXml(nd, QBSteps.GVExpiration);
        }
    }

    class LACancelErrorData : AbstractTransactionErrorData
    {
        public override void AddToXml(XmlNode nd)
        {
            base.AddToXml(nd, QBSteps.LACancel);
        }
    }

    class ExchangeErrorData: AbstractTransactionErrorData
    {
        public override void AddToXml(XmlNode nd)
        {
            base.AddToXml(nd, QBSteps.Exchange);
        }
    }

    class ReturnErrorData: TransactionErrorData
    {
        /// <summary>
        /// Repeats the transaction-number output itself instead of calling the base, so the Type
        /// written is ReturnA, not Sale.
        /// </summary>
        public override void AddToXml(XmlNode nd)
        {
            XmlDocument doc = nd.OwnerDocument;
            XmlElement numEle = doc.CreateElement("TransactionNumber");
            numEle.InnerText = this.TransactionNumber.ToString();
            nd.AppendChild(numEle);

            // Flag the type of error message
            XmlNode parent = nd.ParentNode;
            XmlAttribute attType = doc.CreateAttribute("Type");
            attType.Value = ((int)QBSteps.ReturnA).ToString();
            parent.Attributes.Append(attType);
        }
    }

    class SCAdjustmentErrorData : TransactionErrorData
    {
        /// <summary>
        /// Same layout as ReturnErrorData, tagged SCAdjustment.
        /// </summary>
        public override void AddToXml(XmlNode nd)
        {
            XmlDocument doc = nd.OwnerDocument;
            XmlElement numEle = doc.CreateElement("TransactionNumber");
            numEle.InnerText = this.TransactionNumber.ToString();
            nd.AppendChild(numEle);

            // Flag the type of error message
            XmlNode parent = nd.ParentNode;
            XmlAttribute attType = doc.CreateAttribute("Type");
            attType.Value = ((int)QBSteps.SCAdjustment).ToString();
            parent.Attributes.Append(attType);
        }
    }

    class SCPaymentErrorData : TransactionErrorData
    {
        /// <summary>
        /// Same layout as ReturnErrorData, tagged SCPayment.
        /// </summary>
        public override void AddToXml(XmlNode nd)
        {
            XmlDocument doc = nd.OwnerDocument;
            XmlElement numEle = doc.CreateElement("TransactionNumber");
            numEle.InnerText = this.TransactionNumber.ToString();
            nd.AppendChild(numEle);

            // Flag the type of error message
            XmlNode parent = nd.ParentNode;
            XmlAttribute attType = doc.CreateAttribute("Type");
            attType.Value = ((int)QBSteps.SCPayment).ToString();
            parent.Attributes.Append(attType);
        }
    }

    /// <summary>
    /// One recorded failure. The string fields default to empty and ErrorCode to 0, so an unfilled
    /// error still serializes, with empty elements.
    /// </summary>
    class QBError
    {
        private string _strStep = "";
        public string Step
        {
            get
            {
                return _strStep;
            }
            set
            {
                _strStep = value;
            }
        }

        /// <summary>
        /// Optional; when null, Add2Xml writes only the four fixed elements.
        /// </summary>
        private QBErrorData _errData;
        public QBErrorData ErrorData
        {
            get
            {
                return _errData;
            }
            set
            {
                _errData = value;
            }
        }

        private int _nErrCode = 0;
        public int ErrorCode
        {
            get
            {
                return _nErrCode;
            }
            set
            {
                _nErrCode = value;
            }
        }

        private string _strMsg = "";
        public string Message
        {
            get
            {
                return _strMsg;
            }
            set
            {
                _strMsg = value;
            }
        }

        private string _strFunction = "";
        public string Function
        {
            get
            {
                return _strFunction;
            }
            set
            {
                _strFunction = value;
            }
        }
        
        /// <summary>
        /// Append a QBError element under nd
        /// </summary>
        public void Add2Xml(XmlNode nd)
        {
            XmlDocument doc = nd.OwnerDocument;
            XmlElement errEle = doc.CreateElement("QBError");

            XmlElement stepEle = doc.CreateElement("Step");
            stepEle.InnerText = this.Step;
            errEle.AppendChild(stepEle);

            XmlElement codeEle = doc.CreateElement("ErrorCode");
            codeEle.InnerText = ErrorCode.ToString();
            errEle.AppendChild(codeEle);

            XmlElement msgEle = doc.CreateElement("ErrorMessage");
            msgEle.InnerText = Message;
            errEle.AppendChild(msgEle);

            XmlElement funcEle = doc.CreateElement("Function");
            funcEle.InnerText = Function;
            errEle.AppendChild(funcEle);
            // errEle must be attached before ErrorData.AddToXml runs, because the data classes
            // reach errEle's parent to set Type; attaching it after that call would leave
            // ParentNode null.
            nd.AppendChild(errEle);

            if (this.ErrorData != null)
            {
                this.ErrorData.AddToXml(errEle);
            }
        }

        public QBError()
        {
        }

        /// <summary>
        /// Copies each field. ErrorData is a reference, so the copy shares the same data object
        /// with err, and a null err throws.
        /// </summary>
        public QBError(QBError err)
        {
            ErrorCode = err.ErrorCode;
            ErrorData = err.ErrorData;
            Message = err.Message;
            Step = err.Step;
            Function = err.Function;
        }


        /// <summary>
        /// Save all error info into xml file
        /// </summary>
        static public string SaveErrorInfo(ArrayList al)
        {
            // Returns an empty string and writes nothing when the list is null or empty.
            if (al == null)
            {
                return "";
            }

            if (al.Count == 0)
            {
                return "";
            }

            // Create xml doc
            XmlDocument doc = new XmlDocument();
            // The declaration is added first so that it precedes the stylesheet instruction and
            // the root element.
            XmlNode pioNode = doc.CreateProcessingInstruction("xml", "version=\"1.0\" encoding=\"utf-8\"");
            doc.AppendChild(pioNode);
            // Point to the xslt file.
            Assembly asm = Assembly.GetExecutingAssembly();
            string strPath = asm.Location;
            string strPathDir = Path.GetDirectoryName(strPath);
            // The href is an absolute file path under the running assembly's directory, so the
            // saved XML points at that machine's Templates folder.
            string strXslPath = Path.Combine(strPathDir, "Templates\\QBError.xslt");
            string strStyle = "type=\"text/xsl\" href=\"" + strXslPath + "\"";
            pioNode = doc.CreateProcessingInstruction("xml-stylesheet", strStyle);
            doc.AppendChild(pioNode);
            // Create root element
            XmlElement eleRoot = doc.CreateElement("QBErrors");
            XmlAttribute attExportDate = doc.CreateAttribute("ExportDate");
            // Local time, formatted with the current culture's default pattern.
            attExportDate.Value = DateTime.Now.ToString();
            eleRoot.Attributes.Append(attExportDate);
            doc.AppendChild(eleRoot);

            // Save step name
            string strStepName = "";
            XmlElement eleStep = null;
            // Errors are grouped by runs, not by distinct step. Steps A, A, B, A yield three
            // QBStep elements holding 2, 1 and 1 errors; a list sorted by step gives one group per
            // step.
            for (int i = 0; i < al.Count; i++)
            {
                // Verify the data is type of QBError
                QBError err = al[i] as QBError;
                // Entries that are not QBError are skipped silently; if none qualify, the file
                // still holds an empty QBErrors root.
                if (err != null)
                {
                    // Add <QBStep> element
                    if (err.Step != strStepName || eleStep == null)
                    {
                        // The eleStep null test forces a group for the first error even when its
                        // Step equals the initial empty strStepName.
                        eleStep = doc.CreateElement("QBStep");
                        XmlAttribute attStepName = doc.CreateAttribute("StepName");
                        attStepName.Value = err.Step;
                        eleStep.Attributes.Append(attStepName);

                        eleRoot.AppendChild(eleStep);
                        strStepName = err.Step;
                    }

                    // Add <QBError> element
                    err.Add2Xml(eleStep);
                }
            }

            // Save the data into file
            String strXmlPath = Environment.GetFolderPath(
                        Environment.SpecialFolder.Personal);
            // The file name is fixed, so each call replaces the previous report.
            strXmlPath = Path.Combine(strXmlPath, "QBError.xml");
            // File.Delete does not throw for a missing file. Any other failure here, such as a
            // locked file, is swallowed and left to doc.Save, whose exceptions reach the caller.
            try
            {
                // Remove previous failed records
                File.Delete(strXmlPath);
            }
            catch (Exception)
            {
                ;
            }

            doc.Save(strXmlPath);
            // Returns the full path of the saved report.
            return strXmlPath;
        }
    }
}
