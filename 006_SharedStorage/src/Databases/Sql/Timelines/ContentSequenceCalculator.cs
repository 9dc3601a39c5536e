/*
 * Maps 1-based sequence numbers onto blocks of contentSize sequences and finds where a block ends.
 */
namespace Shared.Storage.Databases.Sql.Timelines
{
    public class ContentSequenceCalculator
    {
        private readonly int _contentSize;

        public ContentSequenceCalculator(int contentSize)
        {
            _contentSize = contentSize;
        }

        public int GetContentIndexBySequence(int sequence)
        {
            // Size 10: sequences 1–10 give index 0, 11–20 give 1; subtracting one keeps 10 in
            // block 0.
            return (sequence - 1) / _contentSize;
        }

        public int GetLastContentSequenceFromIndex(int sequenceContentIndex)
        {
            return (sequenceContentIndex + 1) * _contentSize;
        }

        public int GetLastContentSequence(int sequence, int lastCommitedSequence)
        {
            var sequenceContentIndex = GetContentIndexBySequence(sequence);
            // Size 10, sequence 13: returns 20 if the last committed sequence is 20 or 25, but 13
            // if it is 15, whose block is still open.
            if (IsLastSequence(lastCommitedSequence) || sequenceContentIndex < GetContentIndexBySequence(lastCommitedSequence))
            {
                return GetLastContentSequenceFromIndex(sequenceContentIndex);
            }

            return sequence;
        }

        public bool IsLastSequence(int sequence)
        {
            return sequence % _contentSize == 0;
        }
    }
}
