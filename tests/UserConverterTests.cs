using System;
using System.IO;
using System.Runtime.InteropServices;
using Valvobex.GALVEFEN.Formats;
using Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal;
using Xunit;

public class UserConverterTests
{
	private const string Lookup = "0,250|100,300|200,400|400,500";

	// Gains and offsets for four pixels; pixel 2 is bad and takes pixel 1.
	private static NormFile Nuc() => new NormFile
	{
		Width = 2, Height = 2,
		Gain = new[] { 1f, 2f, 0.5f, 1f },
		Offset = new short[] { 0, 10, -10, 5 },
		BadPixelFlag = new byte[] { 0, 0, 1, 0 },
		BadPixelMap = new uint[] { 0, 1, 1, 3 },
	};

	private static UserConverter Converter(params string[] pages) =>
		new UserConverter(CalXml.Load(CalXml.File("", pages)), new[] { Nuc(), null }, 2, 2);

	private static string Override(int order, string coeffs) => $"<coeffsOverride order=\"{order}\" valid=\"True\">{coeffs}</coeffsOverride>";

	[Fact]
	public void ApplyNUCInPlaceFromAnOffsetAndOutOfPlace()
	{
		UserConverter converter = Converter(CalXml.Page(1, "0,0.01", lookup: Lookup));
		ushort[] raw = { 100, 200, 300, 400 };

		ushort[] data = (ushort[])raw.Clone();
		converter.ApplyNUC(0, data);
		// The bad pixel copies its corrected neighbour.
		Assert.Equal(new ushort[] { 100, 410, 410, 405 }, data);

		data = (ushort[])raw.Clone();
		converter.ApplyNUC(0, data, 2);
		Assert.Equal(new ushort[] { 100, 200, 200, 405 }, data);

		ushort[] output = new ushort[4];
		GCHandle input = GCHandle.Alloc(raw, GCHandleType.Pinned);
		GCHandle result = GCHandle.Alloc(output, GCHandleType.Pinned);
		// The length is in bytes.
		converter.ApplyNUC(0, input.AddrOfPinnedObject(), result.AddrOfPinnedObject(), 6);
		Assert.Equal(new ushort[] { 100, 410, 410, 0 }, output);
		converter.ApplyNUC(0, input.AddrOfPinnedObject(), result.AddrOfPinnedObject(), 8);
		Assert.Equal(new ushort[] { 100, 410, 410, 405 }, output);

		// Without gain or offset, good pixels are copied too.
		Array.Fill(output, ushort.MaxValue);
		UserConverter.ApplyNUC(input.AddrOfPinnedObject(), result.AddrOfPinnedObject(), 8, null, null, Nuc().BadPixelMap);
		Assert.Equal(new ushort[] { 100, 200, 200, 400 }, output);
		input.Free();
		result.Free();

		// Preset 1 has no tables: nothing changes.
		data = (ushort[])raw.Clone();
		converter.ApplyNUC(1, data);
		Assert.Equal(raw, data);
		Assert.True(converter.NeedToApplyNUC(-1));
		Assert.True(converter.NeedToApplyNUC(0));
		Assert.False(converter.NeedToApplyNUC(1));
	}

	[Fact]
	public void CreateLUTForAllPagesAndForARange()
	{
		UserConverter converter = Converter(
			CalXml.Page(1, "0,0.01", lookup: Lookup),
			CalXml.Page(1, "0,1", CalXml.ValueBackground(1000), coeffsOverride: Override(-2, "0,0.01"), lookup: Lookup));
		float[] lut = new float[3 * 16384];

		converter.CreateLUT(lut, 0.5, 1.0);

		// Page 0: 5000 counts give radiance 50, read at emissivity 0.5 as 100: 300.
		Assert.Equal(300f, lut[5000]);
		Assert.Equal(250f, lut[0]);
		// Page 1: 6000 counts less the background 1000 give 50, then 100: 300.
		Assert.Equal(300f, lut[16384 + 6000]);
		Assert.Equal(0f, lut[2 * 16384 + 6000]);

		float[] range = new float[3];
		converter.CreateLUT(1, range, 5000, 5002, 1.0, 1.0);
		// 4000, 4001 and 4002 counts above the background: radiance 40 and a little more.
		Assert.Equal(new[] { 270f, 270.005f, 270.01f }, range);
		Exception e = Assert.Throws<ApplicationException>(() => converter.CreateLUT(1, new float[2], 5000, 5002, 1.0, 1.0));
		Assert.Equal("lut size mismatch", e.Message);
	}

