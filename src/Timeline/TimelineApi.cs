/*
 * Holds the timeline sample callbacks as one multicast delegate and a set of trails marked as in
 * timeline preview. SampleTimeline calls the delegate with the sampled time and does nothing when
 * no callback is registered.
 */
using System;
using System.Collections.Generic;

namespace Timeline
{
    public static class TimelineApi
    {
        static Action<float> s_sampleCallbacks;
        static readonly HashSet<MeshTrail> s_trailsInPreview = new HashSet<MeshTrail>();

        public static void AddTimelineSampleCallback(Action<float> callback)
        {
            // Adding the same callback twice makes it run twice, and each removal takes off one of
            // them.
            s_sampleCallbacks += callback;
        }

        public static void RemoveTimelineSampleCallback(Action<float> callback)
        {
            s_sampleCallbacks -= callback;
        }

        public static void SetTrailInTimelinePreview(MeshTrail trail, bool inPreview)
        {
            if (inPreview)
            {
                s_trailsInPreview.Add(trail);
            }
            else
            {
                s_trailsInPreview.Remove(trail);
            }
        }

        // The timeline samples its clips at this time.
        public static void SampleTimeline(float time)
        {
            s_sampleCallbacks?.Invoke(time);
        }
    }
}
