/*
 * A stored version string, keyed by Id, in the DBVersion table.
 */
namespace TimeTracking.Model
{
    public class DBVersion
    {
        public int Id { get; set; }
        public string Version { get; set; }
    }
}
