using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Torridor.DataEf;

#nullable disable

namespace Torridor.DataEf.Migrations
{
    [DbContext(typeof(TorridorDbContext))]
    [Migration("20260428151646_AddOperatingLines")]
    public partial class AddOperatingLines : Migration
    {
        /// <summary>
        /// Empty constructor; the DbContext and Migration attributes bind this step to
        /// TorridorDbContext and order it by its timestamped id.
        /// </summary>
        public AddOperatingLines()
        {
        }
    }
}
