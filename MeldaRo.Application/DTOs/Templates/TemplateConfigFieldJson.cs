using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MeldaRo.Application.DTOs.Templates;

/// <summary>
/// Trường trong <c>manifest.json</c> (camelCase). FileKeys = <c>RelativePath</c> của file có token (ánh xạ sang ServerFileRef lúc import).
/// </summary>
public record TemplateConfigFieldJson(
    string FieldKey,
    string Label,
    string FieldType,
    bool IsRequired,
    bool IsRepeatable,
    string? HelpText,
    int SortOrder,
    List<string> FileKeys,
    /// <summary>JSON mảng <c>[{ "key","label","type" }]</c> khi <c>IsRepeatable</c>; mặc định API khi thiếu.</summary>
    [property: JsonPropertyName("repeaterColumnsJson")]
    string? RepeaterColumnsJson = null,
    /// <summary>Mỗi dòng một giá trị (sau đó hàng). Biến RepeaterRange trong Word.</summary>
    [property: JsonPropertyName("repeaterValuesPerLine")]
    bool RepeaterValuesPerLine = true);
