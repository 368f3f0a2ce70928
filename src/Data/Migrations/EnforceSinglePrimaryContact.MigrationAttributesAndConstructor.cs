/*
 * Marks this class as an EF Core migration for CharitySyncDbContext, which EF finds through its
 * attributes and creates with the empty constructor.
 */
using CharitySync.Data.Data;
using CharitySync.Data.Data.Seeding;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Storage;

namespace CharitySync.Data.Migrations
{
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20260721221625_EnforceSinglePrimaryContact")]
    public partial class EnforceSinglePrimaryContact : Migration
    {
        /// <summary>
        /// Keep this public and parameterless, since EF Core creates migrations by reflection.
        /// </summary>
        public EnforceSinglePrimaryContact()
        {
        }
    }
}
