using MeldaRo.Domain.Enums;
using System;

namespace MeldaRo.Application.DTOs.Templates;

public class TemplateDto
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public TemplateStatus Status { get; set; }
    public string StatusName { get; set; } = string.Empty;
    /// <summary>Job phân tích AI gần nhất nếu có.</summary>
    public string? AnalyzeJobId { get; set; }
    /// <summary>Thư mục chứa mẫu; null = không thuộc thư mục nào (vd. mẫu hệ thống).</summary>
    public Guid? FolderId { get; set; }
    public string? FolderName { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>Tổng dung lượng các file mẫu trên đĩa (bytes).</summary>
    public long TotalSizeBytes { get; set; }
    /// <summary>Số file mẫu đang hoạt động.</summary>
    public int FileCount { get; set; }
    /// <summary>Số hồ sơ đã tạo từ mẫu này.</summary>
    public int DocumentCount { get; set; }
}
