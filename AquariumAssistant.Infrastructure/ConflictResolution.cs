namespace AquariumAssistant.Infrastructure
{
    /// <summary>
    /// Стратегии разрешения конфликтов
    /// </summary>
    public enum ConflictResolution
    {
        /// <summary>
        /// The names match SQLite's ON CONFLICT clauses ROLLBACK, ABORT, FAIL, IGNORE and REPLACE;
        /// None adds no clause.
        /// </summary>
        None,       // Стандартное поведение - ошибка
        Rollback,   // Откатить транзакцию
        Abort,      // Прервать текущую операцию
        Fail,       // Пометить операцию как неудачную
        Ignore,     // Игнорировать и продолжить
        Replace     // Заменить существующую запись
    }
}
