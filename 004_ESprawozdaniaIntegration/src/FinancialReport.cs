namespace ESprawozdania.Integration
{
    /// <summary>
    /// Sprawozdanie finansowe (meta dane)
    /// </summary>
    public class FinancialReport
    {
        #region Props
        /// <summary>
        /// Id sprawozdania
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Nazwa sprawozdania finansowego
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Rodzaj podmiotu sprawozdania finansowego
        /// </summary>
        public FinancialStatementType FinancialStatementType { get; set; }
        /// <summary>
        /// Rodzaj sprawozdania finansowego
        /// </summary>
        public FinancialReportType FinancialReportType { get; set; }
        #endregion
    }
}
