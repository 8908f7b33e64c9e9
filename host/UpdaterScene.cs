namespace DuelDesChateaux.Host
{
    /// <summary>Placeholder so host compiles; its owner replaces it.</summary>
    public static class UpdaterScene
    {
        public static void Build(string[] args) { }
    }
}
