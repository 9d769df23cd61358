namespace Valvobex.GALVEFEN.Formats.Utilities.IR;

/// <summary>
/// The information that goes with one frame: its number and the NUC table it was taken with.
/// </summary>
public struct InfoImageStruct
{
	public ulong qwFrameNumber;

	public int nNucTableIndex;
}
