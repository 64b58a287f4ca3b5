using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Torridor.DataEf;

#nullable disable

namespace Torridor.DataEf.Migrations
{
    [DbContext(typeof(TorridorDbContext))]
    [Migration("20260507213513_RestoreMissingForeignKeys")]
    public partial class RestoreMissingForeignKeys : Migration
    {
    }
}
