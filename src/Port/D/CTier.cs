/*
 * Collects the CRfLine objects from a source list that pass InsideTierRect for the given
 * rectangle, keeping source order, and walks them with one stored cursor: call StartLoop, then
 * GetNext while IsLoopDone is false.
 */
using System;

namespace CALTADEX.Port.D {
	class CTier {
		protected POSITION<CRfLine> current_pos;
		protected CTypedPtrList<CRfLine> tier_rf_lines = new CTypedPtrList<CRfLine>();

		public CTier()
		{

		}

		public CTier(CTypedPtrList<CRfLine> pRfLines, CRect TierRect)
		{
			POSITION<CRfLine> pos;
			CRfLine pLineTemp;

			pos = pRfLines.GetHeadPosition();
			while (pos != null) {
				pLineTemp = pRfLines.GetNext(ref pos);

				if (pLineTemp.InsideTierRect(TierRect)) {
					tier_rf_lines.AddTail(pLineTemp);
				}
			}

			// The cursor starts unset, so IsLoopDone reports true until StartLoop is called.
			current_pos = null;
		}

		public void StartLoop()
		{
			current_pos = tier_rf_lines.GetHeadPosition();
		}

		public Boolean IsLoopDone()
		{
			Boolean IsDone = false;

			if (current_pos == null) {
				IsDone = true;
			}

			return IsDone;
		}

		public CRfLine GetNext()
		{
			return tier_rf_lines.GetNext(ref current_pos);
		}

		public CRfLine GetPrev()
		{
			return tier_rf_lines.GetPrev(ref current_pos);
		}

		public int GetCount()
		{
			return tier_rf_lines.GetCount();
		}

		/// <summary>
		/// Returns null for an empty tier instead of calling GetHead.
		/// </summary>
		public CRfLine GetFirst()
		{
			if (GetCount() > 0) {
				return tier_rf_lines.GetHead();
			}

			return null;
		}

		public CRfLine GetLast()
		{
			if (GetCount() > 0) {
				return tier_rf_lines.GetTail();
			}

			return null;
		}

	}
}
