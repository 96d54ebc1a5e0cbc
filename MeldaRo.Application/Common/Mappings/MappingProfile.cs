/*
 * Sets up AutoMapper conversions from domain entities to the DTOs for templates, folders, fields,
 * files, documents, users, jobs, outputs and integration settings. Enum values become their names
 * through ToString, and collections shrink to counts, a maximum or key lists. Optional overrides
 * and related entities are folded into flat fields. Integration status only reports whether each
 * encrypted API key is present, never the key itself.
 */
using AutoMapper;
using MeldaRo.Application.DTOs.Documents;
using MeldaRo.Application.DTOs.Integrations;
using MeldaRo.Application.DTOs.Jobs;
using MeldaRo.Application.DTOs.Templates;
using MeldaRo.Application.DTOs.Users;
using MeldaRo.Domain.Entities;

namespace MeldaRo.Application.Common.Mappings;

/// <summary>
/// Deriving from AutoMapper's Profile lets a mapper configuration pick up the maps declared in the
/// constructor.
/// </summary>
public class MappingProfile : Profile
{
    public MappingProfile()
    {
        // --- Template mappings ---
        CreateMap<TemplatePackage, TemplateDto>()
            .ForMember(d => d.StatusName, o => o.MapFrom(s => s.Status.ToString()))
            .ForMember(d => d.FolderName, o => o.MapFrom(s => s.Folder != null ? s.Folder.Name : null))
            .ForMember(d => d.DocumentCount, o => o.MapFrom(s => s.DocumentPackages.Count));

        // TemplateFolderDto is built through its constructor, with each argument supplied by
        // parameter name, so these strings must match the constructor's parameter names.
        // TemplateCount is also set as a member, so a folder with 3 templates yields 3 either way.
        CreateMap<TemplateFolder, TemplateFolderDto>()
            .ForCtorParam("Id", o => o.MapFrom(s => s.Id))
            .ForCtorParam("Name", o => o.MapFrom(s => s.Name))
            .ForCtorParam("SortOrder", o => o.MapFrom(s => s.SortOrder))
            .ForCtorParam("TemplateCount", o => o.MapFrom(s => s.Templates.Count))
            .ForCtorParam("CreatedAt", o => o.MapFrom(s => s.CreatedAt))
            .ForCtorParam("ParentId", o => o.MapFrom(s => s.ParentId))
            .ForMember(d => d.TemplateCount, o => o.MapFrom(s => s.Templates.Count));

        // Each override value wins only when Override exists and that particular value is set. For
        // example, an override with CustomLabel "Client name" and no CustomType shows that label
        // but keeps the field's own FieldType. FieldTypeName repeats the same choice, so it names
        // the type placed in FieldType.
        CreateMap<TemplateField, TemplateFieldDto>()
            .ForMember(d => d.DefaultLabel, o => o.MapFrom(s =>
                s.Override != null && s.Override.CustomLabel != null ? s.Override.CustomLabel : s.DefaultLabel))
            .ForMember(d => d.FieldType, o => o.MapFrom(s =>
                s.Override != null && s.Override.CustomType.HasValue ? s.Override.CustomType.Value : s.FieldType))
            .ForMember(d => d.FieldTypeName, o => o.MapFrom(s =>
                (s.Override != null && s.Override.CustomType.HasValue ? s.Override.CustomType.Value : s.FieldType).ToString()))
            .ForMember(d => d.IsRequired, o => o.MapFrom(s =>
                s.Override != null && s.Override.IsRequired.HasValue ? s.Override.IsRequired.Value : s.IsRequired))
            .ForMember(d => d.SortOrder, o => o.MapFrom(s =>
                s.Override != null && s.Override.SortOrder.HasValue ? s.Override.SortOrder.Value : s.SortOrder));

        // FieldKeys holds the keys of fields linked to this file in FileFields order, leaving out
        // archived fields.
        CreateMap<TemplateFile, TemplateFileDto>()
            .ForMember(d => d.FieldKeys, o => o.MapFrom(s =>
                s.FileFields.Where(ff => !ff.TemplateField.IsArchived).Select(ff => ff.TemplateField.FieldKey).ToList()));

        // --- Document mappings ---
        CreateMap<DocumentPackage, DocumentDto>()
            .ForMember(d => d.StatusName, o => o.MapFrom(s => s.Status.ToString()))
            .ForMember(d => d.FieldValues, o => o.MapFrom(s => s.FieldValues))
            .ForMember(d => d.LatestExportVersion, o => o.MapFrom(s =>
                s.Outputs.Any() ? s.Outputs.Max(o => o.ExportVersion) : (int?)null));

        // A missing TemplateField gives empty strings rather than null. DefaultLabel here is the
        // field's own label, without the override used in the TemplateFieldDto map.
        CreateMap<DocumentFieldValue, DocumentFieldValueDto>()
            .ForMember(d => d.FieldKey, o => o.MapFrom(s =>
                s.TemplateField != null ? s.TemplateField.FieldKey : string.Empty))
            .ForMember(d => d.DefaultLabel, o => o.MapFrom(s =>
                s.TemplateField != null ? s.TemplateField.DefaultLabel : string.Empty));

        // --- User mappings ---
        CreateMap<User, UserDto>()
            .ForMember(d => d.RoleName, o => o.MapFrom(s => s.Role.ToString()));

        // --- Job mappings ---
        CreateMap<Job, JobDto>()
            .ForMember(d => d.JobType, o => o.MapFrom(s => s.JobType.ToString()))
            .ForMember(d => d.Status, o => o.MapFrom(s => s.Status.ToString()));

        // No custom rules apply here, so members are filled by matching names only.
        CreateMap<DocumentOutput, DocumentOutputDto>();

        // --- Integration mappings ---
        CreateMap<UserIntegration, IntegrationStatusDto>()
            .ForMember(d => d.HasGeminiKey, o => o.MapFrom(s => s.GeminiApiKeyEnc != null))
            .ForMember(d => d.HasOpenAiKey, o => o.MapFrom(s => s.OpenAiApiKeyEnc != null))
            .ForMember(d => d.HasClaudeKey, o => o.MapFrom(s => s.ClaudeApiKeyEnc != null))
            .ForMember(d => d.PreferredAiProvider, o => o.MapFrom(s => s.PreferredAiProvider))
            .ForMember(d => d.PreferredAiModel, o => o.MapFrom(s => s.PreferredAiModel));
    }
}
