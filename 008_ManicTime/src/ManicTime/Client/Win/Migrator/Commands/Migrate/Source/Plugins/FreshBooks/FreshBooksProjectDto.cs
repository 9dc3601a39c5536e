/*
 * Serializable pair of a FreshBooks project's numeric Id and its display name.
 */
using System;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.FreshBooks
{
    [Serializable]
    public class FreshBooksProjectDto
    {
        public int Id { get; set; }
        public string ProjectName { get; set; }
    }
}
