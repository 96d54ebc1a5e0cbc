/*
 * Validates the normalization command: it needs at least one mapping, and each mapping must have
 * text, a letter-led alphanumeric code and one of eight field types, with codes unique regardless
 * of case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FluentValidation;

namespace MeldaRo.Application.Features.Templates.Commands.ApplyNormalization
{
    public class ApplyNormalizationValidator : AbstractValidator<ApplyNormalizationCommand>
    {
        /// <summary>
        /// The comparison ignores case, matching the lowercasing in the handler's ParseFieldType,
        /// so "Date" passes.
        /// </summary>
        private static readonly HashSet<string> ValidFieldTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            "text", "number", "date", "checkbox", "email", "phone", "textarea", "select"
        };

        public ApplyNormalizationValidator()
        {
            RuleFor(x => x.Mappings)
                .NotEmpty().WithMessage("At least one mapping is required.");

            RuleForEach(x => x.Mappings).ChildRules(mapping =>
            {
                mapping.RuleFor(m => m.OriginalText)
                    .NotEmpty().WithMessage("OriginalText is required.");

                // Underscores and spaces are rejected here, so normalizing a mapping code only
                // lowercases it; stripping them matters only for keys of fields that already
                // exist.
                mapping.RuleFor(m => m.FieldCode)
                    .NotEmpty().WithMessage("FieldCode is required.")
                    .Matches("^[a-zA-Z][a-zA-Z0-9]*$")
                    .WithMessage("FieldCode must start with a letter and contain only letters and digits (camelCase, no underscores).");

                mapping.RuleFor(m => m.FieldType)
                    .Must(ft => ValidFieldTypes.Contains(ft))
                    .WithMessage("FieldType must be one of: text, number, date, checkbox, email, phone, textarea, select.");
            });

            RuleFor(x => x.Mappings)
                .Must(mappings =>
                {
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // HashSet.Add returns false on a repeat and All stops there, so "clientName"
                    // and "ClientName" together fail; this also keeps every normalized mapping
                    // code distinct.
                    return mappings.All(m => seen.Add(m.FieldCode));
                })
                .WithMessage("FieldCode values must be unique (case-insensitive).");
        }
    }
}
