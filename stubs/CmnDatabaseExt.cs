// Stand-in for the maker's CmnDatabaseExt library, which is not available here: only the members
// that NorleVel calls.
using System.Data.SqlClient;

namespace CmnDatabaseExt
{
    /// <summary>A connection string as it is stored, and the complete form built from it.</summary>
    public class SqlConnectionString
    {
        /// <summary>The connection string as stored</summary>
        public string Default { get; set; }

        /// <summary>The complete connection string, built from Default</summary>
        public string Full
        {
            get { return new SqlConnectionStringBuilder(Default).ConnectionString; }
        }

        public static explicit operator SqlConnectionString(string connectionString)
        {
            return new SqlConnectionString { Default = connectionString };
        }
    }
}
