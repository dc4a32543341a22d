// Stand-in for the vendor's video format type (FMMediaFormatsLib.FormatCodecVideo), which can't be
// had here: it carries the frame rate that PlayerLib.Player reads.
namespace FMMediaFormatsLib
{
    public class FormatCodecVideo
    {
        private readonly double m_FrameRate;

        public FormatCodecVideo(double frameRate)
        {
            m_FrameRate = frameRate;
        }

        public double FrameRate
        {
            get { return m_FrameRate; }
        }
    }
}
