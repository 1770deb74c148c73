using System;

namespace VALLALIO.CyleRa.Contracts;

/// <summary>
/// DTO схемного банка.
/// </summary>
/// <param name="Id">GUID банка.</param>
/// <param name="Name">Название банка.</param>
/// <param name="DisplayOrder">Порядок сортировки.</param>
/// <param name="Version">Версия записи.</param>
/// <param name="IsActive">Активен ли банк.</param>
/// <param name="IsArchived">Архивирован ли банк.</param>
/// <param name="DisplayNameRu">Отображаемое имя на русском.</param>
/// <param name="DisplayNameEn">Отображаемое имя на английском.</param>
public sealed record SchemaBankDto(
    Guid Id,
    string Name,
    int DisplayOrder,
    long Version,
    bool IsActive,
    bool IsArchived,
    string? DisplayNameRu = null,
    string? DisplayNameEn = null);
