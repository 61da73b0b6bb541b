/*
 * Matches two MCC templates using a local similarity matrix read from a tab-separated text file,
 * then appends one result line to the output file. Main sets the optional enroll parameters and
 * the match parameters first, then loads both templates by file extension and loads the matrix,
 * and finally calls MccSdk.MatchMccTemplates. Any exception in these steps is printed and recorded
 * as FAIL.
 */
using System;
using System.Globalization;
using System.IO;
using BioLab.Biometrics.Mcc.Sdk;

namespace MccMatcherUsingExternalLocalSimilarities
{
    class Program
    {
        static void Main(string[] args)
        {
            // Exactly five or six arguments are accepted; the sixth is the enroll parameters file.
            if ((args.Length != 5) && (args.Length != 6))
            {
                Console.WriteLine("\nSyntax error.\nUse: MccMatcherUsingExternalLocalSimilarities <MccTemplateFile1> <MccTemplateFile2> <LocalSimilarityFile> <MccMatchParametersFile> <OutputFile> [MccEnrollParametersFile]\n");
                Console.WriteLine("[MccEnrollParametersFile] is only needed to load MccTemplateFiles stored in text format.\n");
                return;
            }

            var mccTemplate1FilePath = args[0];
            var mccTemplate2FilePath = args[1];
            var localSimilarityFilePath = args[2];
            var mccMatchParametersFilePath = args[3];
            var outputFilePath = args[4];
            // A null value here makes Main skip setting the enroll parameters.
            var mccEnrollParametersFilePath = args.Length == 6 ? args[5] : null;

            var successful = true;
            // If any step throws, the output line keeps this -1 distance.
            double matchingDistance = -1;
            try
            {
                if (mccEnrollParametersFilePath != null)
                {
                    // This runs before the templates load, because the usage text says text-format
                    // templates need these parameters.
                    MccSdk.SetMccEnrollParameters(mccEnrollParametersFilePath);
                }

                MccSdk.SetMccMatchParameters(mccMatchParametersFilePath);
                var mccTemplate1 = LoadCylinderTemplateFromFile(mccTemplate1FilePath);
                var mccTemplate2 = LoadCylinderTemplateFromFile(mccTemplate2FilePath);
                var localSimilarity = LoadMatrixFromTextFile(localSimilarityFilePath);
                matchingDistance = MccSdk.MatchMccTemplates(mccTemplate1, mccTemplate2, localSimilarity);
            }
            catch (Exception exception)
            {
                // Nothing is rethrown, so the output line is still appended after a failure.
                successful = false;
                Console.WriteLine(exception);
            }

            //Write output file
            File.AppendAllText(outputFilePath, string.Format(CultureInfo.InvariantCulture,
                                                              "{0} {1} {2} {3:R}\r\n",
                                                              mccTemplate1FilePath,
                                                              mccTemplate2FilePath,
                                                              successful ? "OK" : "FAIL",
                                                              matchingDistance));

        }

        /// <summary>
        /// Picks the loader from the lowercased extension, so "a.MCC" loads as binary and "a.TXT"
        /// as text.
        /// </summary>
        private static object LoadCylinderTemplateFromFile(string filePath)
        {
            object template = null;
            switch (Path.GetExtension(filePath).ToLowerInvariant())
            {
                case ".mcc":
                    template = MccSdk.LoadMccTemplateFromBinaryFile(filePath);
                    break;
                case ".txt":
                    template = MccSdk.LoadMccTemplateFromTextFile(filePath);
                    break;
                default:
                    // Any other extension ends up in Main's catch, which writes FAIL.
                    throw new Exception("Template file format not supported");
            }

            return template;
        }

        /// <summary>
        /// Reads a matrix of doubles from a txt file. Format: Integers in lines 1 and 2
        /// indicate the number of rows and columns and all other lines correspond to
        /// each row of the matrix with the columns separated by tabs.
        /// </summary>
        /// <param name="filePath">Text file with matrix</param>
        /// <returns>Double matrix read from file</returns>
        private static double[,] LoadMatrixFromTextFile(string filePath)
        {
            var fileLines = File.ReadAllLines(filePath);
            
            //Create a double matrix to store the local similarities retrieved from the file
            var numMinutiae1 = int.Parse(fileLines[0]);
            var numMinutiae2 = int.Parse(fileLines[1]);
            var localSimilarity = new double[numMinutiae1, numMinutiae2];
            var fileLinesOffset = 2;
            for (var i = 0; i < numMinutiae1; i++)
            {
                // RemoveEmptyEntries drops empty fields from repeated or trailing tabs, so they do
                // not count as extra columns.
                var splittedLine = fileLines[fileLinesOffset + i].Split(new [] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // A row with the wrong number of values throws. Too few rows make the index above
                // go out of range, and lines after the last row are ignored.
                if (splittedLine.Length != numMinutiae2)
                {
                    throw new Exception("Local similarity file corrupted.");
                }

                for (var j = 0; j < numMinutiae2; j++)
                {
                    // Invariant culture means values must use '.' as the decimal separator,
                    // whatever the machine's locale.
                    localSimilarity[i, j] = double.Parse(splittedLine[j], CultureInfo.InvariantCulture);
                }
            }

            return localSimilarity;
        }
    }
}
