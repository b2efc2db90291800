/*
 * Runs Main end to end on freshly generated inputs. On success it checks the saved clip XML's
 * stream and EP entry counts and fixed byte ranges of the CLP file. It then checks that wrong
 * arguments and a missing input give exit codes 2 and 1, with their messages on stderr.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using ClipBuilder;
using Xunit;

namespace Tests
{
	public class CClipBuilderTests
	{
		/// <summary>
		/// The order is the one Main reads: es.lst, sci.xml, mark.xml, clip.xml, out.clp.
		/// </summary>
		static string[] Args(string dir) => new[] {
			Path.Combine(dir, "es.lst"), Path.Combine(dir, "sci.xml"), Path.Combine(dir, "mark.xml"),
			Path.Combine(dir, "clip.xml"), Path.Combine(dir, "out.clp") };

		[Fact]
		public void MainWritesClipXmlAndClp()
		{
			string dir = CInputFiles.Write();
			Assert.Equal(0, CClipBuilder.Main(Args(dir)));

			XmlDocument clip = new XmlDocument();
			clip.Load(Path.Combine(dir, "clip.xml"));
			Assert.Equal(3, clip.SelectNodes("/clip/SequenceInfo/Stream").Count);
			// Two EP_V entries come out because the video .xui flags pictures 5 and 9 as entry
			// points but not picture 6.
			Assert.Equal(2, clip.SelectNodes("//Stream[@stream_id='0xE0']/CPI/EP_map/EP_V").Count);
			Assert.Equal(2, clip.SelectNodes("//Stream[@private_stream_id='0x80']/CPI/EP_map/EP_S").Count);

			byte[] clp = File.ReadAllBytes(Path.Combine(dir, "out.clp"));
			Assert.Equal("CLPI0088", Encoding.ASCII.GetString(clp, 0, 8));
			// video stream: static info 720x480 (1) at frame rate 4, aspect ratio 2 without cc
			Assert.Equal(Convert.FromHexString("E0000000000814200000000000"), clp[66..79]);
			// first video EP entry: index 2 - 1, copy 0x7, PTS 90000, picture 5
			Assert.Equal(Convert.FromHexString("400E00015F9000000005"), clp[142..152]);
		}

		[Fact]
		public void MainReportsWrongArgumentsAndFailuresOnStderr()
		{
			string dir = CInputFiles.Write();
			// Without es.lst the conversion throws, so Main returns 1 before the CLP writer runs,
			// and out.clp never appears.
			File.Delete(Path.Combine(dir, "es.lst"));
			StringWriter error = new StringWriter();
			TextWriter standardError = Console.Error;
			Console.SetError(error);
			try
			{
				Assert.Equal(2, CClipBuilder.Main(new[] { "es.lst" }));
				Assert.Equal(1, CClipBuilder.Main(Args(dir)));
			}
			finally
			{
				// Restored in finally so a failed assertion does not leave Console.Error pointing
				// at the StringWriter for later tests.
				Console.SetError(standardError);
			}
			string[] lines = error.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
			Assert.StartsWith("usage:", lines[0]);
			Assert.Equal("Failed to open \"es.lst\" file.", lines[1]);
			Assert.False(File.Exists(Path.Combine(dir, "out.clp")));
		}
	}
}
