/*
 * Registers two inputs whose integration times differ by four, then checks the composed levels,
 * the wait for successive frames and the order the inputs are kept in. Inputs are registered
 * before the first TransformFrame because its set-up sizes the tables from the inputs present at
 * that moment. Output puts both tables' flows on the constructor's 0 to 10000 scale.
 */
using System;
using System.Collections.Generic;
using Valvobex.GALVEFEN.Formats.Utilities.IR;
using Xunit;

public class CRecomposerTests
{
	private class Recomposer : CRecomposer
	{
		public Recomposer() : base(0x3FFF, 0, 10000)
		{
		}

		public List<sRecInfo> Inputs => m_ListInputInfo;
	}

	/// <summary>
	/// Every input is valid from level 100 to 3000 and leaves OffsetIt at 0, so its flow is (level
	/// - offsetDl) / integrationTime.
	/// </summary>
	private static CRecomposer.sRecInfo Input(int index, float integrationTime, float offsetDl, string name = null)
	{
		CRecomposer.sRecInfo info = new CRecomposer.sRecInfo { nNucTableIndex = index, fIntegrationTime = integrationTime, strCalibrationName = name };
		info.Calibration.ValidDlMin = 100;
		info.Calibration.ValidDlMax = 3000;
		info.Calibration.OffsetDl = offsetDl;
		return info;
	}

	// Flow of a level: (DL - OffsetDl) / integration time. Over both tables' valid levels it runs
	// from 25 (level 100 in the long table) to 2950 (level 3000 in the short one).
	private static ushort Output(double flow) => (ushort)Math.Round((flow - 25) * 10000 / 2925);

	/// <summary>
	/// Runs one TransformFrame on a managed frame, always starting the walk at table 0.
	/// </summary>
	private static unsafe int Transform(CRecomposer recomposer, ushort[] frame, int table, ulong number, ushort[] output, ref InfoImageStruct outInfo, uint framesNeeded)
	{
		InfoImageStruct inInfo = new InfoImageStruct { qwFrameNumber = number, nNucTableIndex = table };
		fixed (ushort* input = frame, result = output)
		fixed (InfoImageStruct* outPointer = &outInfo)
		{
			return recomposer.TransformFrame((uint)frame.Length, input, (IntPtr)(&inInfo), result, (IntPtr)outPointer, framesNeeded, 0);
		}
	}

	[Fact]
	public void RecomposesTwoTablesOnOneLinearScale()
	{
		CRecomposer recomposer = new CRecomposer(0x3FFF, 0, 10000);
		CRecomposer.sRecInfo longTable = Input(0, 4, 0, "long");
		CRecomposer.sRecInfo shortTable = Input(1, 1, 50);
		recomposer.UpdateInputParam(ref longTable);
		recomposer.UpdateInputParam(ref shortTable);
		ushort[] output = new ushort[3];
		InfoImageStruct outInfo = new InfoImageStruct();

		// Pixels: dim in the long table, saturated in it, and without data in it.
		Assert.Equal(0, Transform(recomposer, new ushort[] { 2000, 3500, 0 }, 0, 1, output, ref outInfo, 2));
		Assert.Equal(new ushort[3], output);
		// This is the second frame in a row, so the output is composed now. 2000 stays in the long
		// table, while 3500 lies above its valid maximum and 0 below its minimum; the expected
		// values show that those two pixels take the short table's 900 and 1000.
		Assert.Equal(1, Transform(recomposer, new ushort[] { 700, 900, 1000 }, 1, 2, output, ref outInfo, 2));

		// Example: 2000 in the long table is a flow of 500, and (500 - 25) * 10000 / 2925 rounds
		// to 1624; 850 gives 2821 and 950 gives 3162.
		Assert.Equal(new[] { Output(2000 / 4.0), Output(900 - 50), Output(1000 - 50) }, output);
		Assert.Equal(2ul, outInfo.qwFrameNumber);
		// The output carries the first registered input's table, which is table 0.
		Assert.Equal(0, outInfo.nNucTableIndex);

		// The output turns back into flow with the same formula.
		CRecomposer.sRecInfo recomposed = null;
		recomposer.GetRecomposedParam(ref recomposed);
		Assert.Equal("long", recomposed.strCalibrationName);
		// fIntegrationTime holds the scale 10000 / 2925 and OffsetDl is -25 times that scale, so
		// level 2821 maps back to about 850.15; the 0.2 allows for rounding to whole levels.
		Assert.Equal(900 - 50, (output[1] - recomposed.Calibration.OffsetDl) / (recomposed.fIntegrationTime - recomposed.Calibration.OffsetIt), 0.2);
		Assert.Equal((0u, 10000u), (recomposed.Calibration.ValidDlMin, recomposed.Calibration.ValidDlMax));
		recomposer.Dispose();
	}

	[Fact]
	public void WaitsForSuccessiveFrames()
	{
		CRecomposer recomposer = new CRecomposer(0x3FFF, 0, 10000);
		CRecomposer.sRecInfo longTable = Input(0, 4, 0);
		CRecomposer.sRecInfo shortTable = Input(1, 1, 50);
		recomposer.UpdateInputParam(ref longTable);
		recomposer.UpdateInputParam(ref shortTable);
		ushort[] output = new ushort[1];
		InfoImageStruct outInfo = new InfoImageStruct();

		Assert.Equal(0, Transform(recomposer, new ushort[] { 2000 }, 0, 1, output, ref outInfo, 2));
		Assert.Equal(1, Transform(recomposer, new ushort[] { 700 }, 1, 2, output, ref outInfo, 2));
		// Frame 5 doesn't follow frame 2: the count starts again.
		Assert.Equal(0, Transform(recomposer, new ushort[] { 2000 }, 0, 5, output, ref outInfo, 2));
		Assert.Equal(1, Transform(recomposer, new ushort[] { 700 }, 1, 6, output, ref outInfo, 2));
		Assert.Equal(6ul, outInfo.qwFrameNumber);
	}

	[Fact]
	public void InputsStayOrderedByTableIndex()
	{
		Recomposer recomposer = new Recomposer();
		CRecomposer.sRecInfo two = Input(2, 1, 0);
		CRecomposer.sRecInfo zero = Input(0, 4, 0);
		CRecomposer.sRecInfo otherZero = Input(0, 8, 0);
		CRecomposer.sRecInfo none = null;

		Assert.Equal(1, recomposer.UpdateInputParam(ref two));
		recomposer.UpdateInputParam(ref zero);
		recomposer.UpdateInputParam(ref otherZero);

		// The second input for table 0 replaces the first, and table 2 stays behind it.
		// TransformFrame depends on this order because it counts the tables as the last input's
		// index plus one.
		Assert.Equal(new[] { otherZero, two }, recomposer.Inputs);
		Assert.Equal(0, recomposer.UpdateInputParam(ref none));
	}
}
