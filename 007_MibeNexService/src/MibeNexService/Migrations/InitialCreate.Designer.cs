using MibeNexService.Database;
using MibeNexService.Database.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace MibeNexService.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260312100534_InitialCreate")]
    public partial class InitialCreate : Migration
    {
    }
}
