namespace SoundReplacer.Logging
{
    /// <summary>
    /// Уровни лога по возрастанию важности: <see cref="ModLog"/> отбрасывает всё ниже минимального.
    /// </summary>
    public enum ModLogLevel
    {
        Debug,
        Info,
        Warn,
        Error
    }
}
