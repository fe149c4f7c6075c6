/*
 * Converts a list of TIFF images into one PDF/A-1a file with iTextSharp, run as a console program.
 * Main collects the output name and image names from the arguments and an optional config file,
 * then calls convert, which writes one scaled image per page. Convert then adds the sRGB output
 * intent, the structure root and the metadata before closing the document. Every failure path
 * writes a message to standard error and sets Environment.ExitCode to one of the negative codes.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Tiff2PDFConverter
{
	/// <summary>
	/// Tiff2PDFConverter consoleprogramm to converter Tiff files into a PDF/A file with iTextSharp library.
	/// </summary>
	class Converter
	{
		private static string producer = "Fabrikam Tiff To PDF/A Converter";
		private static string version  = " Version 1.2 2008/12 ";

		/// <summary>
		/// Exit codes are only ever written to Environment.ExitCode; no method returns them.
		/// </summary>
		private static int ExitCode_Succes		  = 0;
		private static int ExitCode_ParameterError = -1;
		private static int ExitCode_PDFError		= -2;
		private static int ExitCode_TiffError		 = -3;
		private static int ExitCode_ConfigFileError = -4;
		
		/// <summary>
		/// Name of the embedded resource that convert reads the ICC profile from; it must match the
		/// resource name exactly as it is embedded in the assembly.
		/// </summary>
		private static string RGBProfileName = "Tiff2PDFConverter.srgb.profile";

		/// <summary>
		/// Option prefixes with the value attached directly, so "-pout.pdf" yields "out.pdf" and a
		/// bare "-p" is rejected as empty.
		/// </summary>
		private static string PDFFILE   = "-p";
		private static string configFILE = "-c";

		[STAThread]
		static void Main(string[] args)
		{
			string    pdfFileName = null;
			string    configFileName = null;
			ArrayList TiffFiles = new ArrayList();

			System.Console.WriteLine(producer + version);
			System.Console.WriteLine("© 2008 Contoso www.contoso.example");

			// Any argument that starts with neither prefix is taken as an image path; if an option
			// is repeated, the last value wins.
			foreach (string arg in args)
			{
				if (arg.StartsWith(PDFFILE))
				{
					pdfFileName = arg.Substring(PDFFILE.Length);
					if (pdfFileName == null || pdfFileName == String.Empty)
					{
						outputExit("PDF file name is not specified.");
						usage();
						return;
					}
				}
				else if (arg.StartsWith(configFILE))
				{
					configFileName = arg.Substring(configFILE.Length);
					if (configFileName == null || configFileName == String.Empty)
					{
						outputExit("config file name is not specified.");
						usage();
						return;
					}
				}
				else
				{
					TiffFiles.Add(arg);
				}
			}

			// Names from the config file are appended after those from the command line, so the
			// count check below sees both sources.
			if (configFileName != null)
				if (!readConfigFile(configFileName, ref TiffFiles))
					return;

			if (TiffFiles.Count == 0)
			{
				outputExit("No Tiff files specified.");
				usage();
				return;
			}

			if (pdfFileName == null)
			{
				outputExit("No PDF file specified.");
				usage();
				return;
			}

			System.Console.WriteLine("Start conversion of " + TiffFiles.Count + " Tiff files to PDF.");
			System.Console.WriteLine("PDF file name: " + pdfFileName);

			// Convert handles its own failures and returns false; this catch only sees exceptions
			// thrown outside its try block, such as from document.Close.
			try 
			{ 
				if (!convert(pdfFileName, TiffFiles))
					return;
			}
			catch (Exception ex)
			{
				outputExit(ex.Message);
				Environment.ExitCode = ExitCode_PDFError;
				return;
			}

			// Success is set only here; every other return leaves the code set by usage,
			// readConfigFile or convert.
			Environment.ExitCode = ExitCode_Succes;
		}

		/// <summary>
		/// Read config file. Holds all the file names to process.
		/// </summary>
		private static bool readConfigFile(string fileName, ref ArrayList TiffFiles)
		{
			try
			{
				using (TextReader txRd = new StreamReader(fileName))
				{
					while (true)
					{
						string line = txRd.ReadLine();
						if (line == null)
							break;
						// Each line is trimmed and blank lines are skipped, so every non-empty
						// line becomes one image path.
						line = line.Trim();
						if (line.Length > 0)
							TiffFiles.Add(line);
					}
				}
			}
			catch (Exception ex)
			{
				outputExit("Config file '" + fileName + "' could not be read! Error:" + ex.ToString());
				Environment.ExitCode = ExitCode_ConfigFileError;
				return false;
			}
			return true;
		}

		/// <summary>
		///  output the usage of console programm
		/// </summary>
		private static void usage()
		{
			System.Console.WriteLine();
			System.Console.WriteLine("usage:");
			System.Console.WriteLine("Tiff2PDFConverter.exe -p(PDFFileName) -c(ConfigFileName) [TiffFile]* ");
			System.Console.WriteLine("");
			System.Console.WriteLine("Please make sure that all file names are enclosed in an opening and ");
			System.Console.WriteLine("closing \".");
			System.Console.WriteLine("");
			System.Console.WriteLine("example 1:");
			System.Console.WriteLine("Tiff2PDFConverter.exe -p\"c:\\temp\\out.pdf\" -c\"c:\\temp\\config.txt\" ");
			System.Console.WriteLine("example 2:");
			System.Console.WriteLine("Tiff2PDFConverter.exe -p\"c:\\out.pdf\"  \"c:\\1.tif\" \"c:\\2.tif\" \"c:\\3.tif\" ");
			// Because usage sets the parameter error code, callers only need to print their
			// message and return.
			Environment.ExitCode = ExitCode_ParameterError;
		}

		/// <summary>
		///  output an error message
		/// </summary>
		private static void outputExit(string message)
		{
			Console.Error.WriteLine("Error: " + message);
		}

		/// <summary>
		/// Convert a list of Tiff Files into a PDF File.
		/// </summary>
		/// <param name="pdfFileName"> PDF file name</param>
		/// <param name="TiffFiles">array with names of tiff files to convert</param>
		public static bool convert(string pdfFileName, ArrayList TiffFiles)
		{
			Document    document = new Document();

			try
			{
				PdfWriter writer = PdfWriter.GetInstance(document, new FileStream(pdfFileName, FileMode.Create)); 
				// Conformance is set before document.Open.
				writer.PdfxConformance = PdfWriter.PDFA1A;
				System.Console.WriteLine("File '" + pdfFileName + "' created.");

				document.Open();

				foreach (string tiffFile in TiffFiles)
				{
					// Relative paths resolve against the current working directory, not the
					// executable's directory.
					iTextSharp.text.Image img = iTextSharp.text.Image.GetInstance(Path.GetFullPath(tiffFile));
					// Leaves a 10-point margin in total: on a default A4 page of 595 by 842
					// points, the image fits inside 585 by 832, keeping its aspect ratio.
					img.ScaleToFit((document.PageSize.Width - 10), (document.PageSize.Height - 10));
					document.Add(img);
					// Starts a new page after each image, so each image gets a page of its own.
					document.NewPage();
					System.Console.WriteLine("Image '" + tiffFile + "' added.");
				}

				//	create the output intent for version PDF/A
				PdfDictionary intent = new PdfDictionary(PdfName.Outputintent);
				intent.Put(PdfName.Outputconditionidentifier, new PdfString("sRGB IEC61966-2.1"));
				intent.Put(PdfName.Info, new PdfString("sRGB IEC61966-2.1"));
				PdfDictionary mark = new PdfDictionary();
				mark.Put(PdfName.Marked, new PdfBoolean(true));
				intent.Put(PdfName.S, PdfName.GtsPdfa1);
				// GetManifestResourceStream returns null when no resource has that name.
				IccProfile icc = IccProfile.GetInstance(getFileInManifest(RGBProfileName));

				PdfIccBased      dest = new PdfIccBased(icc);
				dest.Remove(PdfName.Alternate);
				// The profile stream is written into the body, and the intent refers to it
				// indirectly.
				intent.Put(PdfName.Destoutputprofile, writer.AddToBody(dest).IndirectReference);
				writer.ExtraCatalog.Put(PdfName.Outputintents, new PdfArray(intent));

				PdfDictionary      struc = new PdfDictionary();
				struc.Put(PdfName.TYPE, PdfName.Structtreeroot);
				// The structure root and mark info are put into the catalog of this PDF/A-1a file.
				writer.ExtraCatalog.Put(PdfName.Structtreeroot, struc);
				writer.ExtraCatalog.Put(PdfName.Markinfo, mark);
				writer.Info.Remove(PdfName.Creationdate);
				writer.Info.Remove(PdfName.Moddate);
				writer.Info.Put(PdfName.Producer, new PdfString(producer));
				writer.CreateXmpMetadata();

				System.Console.WriteLine("PDF header added.");
			}
			catch (DocumentException de)
			{
				outputExit(de.Message);
				Environment.ExitCode = ExitCode_PDFError;
				return false;
			}
			catch (IOException ioe)
			{
				outputExit(ioe.Message);
				Environment.ExitCode = ExitCode_PDFError;
				return false;
			}
			catch (Exception ex)
			{
				outputExit(ex.Message);
				Environment.ExitCode = ExitCode_TiffError;
				return false;
			}

			// Closing the document writes the collected pages and catalog entries to the file, so
			// all writer changes above must come first.
			document.Close();
			document = null;
			System.GC.Collect();
			System.GC.WaitForPendingFinalizers();
			System.Console.WriteLine("PDF creation succeeded.");
			return true;
		}

		private static string getExeDir()
		{
			Assembly asm = Assembly.GetAssembly(typeof(Converter));
			// Cuts the module file name off the assembly path, so "C:\app\conv.exe" gives
			// "C:\app\" with its trailing separator.
			return asm.Location.Substring(0, asm.Location.Length - asm.ManifestModule.Name.Length);
		}

		private static Stream getFileInManifest(string fileName)
		{
			Assembly asm = Assembly.GetAssembly(typeof(Converter));
			return asm.GetManifestResourceStream(fileName);
		}
	}
}
