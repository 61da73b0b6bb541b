/*
 * Command-line tool that scores two 2P-MCC template files against each other with MccSdk and
 * appends one result line to an output file. Main checks the argument count and sets the optional
 * enroll parameters. It then sets the match parameters, loads both templates by file extension
 * through LoadCylinderTemplateFromFile, and matches them. Enroll parameters are set before loading
 * because text templates need them. Any exception inside the try is printed, and the line is
 * recorded as FAIL with score -1.
 */
using System;
using System.IO;
using System.Globalization;
using BioLab.Biometrics.Mcc.Sdk;

namespace _2P_MccMatcher
{
    class Program
    {
        static void Main(string[] args)
        {
            // Four arguments suffice for binary templates; seven are needed when text templates
            // also require enroll parameters, a transform file and C.
            if (args.Length != 4 && args.Length != 7)
            {
                Console.WriteLine("\nSyntax error.\nUse: 2P-MccMatcher <2PMccTemplateFile1> <2PMccTemplateFile2> <2PMccMatchParametersFile> <OutputFile> [2PMccEnrollParametersFile] [KLTransformFile] [ParameterC]\n");
                Console.WriteLine("[2PMccEnrollParametersFile], [KLTransformFile] and [ParameterC] are only needed to load 2PMccTemplateFiles stored in text format.\n");
                return;
            }

            String path1 = args[0];
            String path2 = args[1];
            String pathMatchParametersFile = args[2];
            String pathOutputFile = args[3];
            
            // [2PMccEnrollParametersFile], [KLTransformFile] and [ParameterC]
            String pathEnrollParametersFile = (args.Length == 7) ? args[4] : null;
            String pathTransform = (args.Length == 7) ? args[5] : null;
            // -1 means C was not given; a non-numeric value throws here, outside the try, so no
            // output line is written.
            int parameterC = (args.Length == 7) ? Int32.Parse(args[6]) : -1;

            Boolean noErrors = true;
            Double match = -1;
            try
            {
                // if the [2PMccEnrollParametersFile], [KLTransformFile], [ParameterC] are specified
                // then set the 2PMcc enroll parameters
                if ((pathEnrollParametersFile != null) && (pathTransform != null) && (parameterC != -1))
                {
                    // Runs only when all three optional arguments were given; a C of -1 on the
                    // command line is treated as absent.
                    MccSdk.Set2PMccEnrollParameters(pathEnrollParametersFile, pathTransform, parameterC, true);
                }

                // Set 2PMcc match parameters
                MccSdk.Set2PMccMatchParameters(pathMatchParametersFile);

                // Load the 2PMccTemplate files
                object c1 = LoadCylinderTemplateFromFile(path1);
                object c2 = LoadCylinderTemplateFromFile(path2);

                // Match the 2PMccTemplate files
                match = MccSdk.Match2PMccTemplates(c1, c2);
            }
            catch (Exception e)
            {
                noErrors = false;
                Console.WriteLine(e);
            }

            // Written even on failure, e.g. "a.txt b.txt FAIL -1"; the "R" format and invariant
            // culture keep the score round-trippable.
            File.AppendAllText(pathOutputFile, String.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3:R}\r\n", path1, path2, (noErrors) ? "OK" : "FAIL", match));
        }

        private static object LoadCylinderTemplateFromFile(String filePath)
        {
            object obj = null;
            // The comparison ignores case, so ".TXT" also loads as text.
            switch (Path.GetExtension(filePath).ToLowerInvariant())
            {
                case ".2pmcc":
                    // Load 2PMccTemplate from a binary file
                    obj = MccSdk.Load2PMccTemplateFromBinaryFile(filePath);
                    break;
                case ".txt":
                    // Load 2PMccTemplate from a text file
                    // Requires the 2P-Mcc enroll parameters to be set
                    obj = MccSdk.Load2PMccTemplateFromTextFile(filePath);
                    break;
                
                default:
                    // Main catches this and records the pair as FAIL.
                    throw new Exception("Template file format not supported");
            }
            return obj;
        }
    }
}
