/*
 * Plain data holder for a user's numeric id, name and login.
 */
namespace ESprawozdania.Integration
{
    /// <summary>
    /// User
    /// </summary>
    public class User
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Login { get; set; }
    }
}
