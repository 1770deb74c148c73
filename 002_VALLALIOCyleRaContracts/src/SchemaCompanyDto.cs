using System;

namespace VALLALIO.CyleRa.Contracts;

/// <summary>
/// DTO схемной компании.
/// </summary>
/// <param name="Id">GUID компании.</param>
/// <param name="Name">Название компании.</param>
/// <param name="DisplayOrder">Порядок сортировки.</param>
/// <param name="Version">Версия записи.</param>
/// <param name="IsActive">Активна ли компания.</param>
/// <param name="IsArchived">Архивирована ли компания.</param>
/// <param name="DisplayNameRu">Отображаемое имя на русском.</param>
/// <param name="DisplayNameEn">Отображаемое имя на английском.</param>
public sealed record SchemaCompanyDto(
    Guid Id,
    string Name,
    int DisplayOrder,
    long Version,
    bool IsActive,
    bool IsArchived,
    string? DisplayNameRu = null,
    string? DisplayNameEn = null);
