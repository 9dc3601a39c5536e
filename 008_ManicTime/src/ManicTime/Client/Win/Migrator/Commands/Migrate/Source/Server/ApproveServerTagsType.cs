namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Server
{
    /// <summary>
    /// How tags coming from a server are taken over.
    /// </summary>
    public enum ApproveServerTagsType
    {
        Unknown,
        DoNotUpdate,
        UpdateAutomatically
    }
}
