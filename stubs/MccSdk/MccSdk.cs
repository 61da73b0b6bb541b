// Stand-in for BioLab's MCC SDK (BioLab.Biometrics.Mcc.Sdk), which can't be had: a small working replacement,
// written from the programs' calls and ../shared/mccsdk.md, that computes bit-based MCC, P-MCC and 2P-MCC templates
// and matches them with Local Similarity Sort.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BioLab.Biometrics.Mcc.Base;

namespace BioLab.Biometrics.Mcc.Sdk
{
    public static class MccSdk
    {
        static Dictionary<string, double> enrollParameters, matchParameters;
        static double[] klMean;
        static double[][] klBasis;
        static int? parameterC;
        static bool useXor;

        #region MCC

        public static void SetMccEnrollParameters(string enrollFile) => enrollParameters = ReadParameters(enrollFile);

        public static void SetMccMatchParameters(string matchFile) => matchParameters = ReadParameters(matchFile);

        public static object LoadMccTemplateFromBinaryFile(string path)
        {
            using var reader = new BinaryReader(File.OpenRead(path));
            int n = reader.ReadInt32(), cells = reader.ReadInt32();
            var minutiae = new Minutia[n];
            var cylinders = new byte[n][];
            for (int i = 0; i < n; i++)
            {
                minutiae[i] = new Minutia(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
                cylinders[i] = reader.ReadBytes(cells);
            }
            return new MccTemplate(minutiae, cylinders);
        }

        public static object LoadMccTemplateFromTextFile(string path) => CreateMccTemplate(ReadTextMinutiae(path));

        public static double MatchMccTemplates(object template1, object template2, double[,] localSimilarities)
        {
            int nA = ((MccTemplate)template1).Minutiae.Length, nB = ((MccTemplate)template2).Minutiae.Length;
            if (localSimilarities.GetLength(0) != nA || localSimilarities.GetLength(1) != nB)
            {
                throw new Exception(string.Format("The local similarity matrix must be {0} x {1}", nA, nB));
            }
            return LocalSimilaritySort(localSimilarities);
        }

        #endregion

        #region P-MCC

        public static void SetPMccEnrollParameters(string enrollFile, string klTransformFile)
        {
            SetMccEnrollParameters(enrollFile);
            var rows = File.ReadLines(klTransformFile).Where(l => l.Trim().Length > 0).Select(Numbers).ToArray();
            int cells = CellCount(enrollParameters);
            if (rows.Any(r => r.Length != cells))
            {
                throw new Exception(string.Format("The KL transform must have vectors of NS*NS*ND = {0} numbers", cells));
            }
            klMean = rows[0];
            klBasis = rows.Skip(1).ToArray();
        }

        public static void SetPMccMatchParameters(string matchFile) => SetMccMatchParameters(matchFile);

        public static object CreatePMccTemplateFromIsoTemplate(string path) => CreatePMccTemplate(ReadIsoMinutiae(path));

        public static object CreatePMccTemplateFromTextTemplate(string path) => CreatePMccTemplate(ReadTextMinutiae(path));

        public static void SavePMccTemplateToBinaryFile(object template, string path) => SaveBinary((ProtectedTemplate)template, path);

        public static void SavePMccTemplateToTextFile(object template, string path) => SaveText((ProtectedTemplate)template, path);

        public static object LoadPMccTemplateFromBinaryFile(string path) => LoadBinary(path);

        public static object LoadPMccTemplateFromTextFile(string path) => LoadText(path, Need(klBasis, "P-MCC enroll parameters").Length);

        public static double MatchPMccTemplates(object template1, object template2) => MatchProtected((ProtectedTemplate)template1, (ProtectedTemplate)template2);

        #endregion

        #region 2P-MCC

        public static void Set2PMccEnrollParameters(string enrollFile, string klTransformFile, int c, bool xor)
        {
            SetPMccEnrollParameters(enrollFile, klTransformFile);
            parameterC = c;
            useXor = xor;
        }

        public static void Set2PMccMatchParameters(string matchFile) => SetMccMatchParameters(matchFile);

        public static object Create2PMccTemplateFromIsoTemplate(string path, int secretKey) => Create2PMccTemplate(ReadIsoMinutiae(path), secretKey);

