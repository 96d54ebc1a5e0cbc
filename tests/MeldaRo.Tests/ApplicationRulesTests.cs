/*
 * Checks application-layer rules without the web host: the repeater column reconciler, the request
 * pipeline's validation step and the formatting validator.
 */
using MediatR;
using MeldaRo.Application;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.Features.Templates.Commands.AddTemplateField;
using MeldaRo.Application.Features.Templates.Commands.ApplyFormatting;
using MeldaRo.Application.Templates;
using MeldaRo.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace MeldaRo.Tests;

public class ApplicationRulesTests
{
    [Fact]
    public void Reconcile_keeps_known_columns_adds_new_ones_and_marks_missing_removed()
    {
        // The first call builds a schema from scratch. The second call passes "SO_LUONG" in
        // another case plus a new key, so "so_luong" is matched and kept active and "don_gia" is
        // added with the label "Don gia". "ten_hang" stays in the JSON flagged removed and is left
        // out of the active keys.
        var existing = RepeaterSchemaReconciler.Reconcile(null, ["ten_hang", "so_luong"]);

        var json = RepeaterSchemaReconciler.Reconcile(existing, ["SO_LUONG", "don_gia"]);

        Assert.Contains("\"removed\":true", json);
        Assert.Equal(["so_luong", "don_gia"], RepeaterSchemaReconciler.GetActiveColumnKeys(json));
        Assert.Contains("\"label\":\"Don gia\"", json);
        // Text that is not JSON yields an empty key list instead of an exception.
        Assert.Empty(RepeaterSchemaReconciler.GetActiveColumnKeys("not json"));
    }

    [Fact]
    public async Task Pipeline_rejects_a_bad_field_key_before_the_handler_runs()
    {
        // Only the application services and logging are registered, so Send runs the pipeline
        // behaviours. Getting a ValidationException shows validation runs before any handler.
        var sender = new ServiceCollection().AddLogging().AddApplication()
            .BuildServiceProvider().GetRequiredService<ISender>();

        // Both the key "1bad key" and the empty label fail, and both errors are reported in one
        // exception.
        var ex = await Assert.ThrowsAsync<ValidationException>(() => sender.Send(
            new AddTemplateFieldCommand(Guid.NewGuid(), Guid.NewGuid(), "1bad key", "", FieldType.Text, false, false, 0)));

        Assert.Contains("FieldKey", ex.Errors.Keys);
        Assert.Contains("DefaultLabel", ex.Errors.Keys);
    }

    [Theory]
    [InlineData("#1a2B3c", true)]
    [InlineData("", true)]
    [InlineData("#FFF", false)]
    public void Formatting_colours_must_be_six_digit_hex_or_empty(string colour, bool valid)
    {
        // Only the colour argument varies: six hex digits of either case and the empty string
        // pass, while three-digit shorthand fails.
        var command = new ApplyFormattingCommand(Guid.Empty, Guid.Empty, Guid.Empty, 0, 0, 1, "x",
            true, null, null, colour, null);

        Assert.Equal(valid, new ApplyFormattingValidator().Validate(command).IsValid);
    }
}
