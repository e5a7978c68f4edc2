// Stand-in for the camera recorder's SDK (a network video recorder reached through the vendor's
// native library, which is not here). Only the members the video screens call; each prints the
// request as a DEVICE line and the recorder answers as one with no cameras attached would.
using System;
using System.Collections.Generic;
using Htmlayout;

namespace RaldeRix.Control
{
    public class HikvisionVideo
    {
        /// <summary>Where the requests are printed; the host points it at its output.</summary>
        public static Action<string> Log = Console.WriteLine;

        readonly int serverId;

        public HikvisionVideo(Window owner, int serverId)
        {
            this.serverId = serverId;
            Note("Login");
        }

        void Note(string what)
        {
            Log("DEVICE HikvisionVideo " + serverId + " " + what);
        }

        /// <summary>The recorder's channels (channel_id); none on the stand-in.</summary>
        public List<Dictionary<string, object>> GetChannel()
        {
            Note("GetChannel");
            return new List<Dictionary<string, object>>();
        }

        public void Preview(Element previewElement, int channelId)
        {
            Note("Preview " + channelId);
        }

        public void StopPreview()
        {
            Note("StopPreview");
        }

        public void Playback(string startTime, string stopTime, Element play, int channelId)
        {
            Note("Playback " + channelId + " " + startTime + " " + stopTime);
        }

        public void StopPlayback()
        {
            Note("StopPlayback");
        }

        /// <summary>Fetches a recording to filePath; progress goes from 0 to 100 as it arrives. The
        /// stand-in's recorder holds no recordings: it fails.</summary>
        public void Download(string startTime, string stopTime, string filePath, int channelId, Action<int> progress)
        {
            Note("Download " + channelId + " " + startTime + " " + stopTime + " " + filePath);
            throw new InvalidOperationException("no recording on channel " + channelId);
        }
    }
}
