using ESprawozdania.Integration;

namespace ESprawozdania.Integration
{
    /// <summary>
    /// Załącznik (metadane)
    /// </summary>
    public class AttachmentBasic
    {
        // Properties
        /// <summary>
        /// Id załącznika w bazie e-Sprawdania (PelsaRaAttachment) lub id przekazane z systemu zewnętrznego
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Id sprawozdania finansowego w bazie e-Sprawdania (PelsaRaFinancialStatement) lub id przekazane z systemu zewnętrznego
        /// </summary>
        public int IdFinancialStatementId { get; set; }
        /// <summary>
        /// Nazwa załącznika
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// DocumentType
        /// </summary>
        public DocumentTypeAttachment DocumentType { get; set; }
    }
}
