using System.Runtime.InteropServices;

namespace Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry;

public class CCnucFile
{
	/// <summary>
	/// One NUC table's calibration record: 52 bytes, 13 four-byte fields. The leading int is
	/// compared on its own by CRecomposer.IsCalibrationFactorEqual.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 52)]
	public struct _CNUC_CALIBRATION
	{
		public int nReserved;

		public int nCalibrationTypeId;

		public int nValidDLMax;

		public int nValidDLMin;

		public float fCalibTempMax;

		public float fCalibTempMin;

		public float fLogIntercept;

		public float fLogSlope;

		public float fStreamP2;

		public float fOffsetDL;

		public float fOffsetIT;

		public float fStreamOffset;

		public float fTransOptics;
	}
}
