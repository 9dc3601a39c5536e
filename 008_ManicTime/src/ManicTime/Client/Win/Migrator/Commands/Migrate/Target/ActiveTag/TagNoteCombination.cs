/*
 * Pairs a tag set with notes; the tags array is kept by reference, so later changes to it show
 * through Tags.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag
{
    public class TagNoteCombination
    {
        private readonly string[] _tags;
        private readonly string _notes;

        public string[] Tags { get { return _tags; } }
        public string Notes { get { return _notes; } }

        public TagNoteCombination(string[] tags, string notes)
        {
            _tags = tags;
            _notes = notes;
        }
    }

}
