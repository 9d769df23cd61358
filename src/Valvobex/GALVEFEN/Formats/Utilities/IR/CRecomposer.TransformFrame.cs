using System;
using System.Collections.Generic;
using Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry;

namespace Valvobex.GALVEFEN.Formats.Utilities.IR;

public partial class CRecomposer
{
	/// <summary>
	/// wMaxInputLevel masks the input levels; the output is a linear scale from wLinOutMin to
	/// wLinOutMax.
	/// </summary>
	public CRecomposer(ushort wMaxInputLevel, ushort wLinOutMin, ushort wLinOutMax)
	{
		m_wMaxInputLevel = wMaxInputLevel;
		m_wLinOutMin = wLinOutMin;
		m_wLinOutMax = wLinOutMax;
		m_ListInputInfo = new List<sRecInfo>();
		m_RecomposedInfo = new sRecInfo();
	}

	/// <summary>
	/// Saves the input frame in the plane of its NUC table. Once dwNbrFrameNeed successive frames
	/// are in, composes the output frame, each pixel from the table ChoosePixel picks starting at
	/// dwNoStartWithNucIndex, and returns 1; before that it returns 0 and leaves the output alone.
	/// </summary>
	public unsafe int TransformFrame(uint dwSize, ushort* pwInputFrame, InfoImageStruct* psInputInfoImage, ushort* pwOutputFrame, InfoImageStruct* psOutputInfoImage, uint dwNbrFrameNeed, uint dwNoStartWithNucIndex)
	{
		int nNucIndex = psInputInfoImage->nNucTableIndex;
		uint dwNbrLevel = (uint)m_wMaxInputLevel + 1u;

		// Set-up from the registered inputs: the switching limits, the saved planes and the LUT that
		// turns each table's levels into flow on the output scale, all indexed by NUC table index.
		if (m_sLimits == null || dwSize != m_dwSize)
		{
			int nNbrTable = m_ListInputInfo.Count == 0 ? 0 : m_ListInputInfo[m_ListInputInfo.Count - 1].nNucTableIndex + 1;
			sRecInfo sFirst;
			double dScale;

			if (m_pwLut != null)
			{
				NativeHeap.DeleteArray(m_pwLut);
			}
			if (m_pSavedFrame != null)
			{
				NativeHeap.DeleteArray(m_pSavedFrame);
			}
			m_sLimits = new sSwitchLimits[nNbrTable];
			for (int nTable = 0; nTable < nNbrTable; nTable++)
			{
				// A table that no input registers switches to nothing.
				m_sLimits[nTable] = new sSwitchLimits();
				m_sLimits[nTable].nNucTableUpIndex = nTable;
				m_sLimits[nTable].nNucTableDownIndex = nTable;
			}
			m_dFlowMin = double.MaxValue;
			m_dFlowMax = double.MinValue;
			foreach (sRecInfo sInfo in m_ListInputInfo)
			{
				sSwitchLimits sLimits = m_sLimits[sInfo.nNucTableIndex];
				float fUpTime = float.MinValue;
				float fDownTime = float.MaxValue;
				sLimits.wDLMaxLimit = (ushort)sInfo.Calibration.ValidDlMax;
				sLimits.wDLMinLimit = (ushort)sInfo.Calibration.ValidDlMin;
				// Up is the table with the next shorter integration time, Down the one with the next longer.
				foreach (sRecInfo sOther in m_ListInputInfo)
				{
					if (sOther.fIntegrationTime < sInfo.fIntegrationTime && sOther.fIntegrationTime > fUpTime)
					{
						fUpTime = sOther.fIntegrationTime;
						sLimits.nNucTableUpIndex = sOther.nNucTableIndex;
					}
					if (sOther.fIntegrationTime > sInfo.fIntegrationTime && sOther.fIntegrationTime < fDownTime)
					{
						fDownTime = sOther.fIntegrationTime;
						sLimits.nNucTableDownIndex = sOther.nNucTableIndex;
					}
				}
				// The flow is linear in the level, so its extremes lie at the ends of the valid levels.
				foreach (double dDlValue in new double[] { sInfo.Calibration.ValidDlMin, sInfo.Calibration.ValidDlMax })
				{
					m_dFlowMin = Math.Min(m_dFlowMin, Flow(sInfo, dDlValue));
					m_dFlowMax = Math.Max(m_dFlowMax, Flow(sInfo, dDlValue));
				}
			}
			m_pSavedFrame = (ushort*)NativeHeap.NewArray((uint)nNbrTable * dwSize * 2u);
			m_frameNumberChannel = new ulong[nNbrTable];
			m_pwLut = (ushort*)NativeHeap.NewArray((uint)nNbrTable * dwNbrLevel * 2u);
			// Output levels per unit of flow.
			dScale = (m_wLinOutMax - m_wLinOutMin) / (m_dFlowMax - m_dFlowMin);
			foreach (sRecInfo sInfo in m_ListInputInfo)
			{
				for (uint dwLevel = 0; dwLevel < dwNbrLevel; dwLevel++)
				{
					double dOut = m_wLinOutMin + (Flow(sInfo, dwLevel) - m_dFlowMin) * dScale;
					m_pwLut[(uint)sInfo.nNucTableIndex * dwNbrLevel + dwLevel] = (ushort)Math.Round(Math.Clamp(dOut, m_wLinOutMin, m_wLinOutMax));
				}
			}
			m_dwSize = dwSize;
			if (m_ListInputInfo.Count != 0)
			{
				// The output in the same terms: flow = (level - OffsetDl) / (fIntegrationTime - OffsetIt).
				sFirst = m_ListInputInfo[0];
				m_RecomposedInfo.strCalibrationName = sFirst.strCalibrationName;
				m_RecomposedInfo.strFilterName = sFirst.strFilterName;
				m_RecomposedInfo.nNucTableIndex = sFirst.nNucTableIndex;
				m_RecomposedInfo.fIntegrationTime = (float)dScale;
				m_RecomposedInfo.Calibration.OffsetIt = 0f;
				m_RecomposedInfo.Calibration.OffsetDl = (float)(m_wLinOutMin - m_dFlowMin * dScale);
				m_RecomposedInfo.Calibration.ValidDlMin = m_wLinOutMin;
				m_RecomposedInfo.Calibration.ValidDlMax = m_wLinOutMax;
				m_RecomposedInfo.Calibration.CalibrationTypeId = sFirst.Calibration.CalibrationTypeId;
				m_RecomposedInfo.Calibration.LogIntercept = sFirst.Calibration.LogIntercept;
				m_RecomposedInfo.Calibration.LogSlope = sFirst.Calibration.LogSlope;
				m_RecomposedInfo.Calibration.StreamOffset = sFirst.Calibration.StreamOffset;
				m_RecomposedInfo.Calibration.StreamP2 = sFirst.Calibration.StreamP2;
				m_RecomposedInfo.Calibration.TransOpt = sFirst.Calibration.TransOpt;
				m_RecomposedInfo.Calibration.CalibTempMin = sFirst.Calibration.CalibTempMin;
				m_RecomposedInfo.Calibration.CalibTempMax = sFirst.Calibration.CalibTempMax;
			}
		}
		if ((uint)nNucIndex >= (uint)m_sLimits.Length || dwNoStartWithNucIndex >= (uint)m_sLimits.Length)
		{
			return 0;
		}
		Buffer.MemoryCopy(pwInputFrame, m_pSavedFrame + (uint)nNucIndex * dwSize, dwSize * 2u, dwSize * 2u);
		m_frameNumberChannel[nNucIndex] = psInputInfoImage->qwFrameNumber;
		if (psInputInfoImage->qwFrameNumber == m_qwLastFrameSaved + 1)
		{
			m_dwSuccesiveImages++;
		}
		else
		{
			m_dwSuccesiveImages = 1;
		}
		m_qwLastFrameSaved = psInputInfoImage->qwFrameNumber;
		if (m_dwSuccesiveImages < dwNbrFrameNeed)
		{
			return 0;
		}
		for (uint dwPixel = 0; dwPixel < dwSize; dwPixel++)
		{
			ushort wFinalNucIndex = (ushort)dwNoStartWithNucIndex;
			// 0xFFFF as the previous table: the walk has come from no table yet.
			ushort wLevel = ChoosePixel(0, dwPixel, (ushort)dwNoStartWithNucIndex, 0xFFFF, 1, &wFinalNucIndex);
			pwOutputFrame[dwPixel] = m_pwLut[wFinalNucIndex * dwNbrLevel + wLevel];
		}
		psOutputInfoImage->qwFrameNumber = psInputInfoImage->qwFrameNumber;
		psOutputInfoImage->nNucTableIndex = m_RecomposedInfo.nNucTableIndex;
		return 1;

		// Flow of a level in a table.
		static double Flow(sRecInfo sInfo, double dDlValue)
		{
			return (dDlValue - sInfo.Calibration.OffsetDl) / (sInfo.fIntegrationTime - sInfo.Calibration.OffsetIt);
		}
	}
}
