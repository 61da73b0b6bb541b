/*
 * Builds a protected cylinder template from one fingerprint's minutiae template and a secret key,
 * saves it, and appends a status line to a log file. It first configures the SDK's enrollment
 * settings, then picks the loader from the input file's extension and the writer from the output
 * file's extension. Any exception in those steps is printed and logged as FAIL rather than ending
 * the run.
 */
using System;
using System.IO;
using BioLab.Biometrics.Mcc.Sdk;
using BioLab.Biometrics.Mcc.Base;

namespace _2P_MccEnroller
{
    class Program
    {
        static void Main(string[] args)
        {
            // With anything other than exactly seven arguments it only prints the usage text and
            // writes no log line.
            if (args.Length != 7)
            {
                Console.WriteLine("\nSyntax error.\nUse: 2P-MccEnroller <MinutiaeTemplateFile> <2PMccTemplateFile> <2PMccEnrollParametersFile> <KLTransformFile> <ParameterC> <SecretKey> <OutputFile>\n");
                return;
            }

            string minutiaeTemplateFilename = args[0];
            string mccTemplateFilename = args[1];
            string mccEnrollParametersFilename = args[2];
            string klTransformFilename = args[3];
            // These parses sit outside the try block, so a non-numeric value throws and ends the
            // program before anything is logged.
            int parameterC = Int32.Parse(args[4]);
            int secretKey = Int32.Parse(args[5]);
            string outputFilename = args[6];

            bool ok = true;

            try
            {
                // Runs before either creation call so the template is built under these settings.
                MccSdk.Set2PMccEnrollParameters(mccEnrollParametersFilename, klTransformFilename, parameterC, true);

                object mccTemplate = null;
                // The extension is lowercased, so a file named "a.IST" still takes the ISO branch.
                switch (Path.GetExtension(minutiaeTemplateFilename).ToLowerInvariant())
                {
                    case ".ist":
                        mccTemplate = MccSdk.Create2PMccTemplateFromIsoTemplate(minutiaeTemplateFilename, secretKey);
                        break;

                    case ".txt":
                        mccTemplate = MccSdk.Create2PMccTemplateFromTextTemplate(minutiaeTemplateFilename, secretKey);
                        break;

                    default:
                        throw new Exception("Minutiae template file format not supported");
                }

                switch (Path.GetExtension(mccTemplateFilename).ToLowerInvariant())
                {
                    case ".2pmcc":
                        MccSdk.Save2PMccTemplateToBinaryFile(mccTemplate, mccTemplateFilename);
                        break;

                    case ".txt":
                        MccSdk.Save2PMccTemplateToTextFile(mccTemplate, mccTemplateFilename);
                        break;

                    default:
                        throw new Exception("Protected Cylinder template file format not supported");
                }
            }
            catch (Exception e)
            {
                ok = false;
                Console.WriteLine(e);
            }
            // Runs after the try/catch, so every run that got past argument parsing adds a line
            // such as "a.ist a.2pmcc OK" or "a.ist a.2pmcc FAIL".
            File.AppendAllText(outputFilename, String.Format("{0} {1} {2}\r\n", minutiaeTemplateFilename, mccTemplateFilename, ok ? "OK" : "FAIL"));
        }
    }
}