        public static object Create2PMccTemplateFromTextTemplate(string path, int secretKey) => Create2PMccTemplate(ReadTextMinutiae(path), secretKey);

        public static void Save2PMccTemplateToBinaryFile(object template, string path) => SaveBinary((ProtectedTemplate)template, path);

        public static void Save2PMccTemplateToTextFile(object template, string path) => SaveText((ProtectedTemplate)template, path);

        public static object Load2PMccTemplateFromBinaryFile(string path) => LoadBinary(path);

        public static object Load2PMccTemplateFromTextFile(string path) => LoadText(path, Need(parameterC, "2P-MCC enroll parameters").Value);

        public static double Match2PMccTemplates(object template1, object template2) => MatchProtected((ProtectedTemplate)template1, (ProtectedTemplate)template2);

        #endregion

        #region Templates

        static T Need<T>(T value, string what) => value ?? throw new Exception(what + " not set");

        static double[] Numbers(string line) => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();

        static Dictionary<string, double> ReadParameters(string path) => File.ReadLines(path).Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            .Where(p => p.Length == 2).ToDictionary(p => p[0], p => double.Parse(p[1], CultureInfo.InvariantCulture));

        static int CellCount(Dictionary<string, double> p) => (int)(p["NS"] * p["NS"] * p["ND"]);

        static Minutia[] ReadTextMinutiae(string path)
        {
            var lines = File.ReadAllLines(path);
            return Enumerable.Range(1, int.Parse(lines[0])).Select(i => Numbers(lines[i])).Select(v => new Minutia(v[0], v[1], v[2])).ToArray();
        }

        static Minutia[] ReadIsoMinutiae(string path)
        {
            var b = File.ReadAllBytes(path);
            return Enumerable.Range(0, b[27]).Select(i => 28 + 6 * i)
                .Select(o => new Minutia((b[o] & 0x3F) << 8 | b[o + 1], (b[o + 2] & 0x3F) << 8 | b[o + 3], b[o + 4] * 2 * Math.PI / 256)).ToArray();
        }

        static double Distance(double x1, double y1, double x2, double y2) => Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));

        static double AngleDifference(double a, double b)
        {
            double d = a - b;
            return d - 2 * Math.PI * Math.Floor((d + Math.PI) / (2 * Math.PI));
        }

        static MccTemplate CreateMccTemplate(Minutia[] minutiae)
        {
            var p = Need(enrollParameters, "MCC enroll parameters");
            double radius = p["Radius"], sigmaS = p["SigmaS"], sigmaD = p["SigmaD"];
            int ns = (int)p["NS"], nd = (int)p["ND"];
            double ds = 2 * radius / ns, dd = 2 * Math.PI / nd;
            var cylinders = minutiae.Select(m =>
            {
                var cells = new byte[CellCount(p)];
                double cos = Math.Cos(m.Direction), sin = Math.Sin(m.Direction);
                for (int i = 0; i < ns; i++)
                {
                    for (int j = 0; j < ns; j++)
                    {
                        double a = ds * (i + 1 - (ns + 1) / 2.0), b = ds * (j + 1 - (ns + 1) / 2.0);
                        double px = m.X + cos * a + sin * b, py = m.Y - sin * a + cos * b;
                        if (Distance(px, py, m.X, m.Y) > radius)
                        {
                            continue;
                        }
                        for (int k = 0; k < nd; k++)
                        {
                            double phi = -Math.PI + (k + 0.5) * dd, sum = 0;
                            foreach (var t in minutiae.Where(t => !ReferenceEquals(t, m)))
                            {
                                double distance = Distance(t.X, t.Y, px, py);
                                if (distance <= 3 * sigmaS)
                                {
                                    double angle = AngleDifference(phi, AngleDifference(m.Direction, t.Direction));
                                    sum += Math.Exp(-distance * distance / (2 * sigmaS * sigmaS)) * Math.Exp(-angle * angle / (2 * sigmaD * sigmaD));
                                }
                            }
                            cells[(i * ns + j) * nd + k] = (byte)(sum >= p["MuPsi"] ? 1 : 0);
                        }
                    }
                }
                return cells;
            }).ToArray();
            return new MccTemplate(minutiae, cylinders);
        }

