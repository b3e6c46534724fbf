/*
 * Holds one reference to another Grimace, given at construction; null is accepted.
 */
namespace CALTADEX.Port.D {
	internal class Grimace {
		private Grimace p_grimace;

		public Grimace(Grimace p_grimace) {
			this.p_grimace = p_grimace;
		}
	}
}
