namespace ESprawozdania.Integration
{
    /// <summary>
    /// Attachment with file content
    /// </summary>
    public class Attachment : AttachmentBasic
    {
        #region Constructor

        /// <summary>
        /// The parameterless constructor leaves File null, so content must be set before insertion.
        /// </summary>
        public Attachment()
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// Zawartość załącznika
        /// </summary>
        public byte[] File { get; set; }


        #endregion

    }
}
