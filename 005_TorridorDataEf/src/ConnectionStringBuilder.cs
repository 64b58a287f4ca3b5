using Torridor.Common.Extensions;

namespace Torridor.DataEf
{
    /// <summary>
    /// utility to build dev database connection string
    /// </summary>
    public class ConnectionStringBuilder
    {
        /// <summary>
        /// Connection string with Windows authentification
        /// </summary>
        public const string ServerConStringWinAuth = @"Data Source={0};Initial Catalog={1};Integrated Security=True;Pooling=False;TrustServerCertificate=True";
        /// <summary>
        /// Connection string with SQL server authentification
        /// </summary>
        public const string ServerConStringSqlAuth = @"Data Source={0};Initial Catalog={1};User ID={2};Password={3};TrustServerCertificate=True";

        /// <summary>
        /// Connection string for file db (localdb)
        /// </summary>
        public const string FilePathConString = @"Data Source=(LocalDB)\MSSQLLocalDB;AttachDbFilename={0};Integrated Security=True;Connect Timeout=30;TrustServerCertificate=True";

        /// <summary>
        /// Get locadb connection string
        /// </summary>
        public static string GetFilePathConString(string SqlDbFilePath)
        {
            // The file path fills {0}, the AttachDbFilename value.
            return FilePathConString.Substitute(SqlDbFilePath);
        }

        /// <summary>
        /// Get sql server connection string with Windows authentication
        /// </summary>
        public static string GetServerConnectionString(string Server, string Catalog)
        {
            return ServerConStringWinAuth.Substitute(Server, Catalog);
        }

        /// <summary>
        /// Get sql server connection string with with SQL server authentification
        /// </summary>
        public static string GetServerConnectionString(string Server, string Catalog, string Login, string Password)
        {
            // Login and password go into the string as given; a value containing ';' would split
            // into extra keywords.
            return ServerConStringSqlAuth.Substitute(Server, Catalog, Login, Password);
        }
    }
}
