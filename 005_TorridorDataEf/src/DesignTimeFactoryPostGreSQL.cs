using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Npgsql.EntityFrameworkCore.PostgreSQL;

namespace Torridor.DataEf
{
    /// <summary>
    /// Design time factory for PostGres dev/test.
    /// </summary>
    public class DesignTimeFactoryPostGreSQL : IDesignTimeDbContextFactory<TorridorDbContext>
    {
        private static readonly string DesignDbName = "ConnectionStrings__TorridorDesignDb"; 
        
        /// <summary>
        /// Create DbContext to be used by Migration/scaffold commands.
        /// </summary>
        public TorridorDbContext CreateDbContext(string[] args)
        {
            // GetEnvironmentVariable returns null if ConnectionStrings__TorridorDesignDb is unset.
            var connectionString = System.Environment.GetEnvironmentVariable(DesignDbName);
            var optionsBuilder = new DbContextOptionsBuilder<TorridorDbContext>();
            // UseNetTopologySuite is needed so the spatial column types map when migrations are
            // generated.
            optionsBuilder.UseNpgsql(connectionString, x => x.UseNetTopologySuite());

            return new TorridorDbContext(optionsBuilder.Options);
        }
    }
}
