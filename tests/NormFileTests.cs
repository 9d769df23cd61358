using System;
using System.IO;
using Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal;
using Xunit;

public class NormFileTests
{
	private const int HeaderLength = 419;   // a version 2 NUC header

	// Responses (scene two minus scene one, over the frame mean) of 1, 1, 0.8 and 1.2.
	private static readonly double[] Cold = { 1000, 1000, 1000, 1000 };
	private static readonly double[] Warm = { 2000, 2000, 1800, 2200 };
	private static readonly ushort[] Steady = new ushort[4];

	private static NormFile Tables() => new NormFile
	{
		Width = 3, Height = 2, Preset = 2,
		Gain = new[] { 1f, 1.5f, 0.5f, 1f, 2f, 1.25f },
		Offset = new short[] { 0, -3, 4, 100, -100, 7 },
		BadPixelFlag = new byte[] { 0, 1, 0, 0, 0, 0 },
		BadPixelMap = new uint[] { 0, 0, 2, 3, 4, 5 },
	};

	[Fact]
	public void SaveThenLoadGivesTheTablesBack()
	{
		NormFile nuc = Tables();
		nuc.Save(out Stream gain, out Stream offset, out Stream badPixels);
		NormFile read = new NormFile();

		read.Load(gain, offset, badPixels);

		Assert.Equal(nuc.Gain, read.Gain);
		Assert.Equal(nuc.Offset, read.Offset);
		Assert.Equal(nuc.BadPixelFlag, read.BadPixelFlag);
		Assert.Equal(nuc.BadPixelMap, read.BadPixelMap);
		Assert.Equal((3, 2, 2), (read.Width, read.Height, read.Preset));
		// One flag byte and one map entry a pixel, once.
		Assert.Equal(HeaderLength + 6 + 4 * 6, badPixels.Length);
	}

	[Fact]
	public void StreamInTheWrongSlotIsIgnored_AndNullTableLeavesItsStreamNull()
	{
		NormFile nuc = Tables();
		nuc.Offset = null;
		nuc.Save(out Stream gain, out Stream offset, out Stream badPixels);
		Assert.Null(offset);
		NormFile read = new NormFile();

		read.Load(null, gain, badPixels);

		Assert.Null(read.Gain);
		Assert.Null(read.Offset);
		Assert.Equal(nuc.BadPixelMap, read.BadPixelMap);
	}

	[Fact]
	public void TwoPointNUCGivesGainsOffsetsAndFlags()
	{
		Assert.True(NormFile.TwoPointNUC(Cold, Steady, Warm, Steady, out float[] gain, out short[] offset, out byte[] flags, true, 0.15, false, 5, out uint bad));

		Assert.Equal(new[] { 1f, 1f, 1.25f, (float)(1 / 1.2) }, gain);
		// Raw offsets 1000, 1000, 1250 and 833 around their mean 1020.75, negated.
		Assert.Equal(new short[] { 20, 20, -229, 187 }, offset);
		// Flagged by tolerance: outside 1 +/- 0.15.
		Assert.Equal(new byte[] { 0, 0, 1, 1 }, flags);
		Assert.Equal(2u, bad);

		// Flagged by span: above TwinklerSpan in either frame.
		NormFile.TwoPointNUC(Cold, new ushort[] { 0, 6, 0, 0 }, Warm, new ushort[] { 0, 0, 0, 9 }, out _, out _, out flags, true, 0.25, false, 5, out bad);
		Assert.Equal(new byte[] { 0, 1, 0, 1 }, flags);
		Assert.Equal(2u, bad);

		Assert.False(NormFile.TwoPointNUC(Cold, Steady, new double[3], Steady, out gain, out offset, out flags, true, 0.15, false, 5, out _));
		Assert.Null(gain);
	}

