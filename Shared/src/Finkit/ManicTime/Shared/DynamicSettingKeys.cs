namespace Finkit.ManicTime.Shared
{
    /// <summary>
    /// Names of dynamic settings that several parts read and write.
    /// </summary>
    public static class DynamicSettingKeys
    {
        public const string TagSource_Migration_AssignedByUserVersion = nameof(TagSource_Migration_AssignedByUserVersion);
        public const string TagSource_Migration_AssignedByAutomationVersion = nameof(TagSource_Migration_AssignedByAutomationVersion);
    }
}
