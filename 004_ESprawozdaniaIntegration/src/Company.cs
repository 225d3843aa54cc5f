/*
 * Plain data holder pairing a company's numeric id with its name.
 */
namespace ESprawozdania.Integration
{
    public class Company
    {
        // Properties
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
