using System;
using System.IO;
using System.Xml;
using ClpWriter;
using XmlConverter;
using Xunit;

namespace Tests
{
	public class CClpWriterTests
	{
		// Converts the test inputs, lets the test change the clip XML, and saves it.
		static (string clip, string clp, string mark) Inputs(Action<XmlDocument> change = null)
		{
			string dir = CInputFiles.Write();
			XmlDocument document = new CXmlConverter().Convert(Path.Combine(dir, "es.lst"), Path.Combine(dir, "sci.xml"));
			change?.Invoke(document);
			document.Save(Path.Combine(dir, "clip.xml"));
			return (Path.Combine(dir, "clip.xml"), Path.Combine(dir, "out.clp"), Path.Combine(dir, "mark.xml"));
		}

		static byte[] Hex(string text) => Convert.FromHexString(text.Replace(" ", ""));

		[Fact]
		public void WriteClpWritesSectionsStaticInfoAndEpMapsOnce()
		{
			var (clip, clp, mark) = Inputs();
			CClpWriter writer = new CClpWriter(clip, clp, mark);
			Assert.True(writer.WriteCLP());
			Assert.False(writer.WriteCLP());

			byte[] bytes = File.ReadAllBytes(clp);
			Assert.Equal(182, bytes.Length);
			// header slots: the starts of SequenceInfo, of the grain info and of CPI, whose type 1 follows its length
			Assert.Equal(Hex("00000030 0000006C 00000072"), bytes[8..20]);
			Assert.Equal(Hex("0001"), bytes[0x76..0x78]);
			// the video, audio and subtitle streams' static info
			Assert.Equal(Hex("E0 00 00000008 14 20 00000000 00 00" +
				"BD 00 00000008 F0 00 6A61 02 01 00 00" +
				"BD 80 00000008 F0 00 656E 00 10 00 00"), bytes[66..108]);
			// two EP maps, video and subtitle, each with two entries at 22 and 42 from the map's start
			Assert.Equal(Hex("00 02 E0 00 00000002 00000016 BD 80 00000002 0000002A"), bytes[120..142]);
			Assert.Equal(Hex("800600020F58 00000009"), bytes[152..162]);
			// only the subtitle entry at the Chapter mark's PTS carries the chapter flag
			Assert.Equal(Hex("000000015F90 00000002 800000020F58 00000032"), bytes[162..182]);
		}

		[Theory]
		[InlineData("//aspect_ratio", "15", typeof(Exception))]
		[InlineData("//lfe_existence", "2", typeof(CommonLibrary.CStaticMethods.InvalidValueException))]
		[InlineData("//EP_V[2]/@PTS_EP_start", "90000", typeof(Exception))]
		public void WriteClpRefusesInvalidValues(string path, string value, Type error)
		{
			var (clip, clp, mark) = Inputs(document => document.SelectSingleNode(path).InnerText = value);
			Assert.Throws(error, () => new CClpWriter(clip, clp, mark).WriteCLP());
		}

		[Fact]
		public void WriteClpRefusesOtherRootElement()
		{
			var (clip, clp, mark) = Inputs();
			File.WriteAllText(clip, File.ReadAllText(clip).Replace("<clip ", "<clop ").Replace("</clip>", "</clop>"));
			Exception error = Assert.Throws<Exception>(() => new CClpWriter(clip, clp, mark).WriteCLP());
			Assert.Equal("Invalid input xml file.", error.Message);
		}
	}
}
