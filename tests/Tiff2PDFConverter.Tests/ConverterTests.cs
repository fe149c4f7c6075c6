/*
 * Runs the built converter as a separate dotnet process inside a fresh temporary folder seeded
 * with the TIFFs from the test output's data folder, then checks its exit code, standard error,
 * usage text and the PDF it writes. The constructor creates and fills the folder before each test
 * and Dispose deletes it recursively afterwards, so every test sees the same files. run passes
 * each argument separately and returns the exit code with both captured streams.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using iTextSharp.text.pdf;
using Xunit;

namespace Tiff2PDFConverter.Tests
{
	/// <summary>
	/// Starts the built Tiff2PDFConverter as a user does, in a new working folder that holds the test TIFFs.
	/// </summary>
	public class ConverterTests : IDisposable
	{
		private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		public ConverterTests()
		{
			Directory.CreateDirectory(folder);
			foreach (string tif in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "data")))
				File.Copy(tif, Path.Combine(folder, Path.GetFileName(tif)));
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		private (int exitCode, string stdout, string stderr) run(params string[] args)
		{
			ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
			start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Tiff2PDFConverter.dll"));
			foreach (string arg in args)
				start.ArgumentList.Add(arg);
			using (Process process = Process.Start(start))
			{
				// Standard error is drained asynchronously while standard output is read, so a
				// full pipe buffer on either stream cannot stall the child while this side waits
				// on the other.
				var stderr = process.StandardError.ReadToEndAsync();
				string stdout = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return (process.ExitCode, stdout, stderr.Result);
			}
		}

		[Theory]
		[InlineData("Error: PDF file name is not specified.", "-p", "page1.tif")]
		[InlineData("Error: config file name is not specified.", "-pout.pdf", "-c")]
		[InlineData("Error: No Tiff files specified.", "-pout.pdf")]
		[InlineData("Error: No PDF file specified.", "page1.tif")]
		public void ParameterErrorPrintsErrorAndUsage(string error, params string[] args)
		{
			var result = run(args);
			// Every parameter error is expected to exit with 255 and to write nothing to the
			// working folder.
			Assert.Equal(255, result.exitCode);
			Assert.Equal(error, result.stderr.Trim());
			Assert.Contains("usage:", result.stdout);
			Assert.False(File.Exists(Path.Combine(folder, "out.pdf")));
		}

		[Fact]
		public void TiffsOnCommandLineBecomeOnePdfA()
		{
			var result = run("-pout.pdf", "page1.tif", "page2.tif");
			Assert.Equal(0, result.exitCode);
			Assert.Equal("", result.stderr);

			PdfReader reader = new PdfReader(Path.Combine(folder, "out.pdf"));
			Assert.Equal(2, reader.NumberOfPages);
			// PDF/A is checked through the first output intent, which must be GTS_PDFA1 and carry
			// an embedded destination profile.
			PdfDictionary intent = ((PdfArray)reader.Catalog.GetDirectObject(PdfName.Outputintents)).GetAsDict(0);
			Assert.Equal(PdfName.GtsPdfa1, intent.GetDirectObject(PdfName.S));
			Assert.NotNull(intent.GetDirectObject(PdfName.Destoutputprofile));
			string xmp = Encoding.UTF8.GetString(reader.Metadata);
			Assert.Contains("<pdfaid:part>1</pdfaid:part>", xmp);
			Assert.Contains("<pdfaid:conformance>A</pdfaid:conformance>", xmp);
			Assert.Equal("Fabrikam Tiff To PDF/A Converter", reader.Info["Producer"]);
			reader.Close();
		}

		[Fact]
		public void ConfigFileNamesJoinCommandLine()
		{
			// Padded names and a blank line, plus page2.tif again on the command line, must yield
			// three pages, so trimming, blank-line skipping and duplicate names are all exercised.
			File.WriteAllText(Path.Combine(folder, "config.txt"), "  page1.tif  \n\npage2.tif\n");
			var result = run("-pout.pdf", "-cconfig.txt", "page2.tif");
			Assert.Equal(0, result.exitCode);

			PdfReader reader = new PdfReader(Path.Combine(folder, "out.pdf"));
			Assert.Equal(3, reader.NumberOfPages);
			reader.Close();
		}

		/// <summary>
		/// Each failure kind has its own exit code: 252 for a missing config file, 254 for a
		/// missing TIFF, 253 for a 16-bit TIFF.
		/// </summary>
		[Theory]
		[InlineData(252, "-pout.pdf", "-cmissing.txt")]
		[InlineData(254, "-pout.pdf", "missing.tif")]
		[InlineData(253, "-pout.pdf", "16bit.tif")]
		public void FailureGivesItsExitCode(int exitCode, params string[] args)
		{
			var result = run(args);
			Assert.Equal(exitCode, result.exitCode);
			Assert.StartsWith("Error: ", result.stderr);
		}
	}
}