	[Fact]
	public void InstanceCorrectionsBuildTheBadPixelMap()
	{
		NormFile nuc = new NormFile { Width = 2, Height = 2 };
		Assert.True(nuc.TwoPointNUC(Cold, Steady, Warm, Steady, true, 0.15, false, 5, out _));
		// Pixel 2 (bottom left) takes its upper neighbour, pixel 3 its upper neighbour too.
		Assert.Equal(new uint[] { 0, 1, 0, 1 }, nuc.BadPixelMap);

		nuc = new NormFile { Width = 2, Height = 2 };
		Assert.True(nuc.BadPixelDetection(Cold, Steady, new double[] { 2000, 2000, 2000, 4400 }, Steady, 0.5, false, 5, out uint bad));
		// Responses 0.625, 0.625, 0.625 and 2.125: the last is out of tolerance and out of range.
		Assert.Equal(new byte[] { 0, 0, 0, 1 }, nuc.BadPixelFlag);
		Assert.Equal(1u, bad);
		Assert.Equal(new uint[] { 0, 1, 2, 1 }, nuc.BadPixelMap);
	}

	[Fact]
	public void OnePointNUCAndOffsetUpdate()
	{
		NormFile.OnePointNUC(new[] { 10, 20, 30, 40.9 }, out float[] gain, out short[] offset, out byte[] flags);
		Assert.Equal(new[] { 1f, 1f, 1f, 1f }, gain);
		Assert.Equal(new short[] { 15, 5, -5, -15 }, offset);
		Assert.Equal(new byte[4], flags);

		// Corrected frame 100, 110, 100 and 120 around its mean 107.5.
		short[] offsets = { 0, 0, 0, 10 };
		NormFile.OffsetUpdate(new double[] { 100, 110, 50, 110 }, new[] { 1f, 1f, 2f, 1f }, ref offsets);
		Assert.Equal(new short[] { 7, -2, 7, -2 }, offsets);
	}

	[Fact]
	public void BadPixelTakesItsNeighboursInOrder()
	{
		// Up, left, down, right, then up-left, up-right, down-left and down-right.
		byte[] flags = new byte[9];
		flags[4] = 1;
		foreach (uint neighbour in new uint[] { 1, 3, 7, 5, 0, 2, 6, 8 })
		{
			NormFile.SetupBadPixelMap(flags, out uint[] map, 3, 3);
			Assert.Equal(neighbour, map[4]);
			flags[neighbour] = 1;
		}
	}

	[Fact]
	public void BadPixelOnTheBorderSkipsNeighboursOutsideTheFrame()
	{
		byte[] flags = { 1, 1, 0, 1, 0, 0, 0, 0, 0 };
		NormFile.SetupBadPixelMap(flags, out uint[] map, 3, 3);
		// Pixel 0 has no up or left neighbour; its down and right neighbours are bad.
		Assert.Equal(4u, map[0]);
	}

	[Fact]
	public void WiderSearchWalksTheRingAtDistanceTwo()
	{
		byte[] flags = new byte[81];
		Array.Fill(flags, (byte)1);
		flags[38] = 0;      // row 4, column 2: distance 2 from pixel 40
		flags[43] = 0;      // row 4, column 7: distance 3
		NormFile.SetupBadPixelMap(flags, out uint[] map, 9, 9);
		Assert.Equal(38u, map[40]);

		// Only border pixels are good: none is taken.
		flags = new byte[25];
		for (int i = 0; i < 25; i++)
			flags[i] = (byte)(i % 5 == 0 || i % 5 == 4 || i < 5 || i >= 20 ? 0 : 1);
		NormFile.SetupBadPixelMap(flags, out map, 5, 5);
		Assert.Equal(12u, map[12]);
	}

	[Fact]
	public void RetiredSingleStreamCallsThrow()
	{
		NormFile nuc = Tables();
		Assert.Throws<NotSupportedException>(() => new NormFile(new MemoryStream()));
		Assert.Throws<NotSupportedException>(() => new NormFile("nuc.bin"));
		Assert.Throws<NotSupportedException>(() => nuc.Load(new MemoryStream()));
		Assert.Throws<NotSupportedException>(() => nuc.Load("nuc.bin"));
		Assert.Throws<NotSupportedException>(() => nuc.Save(new MemoryStream()));
	}
}
