/*
 * Builds calibration files in XML through CalXml, and in binary by hand. AssertTwoPages is the
 * shared check: loading from XML text, a path, a stream, a saved element and a binary round trip
 * must all pass it. Further tests cover the reverse polynomial fit and the ApplicationException
 * messages for broken input.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal;
using Xunit;

public class CalFileTests
{
	private static readonly ushort[] Frame = { 10, 20, 30, 40 };

	/// <summary>
	/// Page 0 has an override marked invalid, and its enabled points sit behind a disabled one.
	/// Page 1 has a valid override of negative order, a 2 by 2 background frame and a cal range.
	/// </summary>
	private static string TwoPages() => CalXml.File("<tag name=\"site\" value=\"lab\" />",
		CalXml.Page(1, "0,0.01", CalXml.ValueBackground(100),
			CalXml.Point(false, 3000, 30) + CalXml.Point(true, 1000, 10) + CalXml.Point(true, 2000, 20),
			"<coeffsOverride order=\"2\" valid=\"False\">1,2,3</coeffsOverride>", tags: "<tag name=\"lens\" value=\"25mm\" />"),
		CalXml.Page(1, "0,1", CalXml.FileBackground(2, 2, Frame), coeffsOverride: "<coeffsOverride order=\"-2\" valid=\"True\">5,0.02</coeffsOverride>",
			maxCounts: 8000, maxTemperature: 350));

	private static void AssertTwoPages(CalFile cal)
	{
		Assert.Equal(2, cal.PageCount);
		Assert.True(cal.PageExists(1));
		// Pages are counted from 0, so index 2 is past the end.
		Assert.False(cal.PageExists(2));
		// The override counts only where it is valid.
		cal.GetCoefficients(0, out int order, out double[] coeffs);
		Assert.Equal(1, order);
		Assert.Equal(new[] { 0, 0.01 }, coeffs);
		cal.GetCoefficients(1, out order, out coeffs);
		Assert.Equal(-2, order);
		Assert.Equal(new[] { 5, 0.02 }, coeffs);
		cal.GetLookup(0, out double[] radiance, out double[] temperature);
		Assert.Equal(new[] { 0.0, 100, 200 }, radiance);
		Assert.Equal(new[] { 250.0, 300, 400 }, temperature);
		Assert.Equal(BackgroundType.Value, cal.GetBackgroundType(0));
		Assert.Equal(100, cal.GetBackgroundValue(0));
		Assert.Equal(BackgroundType.File, cal.GetBackgroundType(1));
		Assert.Equal(Frame, cal.GetBackgroundFile(1, 2, 2));
		// A 4 by 1 request has the same pixel count as the stored 2 by 2 frame yet comes back
		// null, so width and height must both match.
		Assert.Null(cal.GetBackgroundFile(1, 4, 1));
		Assert.Equal(8000, cal.GetCalRange(1).MaxCounts);
		Assert.Equal(350, cal.GetCalRange(1).MaxTemperature);
		Assert.Null(cal.GetCalRange(2));
		string saved = cal.Save().ToString();
		Assert.Contains("name=\"site\" value=\"lab\"", saved);
		Assert.Contains("name=\"lens\" value=\"25mm\"", saved);
		Assert.Equal(3, cal.Save().Descendants("calPoint").Count());
	}

	[Fact]
	public void XmlLoadsFromElementPathAndStream_AndSavesBack()
	{
		string xml = TwoPages();
		string path = Path.GetTempFileName();
		File.WriteAllText(path, xml);
		CalFile cal = CalXml.Load(xml);
		AssertTwoPages(cal);
		AssertTwoPages(new CalFile(path));
		AssertTwoPages(new CalFile(new MemoryStream(Encoding.UTF8.GetBytes(xml))));

		CalFile again = new CalFile(cal.Save());
		AssertTwoPages(again);
		// Loading the saved element again saves to the same text.
		Assert.Equal(cal.Save().ToString(), again.Save().ToString());
		cal.Save(path, CalFileFormat.Xml);
		Assert.Equal(cal.Save().ToString(), new CalFile(path).Save().ToString());
		File.Delete(path);
	}

	[Fact]
	public void BinaryGivesTheSameAnswers_EnabledPointsFirst()
	{
		MemoryStream stream = new MemoryStream();
		CalXml.Load(TwoPages()).Save(stream, CalFileFormat.Binary);
		stream.Position = 0;
		CalFile binary = new CalFile(stream);

		AssertTwoPages(binary);
		// Binary returns the enabled points first, each group in its XML order, so 3000, which was
		// written first, comes back last.
		Assert.Equal(new[] { "True1000", "True2000", "False3000" },
			binary.Save().Descendants("calPoint").Select(p => (string)p.Attribute("enabled") + (string)p.Attribute("measurement")));

		// A page with an empty lookup table loads as empty arrays and saves again.
		stream = new MemoryStream();
		CalXml.Load(CalXml.File("", CalXml.Page(1, "0,1", lookup: ""))).Save(stream, CalFileFormat.Binary);
		stream.Position = 0;
		binary = new CalFile(stream);
		binary.GetLookup(0, out double[] radiance, out double[] temperature);
		Assert.Empty(radiance);
		Assert.Empty(temperature);
		// Saving the reloaded empty table again must not throw.
		binary.Save(new MemoryStream(), CalFileFormat.Binary);
	}

	private static double Polynomial(double[] coeffs, double x) => coeffs.Select((c, i) => c * Math.Pow(x, i)).Sum();

	[Theory]
	[InlineData(1, "100,0.01")]
	[InlineData(2, "100,0.01,0.000002")]
	public void ReverseCoefficientsMapTheForwardValueBackToTheMeasurement(int order, string coeffs)
	{
		// Order + 1 enabled points fix the reverse polynomial; the disabled point would spoil it.
		string points = CalXml.Point(true, 1000, 0) + CalXml.Point(false, 99999, 0) + CalXml.Point(true, 7000, 0);
		// Order 2 needs a third enabled point, so 14000 joins 1000 and 7000.
		if (order == 2)
			points += CalXml.Point(true, 14000, 0);
		CalFile cal = CalXml.Load(CalXml.File("", CalXml.Page(order, coeffs, points: points)));
		cal.GetCoefficients(0, out _, out double[] forward);

		cal.GetReverseCoefficients(0, out int reverseOrder, out double[] reverse);

		Assert.Equal(order, reverseOrder);
		// Example for order 1: the forward line sends 1000 to 110 and 7000 to 170. The reverse
		// line through those pairs is -10000 + 100 * value, which sends 110 back to 1000.
		foreach (double measurement in new[] { 1000.0, 7000 })
			Assert.Equal(measurement, Polynomial(reverse, Polynomial(forward, measurement)), 6);
	}

	[Fact]
	public void ReverseFitWithTooFewEnabledPointsFails()
	{
		// Order 2 needs three enabled points, and the disabled 9000 doesn't count, so only two
		// remain.
		string points = CalXml.Point(true, 1000, 0) + CalXml.Point(true, 7000, 0) + CalXml.Point(false, 9000, 0);
		CalFile cal = CalXml.Load(CalXml.File("", CalXml.Page(2, "100,0.01,0.000002", points: points)));

		Exception e = Assert.Throws<ApplicationException>(() => cal.GetReverseCoefficients(0, out _, out _));
		Assert.Equal("Fit failed.", e.Message);
	}

	private static MemoryStream Binary(ushort revision, Action<BinaryWriter> pages)
	{
		MemoryStream stream = new MemoryStream();
		BinaryWriter writer = new BinaryWriter(stream);
		// A 7-byte stream, shorter than this tag, gets "Unsupported Cal file type".
		writer.Write(Encoding.ASCII.GetBytes("____RCAL"));
		writer.Write(revision);
		writer.Write((byte)0);          // spectral response file name
		writer.Write(0);
		writer.Write((byte)0);          // modtran file name
		writer.Write(0);
		writer.Write(0);
		writer.Write(0u);               // additional responses
		pages(writer);
		stream.Position = 0;
		return stream;
	}

	private static void PageWithLookupCount(BinaryWriter writer, uint count)
	{
		writer.Write(1u);
		writer.Write(true);
		writer.Write(0);
		writer.Write(0);
		writer.Write(0);
		writer.Write(0.0);
		writer.Write(0.0);
		writer.Write(0.0);
		writer.Write(0u);               // cal points
		writer.Write(0.0);
		writer.Write(0.0);
		writer.Write(1u);               // order
		for (int i = 0; i < 6; i++)
			writer.Write(0.0);
		writer.Write(1u);               // temperature order
		// A count of 1000 promises far more data than the single double that follows.
		writer.Write(count);
		writer.Write(0.0);
	}

	[Theory]
	[InlineData("short", "Unsupported Cal file type")]
	[InlineData("revision", "Unsupported file version.")]
	[InlineData("cut", "Revision 0 files not supported.")]
	[InlineData("lookup", "Corrupt cal file detected.")]
	[InlineData("root", "Not an RCal file.")]
	[InlineData("frame", "Corrupt background file detected.")]
	[InlineData("rgb", "RGB background files not supported.")]
	public void RefusesBrokenFiles(string kind, string message)
	{
		// Both revision 0 files are refused. The file whose page declares 1000 lookup entries
		// fails as corrupt rather than for its revision. The frame case gives three values for a 2
		// by 2 frame, and the rgb case passes 10, the value of DataType.RGB24.
		Func<CalFile> load = kind switch
		{
			"short" => () => new CalFile(new MemoryStream(new byte[7])),
			"revision" => () => new CalFile(Binary(1, w => w.Write(0u))),
			"cut" => () => new CalFile(Binary(0, w => w.Write(0u))),
			"lookup" => () => new CalFile(Binary(0, w => PageWithLookupCount(w, 1000))),
			"root" => () => CalXml.Load("<cal revision=\"8\" />"),
			"frame" => () => CalXml.Load(CalXml.File("", CalXml.Page(1, "0,1", CalXml.FileBackground(2, 2, new ushort[3])))),
			_ => () => CalXml.Load(CalXml.File("", CalXml.Page(1, "0,1", CalXml.FileBackground(2, 2, new ushort[6], 10)))),
		};

		Exception e = Assert.Throws<ApplicationException>(() => load());
		Assert.Equal(message, e.Message);
	}
}
