/*
 * Builds small rcal calibration documents as XML strings and parses them into CalFile objects for
 * the tests. File wraps a fixed header, optional tags and any number of pages. Page fills one
 * calPage, defaulting everything except the fit order and coefficients. Point and the background
 * helpers make the fragments that are passed into Page. Load parses the finished text with
 * XElement.Parse and passes the root element to the CalFile constructor.
 */
using System;
using System.Xml.Linq;
using Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal;

/// <summary>Writes small rcal XML calibrations for the tests: CalFile has no setters.</summary>
internal static class CalXml
{
	/// <summary>
	/// File-level elements shared by every document; the override, range and field-of-view entries
	/// are all written with valid="False".
	/// </summary>
	private const string FileHeader =
		"<rcal revision=\"8\"><bandpass low=\"3\" high=\"5\" /><bandpassOverride low=\"3\" high=\"5\" valid=\"False\" />" +
		"<range value=\"0\" valid=\"False\" /><fov horz=\"1\" vert=\"1\" valid=\"False\" />" +
		"<spectralResponse file=\"\" type=\"tophat\" start=\"3\" end=\"5\" delta=\"0.1\">3,1|5,1</spectralResponse>" +
		"<modtran file=\"\" totTransEnabled=\"False\" pathThrmlEnabled=\"False\">3,1,0|5,1,0</modtran>";

	/// <summary>
	/// Default background for Page.
	/// </summary>
	internal const string NoBackground = "<background type=\"none\" value=\"0\" />";

	internal static string ValueBackground(int value) => $"<background type=\"value\" value=\"{value}\" />";

	/// <summary>
	/// Width and height are written as given and are not checked against data.Length; type defaults
	/// to 3, and one test passes 2.
	/// </summary>
	internal static string FileBackground(int width, int height, ushort[] data, int type = 3) =>
		$"<background type=\"file\" value=\"0\"><backgroundFiles><backgroundFile xOffset=\"0\" yOffset=\"0\" width=\"{width}\" height=\"{height}\" type=\"{type}\">" +
		Convert.ToBase64String(data.AsBytes()) + "</backgroundFile></backgroundFiles></background>";

	/// <summary>
	/// Invariant formatting keeps '.' as the decimal point, and "R" round-trips the doubles, so
	/// parsing gives back the exact inputs.
	/// </summary>
	internal static string Point(bool enabled, double measurement, double radiance) => FormattableString.Invariant(
		$"<calPoint enabled=\"{enabled}\" temperature=\"300\" emissivity=\"1\" area=\"1\" distance=\"100\" radiance=\"{radiance:R}\" measurement=\"{measurement:R}\" reflectedRadianceType=\"none\" reflectedEmissivity=\"0\" reflectedTemperature=\"0\" reflectedRadiance=\"0\" />");

	/// <summary>
	/// coeffs and lookup are inserted verbatim (comma pairs, pipe-separated); the default override
	/// is marked valid="False", and tests replace it with a valid one.
	/// </summary>
	internal static string Page(int order, string coeffs, string background = NoBackground, string points = "",
		string coeffsOverride = "<coeffsOverride order=\"1\" valid=\"False\">0,1</coeffsOverride>",
		string lookup = "0,250|100,300|200,400", int maxCounts = 16383, int maxTemperature = 400, string tags = "") =>
		"<calPage radiance=\"True\" areaUnits=\"cm(squared)\" distanceUnits=\"cm\">" +
		$"<range auto=\"False\" minCounts=\"0\" maxCounts=\"{maxCounts}\" minRadiance=\"0\" maxRadiance=\"200\" minTemperature=\"250\" maxTemperature=\"{maxTemperature}\" />" +
		$"<coeffs order=\"{order}\" r2=\"1\">{coeffs}</coeffs>{coeffsOverride}" +
		"<tempCoeffs order=\"1\" r2=\"1\">250,0.5</tempCoeffs><tempCoeffsOverride order=\"1\" valid=\"False\">250,0.5</tempCoeffsOverride>" +
		$"<tpfact value=\"1\" valid=\"False\" />{background}<check counts=\"0\" radiance=\"0\" temperature=\"0\" lookup=\"0\" />" +
		$"<calPoints>{points}</calPoints><lookup start=\"250\" end=\"400\" delta=\"10\" emissivity=\"1\">{lookup}</lookup>{tags}</calPage>";

	/// <summary>
	/// Pages appear inside calPages in argument order, after the header and tags.
	/// </summary>
	internal static string File(string tags, params string[] pages) =>
		FileHeader + tags + "<calPages>" + string.Concat(pages) + "</calPages></rcal>";

	internal static CalFile Load(string xml) => new CalFile(XElement.Parse(xml));

	/// <summary>
	/// Copies the array's raw memory, so bytes come out in the machine's byte order.
	/// </summary>
	private static byte[] AsBytes(this ushort[] data)
	{
		// Two bytes per value: four samples give eight bytes, which BlockCopy counts in bytes.
		byte[] bytes = new byte[data.Length * 2];
		Buffer.BlockCopy(data, 0, bytes, 0, bytes.Length);
		return bytes;
	}
}
