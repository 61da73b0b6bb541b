/*
 * Matches two P-MCC templates and appends one result line to an output file. Main sets the SDK's
 * enroll parameters when both optional paths are given, then the match parameters, loads each
 * template through LoadCylinderTemplateFromFile and asks the SDK for a dissimilarity. An exception
 * marks the result FAIL, but the line is still appended.
 */
#region Using directives
using System;
using System.Globalization;
using System.IO;
using Mcc = BioLab.Biometrics.Mcc.Sdk.MccSdk;
#endregion

namespace P_MccMatcher
{
	class Program
	{
		static void Main(string[] args)
		{
			// Five arguments are rejected, since an enroll parameters file is used only together
			// with a KL transform file.
			if (args.Length != 4 && args.Length != 6)
			{
				Console.WriteLine("\nSyntax error.\nUse: P-MccMatcher <PMccTemplateFile1> <PMccTemplateFile2> <PMccMatchParametersFile> <OutputFile> [PMccEnrollParametersFile] [KLTransformFile]\n");
				Console.WriteLine("[PMccEnrollParametersFile] and [KLTransformFile] are only needed to load PMccTemplateFiles stored in text format.\n");
				return;
			}

			string pmccTemplateFilePath1 = args[0];
			string pmccTemplateFilePath2 = args[1];
			string pmccMatchParametersFilePath = args[2];
			string outputFilePath = args[3];
			// With four arguments both paths stay null, which skips the enroll setup below.
			string pmccEnrollParametersFilePath = args.Length == 6 ? args[4] : null;
			string klTransformFilePath = args.Length == 6 ? args[5] : null;

			bool success = true;

			// Stays -1 when any step throws, so failed rows end in "FAIL -1".
			double dissimilarity = -1.0;

			try
			{
				if (pmccEnrollParametersFilePath != null && klTransformFilePath != null)
				{
					Mcc.SetPMccEnrollParameters(pmccEnrollParametersFilePath, klTransformFilePath);
				}

				Mcc.SetPMccMatchParameters(pmccMatchParametersFilePath);

				object template1 = LoadCylinderTemplateFromFile(pmccTemplateFilePath1);
				object template2 = LoadCylinderTemplateFromFile(pmccTemplateFilePath2);
				dissimilarity = Mcc.MatchPMccTemplates(template1, template2);
			}
			catch (Exception ex)
			{
				success = false;

				// The error is only printed, so the output line below is still written.
				Console.WriteLine(ex);
			}

			//NOTE: Dissimilarity is rounded (to a string) in this call. We use "R" in order to avoid rounding.
			File.AppendAllText(outputFilePath, string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3:R}\r\n", pmccTemplateFilePath1, pmccTemplateFilePath2, success ? "OK" : "FAIL", dissimilarity));
		}

		static object LoadCylinderTemplateFromFile(string filePath)
		{
			object template = null;
			// Lowercasing makes ".PMCC" and ".Txt" match too; a path without an extension falls to
			// the default case.
			switch (Path.GetExtension(filePath).ToLowerInvariant())
			{
				case ".pmcc":
					template = Mcc.LoadPMccTemplateFromBinaryFile(filePath);
					break;
				case ".txt":
					template = Mcc.LoadPMccTemplateFromTextFile(filePath);
					break;
				default:
					throw new Exception("Template file format not supported");
			}

			return template;
		}
	}
}