	[Fact]
	public void SignalToOutputAndBack_WithTablesReadFromAContainer()
	{
		string points = CalXml.Point(true, 1000, 0) + CalXml.Point(true, 8000, 0) + CalXml.Point(true, 15000, 0);
		CalFile cal = CalXml.Load(CalXml.File("",
			CalXml.Page(1, "20,0.01", CalXml.ValueBackground(500), lookup: Lookup),
			CalXml.Page(1, "0,1", CalXml.ValueBackground(500), coeffsOverride: Override(-1, "20,0.01"), lookup: Lookup),
			CalXml.Page(1, "0,1", CalXml.ValueBackground(500), coeffsOverride: Override(-2, "20,0.01"), lookup: Lookup),
			CalXml.Page(2, "0,0.01,0.00000002", points: points, lookup: Lookup)));
		MemoryStream stream = new MemoryStream();
		GalvefenFile file = new GalvefenFile(stream);
		file.WriteCalibration(cal);
		file.WriteCorrection(Nuc());
		stream.Position = 0;
		file = new GalvefenFile(stream);
		UserConverter converter = new UserConverter(file.ReadCalibration(), new[] { file.ReadCorrection(0) }, 2, 2);

		for (byte preset = 0; preset < 3; preset++)
		{
			double temperature = converter.SignalToOutput(preset, 8000, 0.8, 0.9);
			Assert.InRange(temperature, 300, 500);
			Assert.Equal(8000, converter.OutputToSignal(preset, temperature, 0.8, 0.9), 6);
		}
		// The second-order page goes back through the reverse fit.
		Assert.InRange(converter.OutputToSignal(3, converter.SignalToOutput(3, 5000, 0.8, 1.0), 0.8, 1.0), 4950, 5050);
	}

	[Fact]
	public void PrepareForLUTOnOnePresetWithABackgroundFrame()
	{
		UserConverter converter = Converter(
			CalXml.Page(1, "0,0.01", CalXml.FileBackground(2, 2, new ushort[] { 100, 110, 120, 130 }), lookup: Lookup),
			CalXml.Page(1, "0,0.01", CalXml.FileBackground(2, 2, new ushort[4], 2), lookup: Lookup));

		// A UInt16 frame whose span fits: shifted so that the lowest lands at the frame's span.
		ushort[] data = { 1000, 1010, 1030, 1040 };
		converter.PrepareForLUT(0, data);
		Assert.Equal(new ushort[] { 30, 30, 40, 40 }, data);

		// Any other frame goes through the differences, compressed when they span more than 14 bits.
		data = new ushort[] { 100, 0, 20000, 50 };
		converter.PrepareForLUT(1, data);
		Assert.Equal((ushort)81, data[0]);
		Assert.Equal((ushort)0, data[1]);
		Assert.Equal((ushort)40, data[3]);
	}

	[Fact]
	public void PrepareForLUTOnFourPresetData()
	{
		UserConverter converter = Converter(
			CalXml.Page(1, "0,0.01", CalXml.FileBackground(2, 2, new ushort[] { 100, 110, 120, 130 }), lookup: Lookup));
		// Presets 1, 0, 1 and 0 in the top two bits.
		ushort[] data = { 500 | 1 << 14, 1000, 700 | 1 << 14, 1200 };

		converter.PrepareForLUT(data);

		// Each preset's differences from its background, shifted to start at 0, with the preset kept.
		Assert.Equal(new ushort[] { 1 << 14, 0, 200 | 1 << 14, 180 }, data);
	}

	[Fact]
	public void AbateTakesTheFirstPresetWithinItsCeiling()
	{
		// Sorted by maximum temperature: preset 1 (1000 counts), 3 (2000), 0 (3000), 2 (5000).
		UserConverter converter = new UserConverter(CalXml.Load(CalXml.File("",
			CalXml.Page(1, "0,0.01", lookup: Lookup, maxCounts: 3000, maxTemperature: 400),
			CalXml.Page(1, "0,0.01", lookup: Lookup, maxCounts: 1000, maxTemperature: 300),
			CalXml.Page(1, "0,0.01", lookup: Lookup, maxCounts: 5000, maxTemperature: 500),
			CalXml.Page(1, "0,0.01", lookup: Lookup, maxCounts: 2000, maxTemperature: 350))), new NormFile[4], 3, 1);
		ushort[][] data =
		{
			new ushort[] { 0, 0, 9000 },
			new ushort[] { 500, 1500, 9000 },
			new ushort[] { 0, 0, 9000 },
			new ushort[] { 0, 1800, 9000 },
		};
		ushort[] output = new ushort[3];
		byte[] presets = new byte[3];

		converter.Abate(data, output, presets);
		// The last pixel is above every ceiling and keeps the last preset tried.
		Assert.Equal(new ushort[] { 500, 1800, 9000 }, output);
		Assert.Equal(new byte[] { 1, 3, 2 }, presets);
		// The preset map may be null.
		Array.Clear(output);
		converter.Abate(data, output, null);
		Assert.Equal(new ushort[] { 500, 1800, 9000 }, output);

		converter.Abate(data, output);
		Assert.Equal(new ushort[] { 500 | 1 << 14, 1800 | 3 << 14, 9000 | 2 << 14 }, output);
	}
}
