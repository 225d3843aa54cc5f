using System;
using System.Collections.Generic;

namespace ESprawozdania.Integration
{
    /// <summary>
    /// Sprawozdanie finansowe 
    /// </summary>
    public class FinancialStatementBasic
    {
        #region Props

        /// <summary>
        /// Id sprawozdania w bazie e-Sprawdania (PelsaRaFinancialStatement) lub id przekazane z systemu zewnętrznego
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Nazwa klienta
        /// </summary>
        public string CompanyName { get; set; }
        /// <summary>
        /// Rok
        /// </summary>
        public int Active { get; set; }
        /// <summary>
        /// Obowiązuje do 
        /// </summary>
        public DateTime DateTo { get; set; }
        /// <summary>
        /// Data sporządzenia
        /// </summary>
        public DateTime PreparationDate { get; set; }
        /// <summary>
        /// Rodzaj podmiotu sprawozdania finansowego
        /// </summary>
        public FinancialStatementType FinancialStatementType { get; set; }
        /// <summary>
        /// Status sprawozdania finansowego
        /// </summary>
        public FinancialStatementStatus Status { get; set; }            
        #endregion
    }

    public class FinancialStatement : FinancialStatementBasic
    {
        #region Constructor

        /// <summary>
        /// A new statement starts in Buffer status, and its CompanyName, ReferenceNumber and
        /// receipt fields start as empty strings rather than null.
        /// </summary>
        public FinancialStatement()
        {
            Status = FinancialStatementStatus.Buffer;
            
            CompanyName = "";
            ReferenceNumber = "";
            // The receipt object always exists after construction, so its fields can be read
            // without a null check.
            OfficialCertificateOfReceipt = new OfficialCertificateOfReceipt
            {
                Code = "",
                Description = "",
                Xml = ""
            };
        }
        #endregion

        #region Props

        /// <summary>
        /// FileXml, FileXmlConfig and Version are not initialised and may be null.
        /// </summary>
        public string FileXml { get; set; }
        public string FileXmlConfig { get; set; }
        /// <summary>
        /// Wersja logiczna sprawozdania które przychodzi z interfejsu e-Sprawozdania
        /// </summary>
        public string Version { get; set; }
        public string ReferenceNumber { get; set; }
        /// <summary>
        /// List of signatures
        /// </summary>
        public IList<Signature> Signatures { get; set; }
        /// <summary>
        /// List of attachments
        /// </summary>
        public IList<AttachmentBasic> AttachmentBasic { get; set; }
        /// <summary>Official Certificate of Receipt</summary>
        public OfficialCertificateOfReceipt OfficialCertificateOfReceipt { get; set; }

        #endregion
    }

    /// <summary>
    /// Holds the code, description and XML of the official certificate of receipt; all three start
    /// empty on a new statement.
    /// </summary>
    public class OfficialCertificateOfReceipt
    {
        #region Props
        public string Code { get; set; }
        public string Description { get; set; }
        public string Xml { get; set; }
        #endregion
    }
}
