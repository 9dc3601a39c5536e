/*
 * Immutable subscription of a named consumer to one timeline, identified by timeline key and
 * publish key, with a position marking the last change it consumed. Each change returns a copy.
 * The extension method decides whether a stored subscription still fits the current timeline.
 */
using System;


namespace Shared.Storage.Timelines
{
  public class TimelineSubscription
  {
      public string SubscriptionKey { get; }
      public string SubscriptionName { get; }
      public string TimelineKey { get; }
      public string TimelinePublishKey { get; }
      public RandomSequence SubscriptionPosition { get; }
      public DateTime UpdatedUtcTime { get; }
      public RandomSequence Timestamp { get; }
      
      public TimelineSubscription(
          string subscriptionKey, 
          string subscriptionName, 
          string timelineKey, 
          string timelinePublishKey, 
          RandomSequence subscriptionPosition,
          DateTime updatedUtcTime, 
          RandomSequence timestamp
          ) {
      
          SubscriptionKey = subscriptionKey;
          SubscriptionName = subscriptionName;
          TimelineKey = timelineKey;
          TimelinePublishKey = timelinePublishKey;
          SubscriptionPosition = subscriptionPosition;
          UpdatedUtcTime = updatedUtcTime;
          Timestamp = timestamp;
      }

      /// <summary>
      /// Gets a fresh GUID key and the current UTC time; position and timestamp stay null until
      /// set.
      /// </summary>
      public static TimelineSubscription CreateNew(string subscriptionName, string timelineKey,
          string timelinePublishKey)
      {
          return new TimelineSubscription(Guid.NewGuid().ToString(), subscriptionName, timelineKey, timelinePublishKey,
              null, DateTime.UtcNow, null);
      }
      
      /// <summary>
      /// Only the position changes; UpdatedUtcTime and Timestamp are copied unchanged.
      /// </summary>
      public TimelineSubscription UpdateSubscriptionPosition(RandomSequence newSubscriptionPosition)
      {
          if (newSubscriptionPosition == null)
          {
              throw new ArgumentNullException();
          }
          
          return new TimelineSubscription(SubscriptionKey, SubscriptionName, TimelineKey, TimelinePublishKey,
          newSubscriptionPosition, UpdatedUtcTime, Timestamp);
      }
      
      public TimelineSubscription SetTimestamp(RandomSequence timestamp)
      {
          return new TimelineSubscription(SubscriptionKey, SubscriptionName, TimelineKey, TimelinePublishKey,
              SubscriptionPosition, UpdatedUtcTime, timestamp);
      }
  }
  
  public static class TimelineSubscriptionExtensions
  {   
      /// <summary>
      /// With no timeline the answer is false, and with no subscription it is true. A mismatched
      /// timeline key or publish key gives false, and a subscription with no position yet gives
      /// true. Otherwise the timeline's last change must equal the position or have a higher
      /// Sequence. For example, position 5 passes against last change 7 and fails against 3; a
      /// timeline with no changes fails.
      /// </summary>
      public static bool IsValidForTimeline(this TimelineSubscription timelineSubscription, Timeline timeline)
      {
          if (timeline == null)
          {
              return false;
          }

          if (timelineSubscription == null)
          {
              return true;
          }

          if (timelineSubscription.TimelineKey != timeline.TimelineKey ||
              timelineSubscription.TimelinePublishKey != timeline.PublishKey)
          {
              return false;
          }

          if (timelineSubscription.SubscriptionPosition == null)
          {
              return true;
          }

          var lastChangeId = timeline.GetLastChangeId();

          return lastChangeId != null && (lastChangeId.Equals(timelineSubscription.SubscriptionPosition)
                 || lastChangeId.Sequence > timelineSubscription.SubscriptionPosition.Sequence);
      }   

  }
}
