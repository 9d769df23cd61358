/*
 * Holds per-table input settings, native frame buffers and per-table switching limits used to pick
 * each output pixel from one of several NUC tables. Input settings stay sorted by nNucTableIndex
 * through UpdateInputParam. ChoosePixel walks between tables using the limits and a saved frame
 * that holds one plane per table. Dispose frees the native buffers through Release and then
 * disposes the recomposed info.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry;

namespace Valvobex.GALVEFEN.Formats.Utilities.IR;

public partial class CRecomposer : IDisposable
{
	/// <summary>
	/// Owns its Calibration object, which is freed by Dispose; Release does nothing.
	/// </summary>
	public class sRecInfo : IDisposable
	{
		public string strCalibrationName;

		public string strFilterName;

		public float fIntegrationTime;

		public int nNucTableIndex;

		public readonly CNUCCalibrationParam Calibration;

		public sRecInfo()
		{
			Calibration = new CNUCCalibrationParam();
		}

		public void Release()
		{
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				Calibration.Dispose();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	public class sSwitchLimits
	{
		public ushort wDLMaxLimit;

		public ushort wDLMinLimit;

		public int nNucTableDownIndex;

		public int nNucTableUpIndex;
	}

	protected List<sRecInfo> m_ListInputInfo;

	/// <summary>
	/// Native array, freed with NativeHeap.DeleteArray in Release.
	/// </summary>
	protected unsafe ushort* m_pwLut;

	/// <summary>
	/// Consecutive planes of m_dwSize pixels, one per NUC table: pixel p of table k sits at k *
	/// m_dwSize + p.
	/// </summary>
	protected unsafe ushort* m_pSavedFrame;

	/// <summary>
	/// Indexed by NUC table index.
	/// </summary>
	protected sSwitchLimits[] m_sLimits;

	protected ulong[] m_frameNumberChannel;

	protected uint m_dwSuccesiveImages;

	protected ulong m_qwLastFrameSaved;

	protected readonly sRecInfo m_RecomposedInfo;

	/// <summary>
	/// Applied as a bit mask to saved-frame values in ChoosePixel.
	/// </summary>
	protected ushort m_wMaxInputLevel;

	protected ushort m_wLinOutMax;

	protected ushort m_wLinOutMin;

	protected double m_dFlowMin;

	protected double m_dFlowMax;

	protected uint m_dwSize;

	protected int m_nSens;

	[HandleProcessCorruptedStateExceptions]
	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			try
			{
				Release();
			}
			finally
			{
				m_RecomposedInfo.Dispose();
			}
		}
	}

	/// <summary>
	/// Each pointer is set to null after freeing, so repeated calls do not free twice. ResetParam
	/// then frees the saved frame and drops the input list.
	/// </summary>
	private unsafe void Release()
	{
		if (m_pwLut != null)
		{
			NativeHeap.DeleteArray(m_pwLut);
		}
		m_pwLut = null;
		m_sLimits = null;
		m_frameNumberChannel = null;
		ResetParam();
	}

	/// <summary>
	/// Replaces an entry with the same table index, or inserts before the first larger one, which
	/// keeps the list sorted. For example, indices [0, 2] receiving 1 become [0, 1, 2]. Returns 0
	/// only for null. The list must exist, because ResetParam sets it to null.
	/// </summary>
	public int UpdateInputParam(ref sRecInfo recInf)
	{
		if (recInf == null)
		{
			return 0;
		}
		int nIndex = 0;
		while (nIndex < m_ListInputInfo.Count)
		{
			if (m_ListInputInfo[nIndex].nNucTableIndex == recInf.nNucTableIndex)
			{
				m_ListInputInfo[nIndex] = recInf;
				return 1;
			}
			if (m_ListInputInfo[nIndex].nNucTableIndex > recInf.nNucTableIndex)
			{
				m_ListInputInfo.Insert(nIndex, recInf);
				return 1;
			}
			nIndex++;
		}
		m_ListInputInfo.Add(recInf);
		return 1;
	}

	public unsafe void ResetParam()
	{
		if (m_pSavedFrame != null)
		{
			NativeHeap.DeleteArray(m_pSavedFrame);
		}
		m_pSavedFrame = null;
		if (m_ListInputInfo != null)
		{
			m_ListInputInfo.Clear();
			if (m_ListInputInfo is IDisposable disposable)
			{
				disposable.Dispose();
			}
		}
		m_ListInputInfo = null;
	}

	public unsafe int TransformFrame(uint dwSize, ushort* pwInputFrame, IntPtr psInputInfoImage, ushort* pwOutputFrame, IntPtr psOutputInfoImage, uint dwNbrFrameNeed, uint dwNoStartWithNucIndex)
	{
		return TransformFrame(dwSize, pwInputFrame, (InfoImageStruct*)psInputInfoImage, pwOutputFrame, (InfoImageStruct*)psOutputInfoImage, dwNbrFrameNeed, dwNoStartWithNucIndex);
	}

	/// <summary>
	/// Processes one frame, starting at NUC index 0.
	/// </summary>
	public unsafe int TransformFrame(uint dwSize, ushort* pwInputFrame, IntPtr psInputInfoImage, ushort* pwOutputFrame, IntPtr psOutputInfoImage)
	{
		return TransformFrame(dwSize, pwInputFrame, (InfoImageStruct*)psInputInfoImage, pwOutputFrame, (InfoImageStruct*)psOutputInfoImage, 1u, 0u);
	}

	/// <summary>
	/// Hands out the shared instance rather than a copy, so disposing it frees this object's
	/// calibration.
	/// </summary>
	public void GetRecomposedParam(ref sRecInfo recInf)
	{
		recInf = m_RecomposedInfo;
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// Returns 1 only when every field matches; floats are compared with ==, so a NaN field never
	/// matches. A null argument asserts in debug builds and returns 0.
	/// </summary>
	protected unsafe int IsCalibrationFactorEqual(CCnucFile._CNUC_CALIBRATION* pCalibFactor1, CCnucFile._CNUC_CALIBRATION* pCalibFactor2)
	{
		if (pCalibFactor2 != null && pCalibFactor1 != null)
		{
			if (pCalibFactor1->nCalibrationTypeId == pCalibFactor2->nCalibrationTypeId && pCalibFactor1->nValidDLMax == pCalibFactor2->nValidDLMax && pCalibFactor1->nValidDLMin == pCalibFactor2->nValidDLMin && pCalibFactor1->nReserved == pCalibFactor2->nReserved && pCalibFactor1->fCalibTempMax == pCalibFactor2->fCalibTempMax && pCalibFactor1->fCalibTempMin == pCalibFactor2->fCalibTempMin && pCalibFactor1->fLogIntercept == pCalibFactor2->fLogIntercept && pCalibFactor1->fLogSlope == pCalibFactor2->fLogSlope && pCalibFactor1->fStreamP2 == pCalibFactor2->fStreamP2 && pCalibFactor1->fOffsetDL == pCalibFactor2->fOffsetDL && pCalibFactor1->fOffsetIT == pCalibFactor2->fOffsetIT && pCalibFactor1->fStreamOffset == pCalibFactor2->fStreamOffset && pCalibFactor1->fTransOptics == pCalibFactor2->fTransOptics)
			{
				return 1;
			}
			return 0;
		}
		Debug.Assert(false);
		return 0;
	}

	/// <summary>
	/// A nonzero saved value at or above wDLMaxLimit recurses into the up table, and one at or
	/// below wDLMinLimit recurses into the down table. A zero saved value keeps moving in the bUp
	/// direction. For example, table 1 reads 15500 against a max of 15000, so it moves to table 2.
	/// Table 2 reads 300, at or below its min, and its down table is 1, where the walk came from.
	/// So 15500 is returned and the final index is 1. If either the limits or the saved frame is
	/// null, wLastDlValue is returned.
	/// </summary>
	protected unsafe ushort ChoosePixel(ushort wLastDlValue, uint dwPixel, ushort wNucIndexOrg, ushort wNucIndexOld, int bUp, ushort* pwFinalNucIndex)
	{
		ushort wDlValue = wLastDlValue;
		if (m_sLimits != null)
		{
			if (m_pSavedFrame != null)
			{
				sSwitchLimits sLimits = m_sLimits[wNucIndexOrg];
				if (m_pSavedFrame[m_dwSize * wNucIndexOrg + dwPixel] != 0)
				{
					*pwFinalNucIndex = wNucIndexOrg;
					wDlValue = (ushort)(m_pSavedFrame[m_dwSize * wNucIndexOrg + dwPixel] & m_wMaxInputLevel);
					if (wDlValue >= sLimits.wDLMaxLimit)
					{
						ushort wNucIndexUp = (ushort)sLimits.nNucTableUpIndex;
						if (wNucIndexOld != wNucIndexUp && wNucIndexOrg != wNucIndexUp)
						{
							wDlValue = ChoosePixel(wDlValue, dwPixel, wNucIndexUp, wNucIndexOrg, 1, pwFinalNucIndex);
						}
					}
					else if (wDlValue <= sLimits.wDLMinLimit)
					{
						ushort wNucIndexDown = (ushort)sLimits.nNucTableDownIndex;
						// Going back down to the table just left would make the walk ping-pong
						// between the two tables, so the previous value is kept instead.
						if (wNucIndexOld == wNucIndexDown)
						{
							wDlValue = wLastDlValue;
							*pwFinalNucIndex = wNucIndexDown;
						}
						else if (wNucIndexOrg != wNucIndexDown)
						{
							wDlValue = ChoosePixel(wDlValue, dwPixel, wNucIndexDown, wNucIndexOrg, 0, pwFinalNucIndex);
						}
					}
				}
				else
				{
					ushort wNucIndexNext = (ushort)((bUp != 0) ? sLimits.nNucTableUpIndex : sLimits.nNucTableDownIndex);
					if (wNucIndexOrg != wNucIndexNext && wNucIndexOld != wNucIndexNext)
					{
						wDlValue = ChoosePixel(wLastDlValue, dwPixel, wNucIndexNext, wNucIndexOrg, bUp, pwFinalNucIndex);
					}
				}
				return wDlValue;
			}
		}
		return wLastDlValue;
	}
}
