/*
 * Keeps a replica timeline's last master change sequence in a private timeline property, stored as
 * a decimal string and read back as a nullable int. Both timeline methods throw unless the
 * timeline has a private change log. For the timeline and for a batch of property updates, a null
 * sequence deletes the property rather than storing an empty value.
 */
using System;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.Timelines;
namespace ManicTime.Client.Synchronization
{
  public static class LastMasterChangeSequenceHelper
  {
    private const string LastMasterChangeSequencePropertyName = "lastMasterChangeSequence";

    public static int? GetLastMasterChangeSequence(this Timeline timeline)
    {
      if (timeline.PrivateChangeLog == null)
        throw new InvalidOperationException("Timeline must be replica.");

      var seq = timeline.Properties.GetValueOrDefault(LastMasterChangeSequencePropertyName)?.Value;
      // A missing property gives null, but a stored value that is not an integer makes int.Parse
      // throw, e.g. "12" gives 12.
      return seq != null ? int.Parse(seq) : (int?)null;
    }

    public static Timeline UpdateLastMasterChangeSequence(this Timeline timeline, int? sequence)
    {
      if (timeline.PrivateChangeLog == null)
        throw new InvalidOperationException("Timeline must be replica.");

      return sequence != null
               ? timeline.SetProperty(LastMasterChangeSequencePropertyName, sequence.ToString(), isPublic: false)
               : timeline.DeleteProperty(LastMasterChangeSequencePropertyName);
    }

    /// <summary>
    /// Has no replica check, since the property updates carry no timeline to test.
    /// </summary>
    public static TimelinePropertyUpdates UpdateLastMasterChangeSequence(this TimelinePropertyUpdates propertyUpdates, int? sequence)
    {
      return sequence != null
               ? propertyUpdates.Set(LastMasterChangeSequencePropertyName, sequence.ToString(), isPublic: false)
               : propertyUpdates.Delete(LastMasterChangeSequencePropertyName);
    }

    /// <summary>
    /// Builds the property on its own, e.g. sequence 42 gives private value "42"; there is no null
    /// case because the parameter is a plain int.
    /// </summary>
    public static TimelineProperty CreateProperty(int sequence)
    {
      return TimelineProperty.Create(LastMasterChangeSequencePropertyName, sequence.ToString(), isPublic: false);
    }
  }
}