        static ProtectedTemplate CreatePMccTemplate(Minutia[] minutiae)
        {
            var mean = Need(klMean, "P-MCC enroll parameters");
            var mcc = CreateMccTemplate(minutiae);
            double reach = enrollParameters["Radius"] + 3 * enrollParameters["SigmaS"];
            var cylinders = Enumerable.Range(0, minutiae.Length)
                .Where(i => minutiae.Count(t => !ReferenceEquals(t, minutiae[i]) && Distance(t.X, t.Y, minutiae[i].X, minutiae[i].Y) <= reach) >= enrollParameters["MinM"])
                .Select(i => klBasis.Select(w => (byte)(w.Select((x, j) => x * (mcc.Cylinders[i][j] - mean[j])).Sum() > 0 ? 1 : 0)).ToArray());
            return new ProtectedTemplate(klBasis.Length, cylinders.ToArray());
        }

        static ProtectedTemplate Create2PMccTemplate(Minutia[] minutiae, int secretKey)
        {
            int c = Need(parameterC, "2P-MCC enroll parameters").Value;
            var pmcc = CreatePMccTemplate(minutiae);
            var random = new Random(secretKey);
            var pairs = Enumerable.Range(0, c).Select(_ => (I: random.Next(pmcc.Bits), J: random.Next(pmcc.Bits))).ToArray();
            return new ProtectedTemplate(c, pmcc.Cylinders.Select(b => pairs.Select(q => (byte)(useXor ? b[q.I] ^ b[q.J] : b[q.I])).ToArray()).ToArray());
        }

        static void SaveBinary(ProtectedTemplate template, string path)
        {
            using var writer = new BinaryWriter(File.Create(path));
            writer.Write(template.Cylinders.Length);
            writer.Write(template.Bits);
            foreach (var cylinder in template.Cylinders)
            {
                writer.Write(cylinder);
            }
        }

        static void SaveText(ProtectedTemplate template, string path) => File.WriteAllLines(path, template.Cylinders.Select(c => string.Concat(c)));

        static ProtectedTemplate LoadBinary(string path)
        {
            using var reader = new BinaryReader(File.OpenRead(path));
            int n = reader.ReadInt32(), bits = reader.ReadInt32();
            return new ProtectedTemplate(bits, Enumerable.Range(0, n).Select(_ => reader.ReadBytes(bits)).ToArray());
        }

        static ProtectedTemplate LoadText(string path, int bits)
        {
            var lines = File.ReadAllLines(path).Where(l => l.Length > 0).ToArray();
            if (lines.Any(l => l.Length != bits))
            {
                throw new Exception(string.Format("Every line of {0} must have {1} bits", path, bits));
            }
            return new ProtectedTemplate(bits, lines.Select(l => l.Select(ch => (byte)(ch - '0')).ToArray()).ToArray());
        }

        #endregion

        #region Matching

        static double MatchProtected(ProtectedTemplate a, ProtectedTemplate b)
        {
            var similarities = new double[a.Cylinders.Length, b.Cylinders.Length];
            for (int i = 0; i < a.Cylinders.Length; i++)
            {
                for (int j = 0; j < b.Cylinders.Length; j++)
                {
                    similarities[i, j] = 1 - a.Cylinders[i].Zip(b.Cylinders[j], (x, y) => x ^ y).Sum() / (double)a.Bits;
                }
            }
            return LocalSimilaritySort(similarities);
        }

        static double LocalSimilaritySort(double[,] similarities)
        {
            var p = Need(matchParameters, "match parameters");
            double z = 1 / (1 + Math.Exp(-p["TauP"] * (Math.Min(similarities.GetLength(0), similarities.GetLength(1)) - p["MuP"])));
            int nP = (int)Math.Min(p["MinNP"] + Math.Round(z * (p["MaxNP"] - p["MinNP"])), similarities.Length);
            var best = similarities.Cast<double>().OrderByDescending(s => s).Take(nP).ToArray();
            return 1 - (best.Length == 0 ? 0 : best.Average());
        }

        #endregion
    }
}
