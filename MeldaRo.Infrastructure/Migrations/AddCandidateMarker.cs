/*
 * An EF Core migration whose Up adds three columns to TemplateFields and one to TemplateFiles, and
 * whose Down drops those same four columns.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace MeldaRo.Infrastructure.Migrations;

/// <summary>
/// Adds marker candidate columns to TemplateFields and the backup-path column to TemplateFiles.
/// </summary>
public class AddCandidateMarker : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column is non-nullable, so the default of false is written into rows that already
        // exist.
        migrationBuilder.AddColumn<bool>(
            name: "IsCandidate",
            table: "TemplateFields",
            type: "bit",
            nullable: false,
            defaultValue: false);

        // Also non-nullable, so existing rows get 0.
        migrationBuilder.AddColumn<int>(
            name: "MarkerKind",
            table: "TemplateFields",
            type: "int",
            nullable: false,
            defaultValue: 0);

        // Nullable, so existing rows keep null and no default is needed.
        migrationBuilder.AddColumn<string>(
            name: "CandidateRawText",
            table: "TemplateFields",
            type: "nvarchar(500)",
            maxLength: 500,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "OriginalBackupPath",
            table: "TemplateFiles",
            type: "nvarchar(1000)",
            maxLength: 1000,
            nullable: true);
    }

    /// <summary>
    /// Drops exactly the four columns Up adds, which discards any values stored in them.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(name: "IsCandidate", table: "TemplateFields");
        migrationBuilder.DropColumn(name: "MarkerKind", table: "TemplateFields");
        migrationBuilder.DropColumn(name: "CandidateRawText", table: "TemplateFields");
        migrationBuilder.DropColumn(name: "OriginalBackupPath", table: "TemplateFiles");
    }
}
