/*
 * Holds an update key and update data as a pair and compares instances by value, so equal pairs
 * hash alike.
 */
namespace Shared.Storage.Timelines
{
    public class DeviceUpdateState
    {
        public string UpdateKey { get; }
        public string UpdateData { get; }

        public DeviceUpdateState(string updateKey, string updateData)
        {
            UpdateKey = updateKey;
            UpdateData = updateData;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as DeviceUpdateState);
        }

        public override int GetHashCode()
        {
            // Multiplication binds tighter than XOR, so the key hash is scaled by 397 before being
            // XORed with the data hash. A null part contributes 0.
            return (UpdateKey?.GetHashCode() ?? 0) * 397 ^ (UpdateData?.GetHashCode() ?? 0);
        }

        /// <summary>
        /// Both strings are compared ordinally, with two nulls counting as equal. A null other
        /// gives false.
        /// </summary>
        protected bool Equals(DeviceUpdateState other)
        {
            return other != null && string.Equals(UpdateKey, other.UpdateKey) && string.Equals(UpdateData, other.UpdateData);
        }
    }
}
