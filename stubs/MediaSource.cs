// Stand-in for the vendor's media source (FMMediaSourceLib.MediaSource), which can't be had here: a
// source of a given duration, in player units (one unit is one microsecond), with an optional video
// track.
using FMMediaFormatsLib;

namespace FMMediaSourceLib
{
    public class MediaSource
    {
        private const int VideoTrack = 16;

        private readonly long m_Duration;
        private readonly FormatCodecVideo m_Video;

        public MediaSource(long duration, FormatCodecVideo video = null)
        {
            m_Duration = duration;
            m_Video = video;
        }

        public long Duration
        {
            get { return m_Duration; }
        }

        /// <summary>
        /// The format of a track: the video format for the first video track, null for any other.
        /// </summary>
        public object GetTrackCodecFormat(int trackType, int index)
        {
            if (trackType == VideoTrack && index == 0)
                return m_Video;
            return null;
        }
    }
}
