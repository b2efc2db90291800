/*
 * Converts the generated inputs with CXmlConverter and reads the resulting XmlDocument. It
 * compares each stream's EP entries as space-joined attribute values and checks the sequence times
 * and video buffer. It also checks the copies taken when an extra .rpi record comes first, and the
 * error thrown for a stream missing from es.lst.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using XmlConverter;
using Xunit;

namespace Tests
{
	public class CXmlConverterTests
	{
		static XmlDocument Convert(string dir) =>
			new CXmlConverter().Convert(Path.Combine(dir, "es.lst"), Path.Combine(dir, "sci.xml"));

		// Each EP entry of a stream as its attribute values, in order.
		static string[] Entries(XmlDocument clip, string stream) =>
			clip.SelectNodes("//Stream[" + stream + "]/CPI/EP_map/*").Cast<XmlNode>()
				.Select(entry => string.Join(" ", entry.Attributes.Cast<XmlAttribute>().Select(a => a.Value))).ToArray();

		[Fact]
		public void ConvertTakesTimesBufferAndEntryPointsFromEncoderFiles()
		{
			XmlDocument clip = Convert(CInputFiles.Write());

			XmlElement sequence = (XmlElement)clip.SelectSingleNode("/clip/SequenceInfo");
			Assert.Equal("90000", sequence.GetAttribute("presentation_start_time"));
			// 90000 + 2 * 90000 + 50 * 90000 / 100
			Assert.Equal("315000", sequence.GetAttribute("presentation_end_time"));
			Assert.Equal("0xE8", ((XmlElement)sequence.SelectSingleNode("Stream[@stream_id='0xE0']")).GetAttribute("P-STD_buffer"));
			// the first entry has the copies of the 26-byte .rpi read, the second those of the record for picture 9
			Assert.Equal(new[] { "2 0x7 90000 5", "3 0x3 135000 9" }, Entries(clip, "@stream_id='0xE0'"));
			// Audio entries repeat the PTS and number pairs written into a.xui.
			Assert.Equal(new[] { "90000 0", "135000 40" }, Entries(clip, "@stream_id='0xBD' and @private_stream_id='0'"));
		}

		[Fact]
		public void FirstEpVTakesCopiesOfRpiRecordFoundByCatchUpRead()
		{
			// The extra picture 3 record comes before picture 5's, yet the first EP_V still
			// carries picture 5's copies.
			XmlElement first = (XmlElement)Convert(CInputFiles.Write(leadingRpiRecord: true)).SelectSingleNode("//EP_V");
			Assert.Equal("2", first.GetAttribute("index_N_minus1"));
			Assert.Equal("0x7", first.GetAttribute("N-th_Ref_picture_copy"));
		}

		[Fact]
		public void ConvertThrowsWhenSciStreamIsNotInEsLst()
		{
			// The added audio stream with private_stream_id 0x01 is in sci.xml but not in es.lst,
			// and conversion fails with a message naming CPI.
			string dir = CInputFiles.Write(audioStreams: CInputFiles.AudioStream + CInputFiles.AudioStream.Replace("0x00", "0x01"));
			Exception error = Assert.Throws<Exception>(() => Convert(dir));
			Assert.Contains("CPI", error.Message);
		}
	}
}
