using System;
using System.Collections.Generic;

namespace ESprawozdania.Integration
{
    /// <summary>
    /// The order of names in each member gives the login sequence; the numeric values are fixed
    /// explicitly, so reordering members does not change them.
    /// </summary>
    public enum LoginType
    {
        /// <summary>
        /// [Database][User]
        /// </summary>
        DatabaseUser = 0,
        /// <summary>
        /// [User][Database]
        /// </summary>
        UserDatabase = 1,
        /// <summary>
        /// [Database][User][Database]
        /// </summary>
        DatabaseUserDatabase = 2

    }

    /// <summary>
    /// Contract an accounting system implements so the filing tool can log in, store and read
    /// statements and attachments, and fetch reports.
    /// </summary>
    public interface IFinancialStatementRepository_2019_1_0
    {
        #region User
        /// <param name="database">Null if LoginType = LoginType.UserDatabase</param>
        /// <param name="company">Null if LoginType = LoginType.UserDatabase or null if LoginType = LoginType.DatabaseUser</param>
        /// <param name="user">Null if LoginType = LoginType.DatabaseUserDatabase</param>
        bool CheckUser(Database database, Company company, User user, string password);
        #endregion

        #region TaxIdentificationNumber
        /// <param name="taxIdentificationNumberKey" >Empty or null return all taxIdentificationNumber independent of company (history) 
        /// Classifier</param>
        bool CheckTaxIdentificationNumber(string taxIdentificationNumberKey);
        #endregion

        #region FinancialStatement
        /// <summary>
        /// Returns an int, which by the parameter's Id property is the statement's identifier.
        /// </summary>
        int InsertFinancialStatement(FinancialStatement FinancialStatement);

        bool UpdateFinancialStatement(FinancialStatement FinancialStatement);

        bool DeleteFinancialStatement(int idFinancialStatement);


        /// <summary>
        /// GetFinancialStatement returns the full statement, while GetFinancialStatements returns
        /// only the basic fields for listing.
        /// </summary>
        FinancialStatement GetFinancialStatement(int idFinancialStatement);

        IList<FinancialStatementBasic> GetFinancialStatements();
        #endregion

        #region Attachments
        /// <summary>
        /// Attachment content is fetched separately, since the statement carries only attachment
        /// metadata.
        /// </summary>
        byte[] GetAttachmentFile(int idAttachment);

        bool DeleteAttachment(int idAttachment);

        int InsertAttachment(Attachment attachment);

        bool UpdateAttachment(Attachment attachment);
        #endregion

        #region Stimulsoft
        /// <summary>
        /// Delliver all reports dat can be print for service 
        /// </summary>
        IList<FinancialReport> GetFinancialReports();

        /// <param name="calculate">true - sprawozdanie obliczone, false szczegółowe</param>
        string GetFinancialReport(int idFinancialReport, bool calculate, DateTime periodFrom, DateTime periodTo);
        #endregion

        #region Datebases
        IList<Database> GetDatebases();

        /// <summary>
        /// This overload lists only the databases available to the given user.
        /// </summary>
        IList<Database> GetDatebases(User user);
        #endregion

        #region Users
        IList<User> GetUsers();

        IList<User> GetUsers(Database database);
        #endregion

        string GetComponentName();

        LoginType GetLoginType();

        IList<Company> GetCompanies(Database database);

        bool Logout();

        string GetKeyServer();
    }
}
