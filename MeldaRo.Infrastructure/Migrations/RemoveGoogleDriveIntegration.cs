/*
 * Schema migration that drops seven columns when applied: four from UserIntegrations, one from
 * TemplateFiles and two from DocumentOutputs. Rolling it back re-creates them with their former
 * SQL Server types and lengths. Up and Down mirror each other column by column, so a change to one
 * needs the matching change in the other.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace MeldaRo.Infrastructure.Migrations
{
    /// <inheritdoc />
    public class RemoveGoogleDriveIntegration : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping a column deletes its stored values, so the token and timestamp data in
            // these four UserIntegrations columns cannot be brought back by Down.
            migrationBuilder.DropColumn(
                name: "DriveAccessTokenEnc",
                table: "UserIntegrations");

            migrationBuilder.DropColumn(
                name: "DriveRefreshTokenEnc",
                table: "UserIntegrations");

            migrationBuilder.DropColumn(
                name: "DriveTokenExpiresAt",
                table: "UserIntegrations");

            migrationBuilder.DropColumn(
                name: "DriveConnectedAt",
                table: "UserIntegrations");

            migrationBuilder.DropColumn(
                name: "DriveFileId",
                table: "TemplateFiles");

            migrationBuilder.DropColumn(
                name: "OutputDriveFileId",
                table: "DocumentOutputs");

            migrationBuilder.DropColumn(
                name: "OutputDriveUrl",
                table: "DocumentOutputs");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Every column is re-added as nullable with no default, so existing rows receive null
            // instead of the ALTER failing; values removed by Up stay gone.
            migrationBuilder.AddColumn<string>(
                name: "DriveAccessTokenEnc",
                table: "UserIntegrations",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DriveRefreshTokenEnc",
                table: "UserIntegrations",
                type: "nvarchar(max)",
                nullable: true);

            // datetime2 is the SQL Server type for DateTime here; both timestamp columns return
            // holding null in every row.
            migrationBuilder.AddColumn<DateTime>(
                name: "DriveTokenExpiresAt",
                table: "UserIntegrations",
                type: "datetime2",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "DriveConnectedAt",
                table: "UserIntegrations",
                type: "datetime2",
                nullable: true);

            // The maxLength arguments (200, 200, 2000) repeat the nvarchar lengths in type,
            // keeping the column size and the model's length limit the same.
            migrationBuilder.AddColumn<string>(
                name: "DriveFileId",
                table: "TemplateFiles",
                type: "nvarchar(200)",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "OutputDriveFileId",
                table: "DocumentOutputs",
                type: "nvarchar(200)",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "OutputDriveUrl",
                table: "DocumentOutputs",
                type: "nvarchar(2000)",
                maxLength: 2000,
                nullable: true);
        }
    }
}
