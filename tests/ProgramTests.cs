/*
 * Runs the enroller and matcher programs end to end on small hand-made minutiae files and checks
 * the status each program writes to an output file. Each test writes its inputs into its own
 * temporary folder and calls Run once per program, always with F("out") as the output file. Run
 * reads only the last line of that file, so the result checked is the one from the run just made.
 * The parameter files come from the build folder. The fingers are built so that rotated or
 * re-encoded copies are expected to match at distance 0 and different fingers are not.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

namespace Tests
{
    public class ProgramTests
    {
        static readonly string Enroll = Sdk("EnrollParameters.txt"), Kl = Sdk("KLTransform.txt"), Match = Sdk("MatchParameters.txt");
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets a fresh temporary folder
        /// and its own out file.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory().FullName;

        static string Sdk(string name) => Path.Combine(AppContext.BaseDirectory, name);

        string F(string name) => Path.Combine(dir, name);

        // Each run gets its own copy of the program and the SDK, so their static parameters start unset as in a new process.
        class Process : AssemblyLoadContext
        {
            protected override Assembly Load(AssemblyName name)
            {
                var path = Sdk(name.Name + ".dll");
                // Returning null hands the name to the default context, so only DLLs found in the
                // build folder get a private copy.
                return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
            }
        }

        string Run(string program, params string[] args)
        {
            // The args array is wrapped in an object array so that Invoke passes it as the single
            // string[] parameter of Main.
            new Process().LoadFromAssemblyName(new AssemblyName(program)).EntryPoint.Invoke(null, new object[] { args });
            // Drops the first two space-separated words of the last line of out, leaving the
            // status and any number, such as "OK 0.3125". The file read is always F("out"), so
            // every call must name it as its output.
            return string.Join(" ", File.ReadLines(F("out")).Last().Split(' ').Skip(2));
        }

        static double Distance(string result)
        {
            Assert.StartsWith("OK ", result);
            return double.Parse(result.Substring(3), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes the count line first, then one "X Y D" line per minutia; the R format keeps the
        /// radian directions exact.
        /// </summary>
        void WriteMinutiae(string name, (double X, double Y, double D)[] minutiae) => File.WriteAllLines(F(name),
            minutiae.Select(m => string.Format(CultureInfo.InvariantCulture, "{0} {1} {2:R}", m.X, m.Y, m.D)).Prepend(minutiae.Length.ToString()));

        void WriteFingers()
        {
            (double X, double Y, double D)[] a = { (100, 100, 0.5), (130, 110, 1.2), (90, 140, 2.0), (150, 150, 0.3), (120, 80, 4.0), (160, 120, 5.5) };
            WriteMinutiae("a.txt", a);
            // Moves each (x, y) to (y + 300, 300 - x) and adds π/2 to its direction, a quarter
            // turn plus a shift that keeps every distance and relative direction, so matching
            // against a is expected to give 0.
            WriteMinutiae("turned.txt", a.Select(m => (m.Y + 300, 300 - m.X, m.D + Math.PI / 2)).ToArray());
            var b = new[] { (200, 210, 20), (230, 190, 100), (180, 250, 200), (260, 240, 50), (215, 170, 150), (250, 280, 230) };
            // The third number is an angle in units of 2π/256, as in the ISO record, so bm.txt and
            // b.ist describe the same minutiae.
            WriteMinutiae("bm.txt", b.Select(m => ((double)m.Item1, (double)m.Item2, m.Item3 * 2 * Math.PI / 256)).ToArray());
            // Byte 27 holds the minutia count 6; the 27 bytes before it are left zero.
            var iso = new byte[27].Concat(new byte[] { 6 }).ToList();
            foreach (var (x, y, angle) in b)
            {
                // Each minutia takes six bytes: x % 3 in the top two bits of the first byte and
                // the high bits of x below them, the low byte of x, y high and low, the angle, and
                // 60. For x = 200 the first two bytes are 128 and 200.
                iso.AddRange(new byte[] { (byte)(x % 3 << 6 | x >> 8), (byte)x, (byte)(y >> 8), (byte)y, (byte)angle, 60 });
            }
            File.WriteAllBytes(F("b.ist"), iso.ToArray());
        }

        [Fact]
        public void PMccEnrollerAndMatcher()
        {
            WriteFingers();
            Assert.Equal("OK", Run("P-MccEnroller", F("a.txt"), F("a.pmcc"), Enroll, Kl, F("out")));
            Assert.Equal("OK", Run("P-MccEnroller", F("b.ist"), F("b.txt"), Enroll, Kl, F("out")));
            Assert.Equal("OK", Run("P-MccEnroller", F("bm.txt"), F("b.pmcc"), Enroll, Kl, F("out")));
            Assert.Equal("OK", Run("P-MccEnroller", F("turned.txt"), F("turned.pmcc"), Enroll, Kl, F("out")));
            Assert.Equal("OK 0", Run("P-MccMatcher", F("a.pmcc"), F("turned.pmcc"), Match, F("out")));
            // b.txt is a text template, so the enroll parameters and KL transform follow the
            // output file for reading it.
            Assert.Equal("OK 0", Run("P-MccMatcher", F("b.pmcc"), F("b.txt"), Match, F("out"), Enroll, Kl));
            Assert.True(Distance(Run("P-MccMatcher", F("a.pmcc"), F("b.txt"), Match, F("out"), Enroll, Kl)) > 0);
        }

        [Fact]
        public void TwoPMccEnrollerAndMatcher()
        {
            WriteFingers();
            Assert.Equal("OK", Run("2P-MccEnroller", F("a.txt"), F("a1.2pmcc"), Enroll, Kl, "16", "1", F("out")));
            Assert.Equal("OK", Run("2P-MccEnroller", F("a.txt"), F("a2.txt"), Enroll, Kl, "16", "2", F("out")));
            Assert.Equal("OK", Run("2P-MccEnroller", F("b.ist"), F("b1.2pmcc"), Enroll, Kl, "16", "1", F("out")));
            Assert.Equal("OK 0", Run("2P-MccMatcher", F("a1.2pmcc"), F("a1.2pmcc"), Match, F("out")));
            // a1 and a2 come from the same minutiae but differ in the last enroll number, so their
            // distance is expected to be above 0.
            Assert.True(Distance(Run("2P-MccMatcher", F("a1.2pmcc"), F("a2.txt"), Match, F("out"), Enroll, Kl, "16")) > 0);
            Assert.True(Distance(Run("2P-MccMatcher", F("a1.2pmcc"), F("b1.2pmcc"), Match, F("out"))) > 0);
        }

        void WriteMccTemplates()
        {
            File.WriteAllText(F("c.txt"), "3\n10 10 0\n20 20 1\n30 30 2\n");
            using var writer = new BinaryWriter(File.Create(F("d.mcc")));
            writer.Write(3);
            // 64 is the cell count of every cylinder; each minutia is then three doubles followed
            // by 64 zero cells.
            writer.Write(64);
            for (int i = 0; i < 3; i++)
            {
                writer.Write((double)i);
                writer.Write((double)i);
                writer.Write((double)i);
                writer.Write(new byte[64]);
            }
        }

        [Fact]
        public void MccMatcherUsingExternalLocalSimilaritiesGivesLocalSimilaritySort()
        {
            WriteMccTemplates();
            File.WriteAllText(F("ls.txt"), "3\n3\n1\t0.5\t0.25\n0.75\t0\t0\n0\t0.5\t0\n");
            // nP = 4 + round(Z(3) * 8) = 4: the mean of 1, 0.75, 0.5 and 0.5 is 0.6875.
            Assert.Equal("OK 0.3125", Run("MccMatcherUsingExternalLocalSimilarities", F("c.txt"), F("d.mcc"), F("ls.txt"), Match, F("out"), Enroll));
        }

        [Fact]
        public void BadInputsAppendFail()
        {
            WriteFingers();
            WriteMccTemplates();
            // Only two rows for templates of three minutiae each, so the matrix size does not fit.
            File.WriteAllText(F("ls.txt"), "2\n3\n1\t0.5\t0.25\n0.75\t0\t0\n");
            Assert.Equal("OK", Run("P-MccEnroller", F("a.txt"), F("a.txt.txt"), Enroll, Kl, F("out")));
            // The text template is given without the enroll parameters and KL transform, and FAIL
            // -1 is expected.
            Assert.Equal("FAIL -1", Run("P-MccMatcher", F("a.txt.txt"), F("a.txt.txt"), Match, F("out")));
            Assert.Equal("FAIL -1", Run("MccMatcherUsingExternalLocalSimilarities", F("c.txt"), F("d.mcc"), F("ls.txt"), Match, F("out")));
            Assert.Equal("FAIL -1", Run("2P-MccMatcher", F("a.txt.txt"), F("a.txt.txt"), Match, F("out"), Enroll, Kl, "32"));
            // b.ist is a minutiae file, not a 2P-MCC template.
            Assert.Equal("FAIL -1", Run("2P-MccMatcher", F("b.ist"), F("b.ist"), Match, F("out")));
            Assert.Equal("FAIL -1", Run("MccMatcherUsingExternalLocalSimilarities", F("d.mcc"), F("d.mcc"), F("ls.txt"), Match, F("out")));
        }
    }
}
