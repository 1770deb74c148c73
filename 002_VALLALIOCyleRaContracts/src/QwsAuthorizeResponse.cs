using System;

namespace VALLALIO.CyleRa.Contracts;

/// <summary>
/// Ответ на авторизацию. Содержит срок жизни handle
/// и метаданные роли пользователя.
/// </summary>
/// <param name="Allowed">Флаг успешной авторизации.</param>
/// <param name="TenantId">Идентификатор тенанта.</param>
/// <param name="ObjectId">Идентификатор объекта (objectId).</param>
/// <param name="PermissionModule">Модуль, для которого предоставляется доступ.</param>
/// <param name="Role">Роль пользователя.</param>
/// <param name="PermissionRevision">Номер ревизии permissions.</param>
/// <param name="CheckedAtUtc">UTC-время последней проверки.</param>
/// <param name="RevalidateByUtc">Время, после которого нужна перепроверка.</param>
/// <param name="HandleExpiresAtUtc">Крайнее время жизни handle.</param>
public sealed record QwsAuthorizeResponse(
    bool Allowed,
    string TenantId,
    string ObjectId,
    string PermissionModule,
    string Role,
    long PermissionRevision,
    DateTime CheckedAtUtc,
    DateTime RevalidateByUtc,
    DateTime HandleExpiresAtUtc);
