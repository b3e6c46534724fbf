/*
 * A horizontal run of pixels in row y, covering x from the start point to start plus length minus
 * one.
 */
namespace CALTADEX.Port.ColonyCounting;
public class CChord {
    public CPoint m_StartPoint;
    public int m_ChordLength; // Length of chord in pixels.

    public CChord() {
        m_StartPoint = CPoint.pt(0, 0);
        m_ChordLength = 0;
    }

    public CChord(CChord pChord) {
        m_StartPoint = pChord.m_StartPoint;
        m_ChordLength = pChord.m_ChordLength;
    }
}
