namespace ESprawozdania.Integration
{
    /// <summary>
    /// Signature assigned to a statement
    /// </summary>
    public class Signature
    {
        #region Props

        /// <summary>
        /// Signature id
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Signature name
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Signed and Refusal are separate flags, so both default to false for a signature not yet
        /// acted on.
        /// </summary>
        public bool Signed { get; set; }
        public bool Refusal { get; set; }
        public string Imprint { get; set; }
        #endregion

    }
}
