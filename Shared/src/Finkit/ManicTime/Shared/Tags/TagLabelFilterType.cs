namespace Finkit.ManicTime.Shared.Tags
{
    public enum TagLabelFilterType
    {
        ShouldContainAny,
        ShouldContainOnly,
        ShouldNotContain
    }
}
