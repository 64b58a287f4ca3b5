using Microsoft.EntityFrameworkCore.Migrations;
using NetTopologySuite.Geometries;

#nullable disable

namespace Torridor.DataEf.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
    }
}
