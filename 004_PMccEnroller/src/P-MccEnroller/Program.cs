/*
 * Turns one minutiae template into a protected cylinder template and logs the result. Main needs
 * exactly five arguments. It loads the enroll parameters and transform into the SDK, picks a
 * reader by the input file's extension and a writer by the output template's extension, then
 * appends a result line to the output file. Any exception is printed and recorded as FAIL.
 */
using System;
using System.IO;

using BioLab.Biometrics.Mcc.Sdk;

namespace P_MccEnroller {
    class Program {
        static void Main(string[] args) {
            if (args.Length != 5) {
                Console.WriteLine("\n" +
                    "Syntax error.\n" +
                    "Use: P-MccEnroller <MinutiaeTemplateFile> <PMccTemplateFile> <PMccEnrollParametersFile> <KLTransformFile> <OutputFile>\n");
                return;
            }

            #region Read parameters

            string minutiaeTemplateFile = args[0];
            string pmccTemplateFile = args[1];
            string pmccEnrollParametersFile = args[2];
            string klTransformFile = args[3];
            string outputFile = args[4];

            #endregion

            bool ok = true;
            try {
                #region Initialize MCC SDK

                // This runs inside the try, so an unreadable parameter or transform file ends as a
                // FAIL line.
                MccSdk.SetPMccEnrollParameters(pmccEnrollParametersFile, klTransformFile);

                #endregion

                #region Extract protected template and save it to a file

                object pmccTemplate = null;
                // The extension match ignores case, so "Sample.IST" goes to the ISO reader.
                switch (Path.GetExtension(minutiaeTemplateFile).ToLowerInvariant()) {
                    case ".ist":
                        pmccTemplate = MccSdk.CreatePMccTemplateFromIsoTemplate(minutiaeTemplateFile);
                        break;

                    case ".txt":
                        pmccTemplate = MccSdk.CreatePMccTemplateFromTextTemplate(minutiaeTemplateFile);
                        break;

                    default:
                        // This is caught below, so an input such as "a.xyz" is logged as FAIL.
                        throw new Exception("Minutiae template file format not supported");
                }

                switch (Path.GetExtension(pmccTemplateFile).ToLowerInvariant()) {
                    case ".pmcc":
                        MccSdk.SavePMccTemplateToBinaryFile(pmccTemplate, pmccTemplateFile);
                        break;

                    case ".txt":
                        MccSdk.SavePMccTemplateToTextFile(pmccTemplate, pmccTemplateFile);
                        break;

                    default:
                        throw new Exception("Protected Cylinder template file format not supported");
                }

                #endregion

            } catch (Exception ex) {
                ok = false;
                Console.WriteLine(ex);
            }

            // This runs after the catch, so every five-argument run appends a line such as "a.ist
            // a.pmcc OK". It is outside the try, so an error writing this file is not caught.
            File.AppendAllText(outputFile, string.Format("{0} {1} {2}\r\n", minutiaeTemplateFile, pmccTemplateFile, ok ? "OK" : "FAIL"));
        }
    }
}
