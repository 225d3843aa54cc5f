/*
 * Plain data holder for a database name and its SQL server name, both set after parameterless
 * construction.
 */
namespace ESprawozdania.Integration
{
    /// <summary>
    /// Database
    /// </summary>
    public class Database 
    {
        #region Constructor

        public Database()
        {
        }

        #endregion

        #region Properties

        public string Name { get; set; }
        public string ServerSQLName { get; set; }

        #endregion
        
    }
}
