namespace SoundReplacer.Audio
{
    /// <summary>
    /// Способ перехвата воспроизведения звуков игры: ставит перехват для менеджера подмен и снимает его.
    /// </summary>
    public interface ISoundBackend
    {
        string Name { get; }

        /// <summary>True, когда перехват работает.</summary>
        bool Install(SoundReplacementManager manager);

        void Uninstall();
    }
}
