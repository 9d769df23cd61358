// The library's main flow from a caller's side: a calibration and a NUC table go into a container
// file, come back out of it, and convert the counts of a raw frame to temperatures and back.
using System;
using System.IO;
using Valvobex.GALVEFEN.Formats;
using Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal;

if (args.Length != 1 || args[0].Length == 0)
{
	Console.Error.WriteLine("usage: GalvefenExample <container file to write>");
	return 2;
}
string path = args[0];
const ushort width = 4, height = 4;

// 1. The calibration: counts to radiance, then radiance to temperature by its lookup table.
CalFile cal = new CalFile(Path.Combine(AppContext.BaseDirectory, "calibration.xml"));

// 2. A NUC for preset 0 from two flat frames whose pixels respond a little differently; pixel 5
//    responds three times too strongly and is flagged bad.
double[] cold = new double[width * height];
double[] warm = new double[width * height];
ushort[] span = new ushort[width * height];
for (int i = 0; i < cold.Length; i++)
{
	cold[i] = 4000 + 20 * i;
	warm[i] = cold[i] + 6000 * (i == 5 ? 3.0 : 0.95 + 0.01 * (i % 10));
}
NormFile nuc = new NormFile { Width = width, Height = height, Preset = 0 };
nuc.TwoPointNUC(cold, span, warm, span, true, 0.5, false, 100, out uint badPixels);

// 3. Write both into a new container file.
GalvefenFile file = new GalvefenFile(path, FileAccess.Write);
file.WriteCalibration(cal);
file.WriteCorrection(nuc);
file.Close();

// 4. Read them back.
file = new GalvefenFile(path, FileAccess.Read);
CalFile calRead = file.ReadCalibration();
NormFile nucRead = file.ReadCorrection(0);
file.Close();

// 5. Correct a raw frame of the warm scene, and convert its counts to temperatures and back.
UserConverter converter = new UserConverter(calRead, new[] { nucRead }, width, height);
ushort[] frame = new ushort[width * height];
for (int i = 0; i < frame.Length; i++)
{
	frame[i] = (ushort)warm[i];
}
converter.ApplyNUC(0, frame);
float[] lut = new float[calRead.PageCount * 16384];
converter.CreateLUT(lut, 1.0, 1.0);
Console.WriteLine($"NUC: {badPixels} bad pixel(s) of {frame.Length}");
foreach (int i in new[] { 0, 4, 5, 15 })
{
	double temperature = converter.SignalToOutput(0, frame[i], 1.0, 1.0);
	double counts = converter.OutputToSignal(0, temperature, 1.0, 1.0);
	Console.WriteLine($"pixel {i,2}: raw {(ushort)warm[i],5} -> corrected {frame[i],5} counts -> {temperature:F2} K (LUT {lut[frame[i]]:F2}) -> {counts:F1} counts");
}

// 6. What was written.
Console.WriteLine($"wrote {Path.GetFullPath(path)} ({new FileInfo(path).Length} bytes)");
return 0;
