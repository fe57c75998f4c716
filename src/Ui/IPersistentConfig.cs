namespace Telletra.Ui
{
    /// <summary>
    /// Settings that are read from the plug-in settings when created and written back by Save.
    /// </summary>
    public interface IPersistentConfig
    {
        void Save();
    }
}
