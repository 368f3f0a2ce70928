/*
 * Gives the partial migration class an explicit public parameterless constructor that adds no
 * setup of its own.
 */
using CharitySync.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CharitySync.Data.Migrations
{
    public sealed partial class AddSyncServerBaselines : Migration
    {
        /// <summary>
        /// The body is empty, so creating an instance only runs the base Migration constructor.
        /// </summary>
        public AddSyncServerBaselines()
        {
        }
    }
}
