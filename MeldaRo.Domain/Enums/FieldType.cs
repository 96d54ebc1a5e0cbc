/*
 * Lists the kinds of field input, from plain Text through Repeater; Text is the default.
 */
namespace MeldaRo.Domain.Enums;

public enum FieldType
{
    Text,
    Textarea,
    Number,
    Date,
    Select,
    Boolean,
    Currency,
    Repeater
}
