namespace BelneDor.Services.Beshkan;

/// <summary>
/// Текущий JSON-формат message-mode пайпа брокера.
/// </summary>
/// <param name="Schema">Версия протокола.</param>
/// <param name="Id">Идентификатор сессии.</param>
/// <param name="ParentPid">Process ID родительского UI-процесса.</param>
/// <param name="ParentStartTicks">Время старта родительского UI-процесса.</param>
/// <param name="Configuration">JSON-конфигурация sing-box.</param>
/// <param name="ExecutablePaths">Пути к исполняемым файлам процессов.</param>
/// <param name="ExpiresAt">Срок действия запроса.</param>
/// <param name="LimitBytes">Лимит трафика.</param>
/// <param name="AllowUnencryptedVless">Разрешены ли незащищённые VLESS-соединения.</param>
internal sealed record BeshkanBrokerRequest(
    int Schema,
    Guid Id,
    int ParentPid,
    long ParentStartTicks,
    string Configuration,
    string[] ExecutablePaths,
    DateTimeOffset ExpiresAt,
    long LimitBytes,
    bool AllowUnencryptedVless = false);

/// <summary>
/// Heartbeat-сообщение для продления работы брокера.
/// </summary>
/// <param name="Id">Идентификатор сессии.</param>
/// <param name="HeartbeatAt">Время heartbeat.</param>
/// <param name="ExpiresAt">Время истечения.</param>
/// <param name="LimitBytes">Лимит трафика.</param>
/// <param name="Stop">Запрос на остановку.</param>
/// <param name="SelectionRevision">Ревизия выбора сервера.</param>
/// <param name="ExecutablePaths">Пути к исполняемым файлам процессов.</param>
internal sealed record BeshkanBrokerLease(
    Guid Id,
    DateTimeOffset HeartbeatAt,
    DateTimeOffset ExpiresAt,
    long LimitBytes,
    bool Stop,
    int SelectionRevision = 1,
    string[]? ExecutablePaths = null);

/// <summary>
/// Статус сессии брокера.
/// </summary>
/// <param name="Id">Идентификатор сессии.</param>
/// <param name="State">Состояние.</param>
/// <param name="Code">Код ошибки.</param>
/// <param name="UploadedBytes">Отправлено байт.</param>
/// <param name="DownloadedBytes">Получено байт.</param>
/// <param name="UpdatedAt">Время последнего обновления.</param>
/// <param name="SelectionRevision">Ревизия выбора сервера.</param>
internal sealed record BeshkanBrokerStatus(
    Guid Id,
    string State,
    string Code,
    long UploadedBytes,
    long DownloadedBytes,
    DateTimeOffset UpdatedAt,
    int SelectionRevision = 1);
