/*
 * Holds one calibration point: an input and output value, an outlier flag and a position, all zero
 * or false until the setters change them.
 */
namespace CALTADEX.Port.D;

internal class CalibPt {
	private float   input;
	private float   output;
	private bool    outlier;
	private CPoint  position;

	public CalibPt() {
		position = CPoint.pt(0, 0); input = output = 0; outlier = false;
	}

	public float GetInput() { return input; }
	public void SetInput(float new_input) { input = new_input; }
	public float GetOutput() { return output; }
	public void SetOutput(float new_output) { output = new_output; }
	public bool GetOutlier() { return outlier; }
	public void SetOutlier(bool new_outlier) { outlier = new_outlier; }
	public CPoint GetPosition() { return position; }
	public void SetPosition(CPoint new_pos) { position = new_pos; }
}
