/*
 * Builds the inputs by hand in a fresh temp folder. es.lst names the video, .rpi, audio and
 * subtitle files by relative path. Each binary file is a fixed-size header, fixed-size entries and
 * an end entry. The two XML files describe the streams and two marks. Write returns the folder, so
 * tests can pass its paths to the converter and the CLP writer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CommonLibrary;

namespace Tests
{
	/// <summary>
	/// Writes a small full set of encoder outputs (es.lst, .xui, .rpi, sci.xml, mark.xml) into a new folder.
	/// Video: EP pictures 5 (PTS 90000) and 9 (PTS 135000); audio and subtitle: EP PTS 90000 and 135000.
	/// </summary>
	public static class CInputFiles
	{
		/// <summary>
		/// Kept public so a test can append a copy with another private_stream_id as a second audio
		/// stream.
		/// </summary>
		public const string AudioStream =
			"<AudioStream stream_id=\"0xBD\" private_stream_id=\"0x00\" streamtype=\"ATRAC-X\">" +
			"<LangCode>ja</LangCode><Channel lfeexistence=\"false\">2</Channel><Frequency>1</Frequency></AudioStream>";

		/// <param name="leadingRpiRecord">puts a record for picture 3 before the one for picture 5 in the .rpi</param>
		/// <param name="audioStreams">the AudioInformation content of sci.xml</param>
		public static string Write(bool leadingRpiRecord = false, string audioStreams = AudioStream)
		{
			// A new GUID-named folder per call keeps tests from sharing or overwriting each
			// other's files.
			string dir = Path.Combine(Path.GetTempPath(), "cliptools-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);

			// Stream records take 260 bytes: four id and buffer bytes, then a 256-byte path record
			// shaped like the .rpi one.
			var es = new List<byte> { 0, 3 };
			// The buffer 0x00E8 is what CXmlConverterTests expects back as P-STD_buffer "0xE8".
			es.AddRange(Record(260, 0xE0, 0x00, 0x00E8, "./v.xui"));
			es.AddRange(Record(256, "./v.rpi"));
			es.AddRange(Record(260, 0xBD, 0x00, 0x0020, "./a.xui"));
			es.AddRange(Record(260, 0xBD, 0x80, 0x0010, "./s.xui"));
			File.WriteAllBytes(Path.Combine(dir, "es.lst"), es.ToArray());

			// The video end entry is 24 bytes to match the video entries.
			File.WriteAllBytes(Path.Combine(dir, "v.xui"), Concat(Header("XUI 0010", 0x10, 12),
				VideoEntry(1, 90000, true, 5), VideoEntry(2, 93003, false, 6), VideoEntry(1, 135000, true, 9), End(24)));
			var rpi = new List<byte[]> { Header("RPI 0010", 0x00, 10) };
			if (leadingRpiRecord)
			{
				// The extra record lets a test check that the first EP_V still takes picture 5's
				// copies.
				rpi.Add(RpiRecord(3, 0x0001, 0xFFFF, 0xFFFF, 0xFFFF));
			}
			// CXmlConverterTests expects this record to give the first EP_V index 2 and copy 0x7.
			rpi.Add(RpiRecord(5, 0x0003, 0x0007, 0xFFFF, 0xFFFF));
			rpi.Add(RpiRecord(7, 0x0004, 0xFFFF, 0xFFFF, 0xFFFF));
			// This record gives the second EP_V index 3 and copy 0x3 in that test.
			rpi.Add(RpiRecord(9, 0x0001, 0x0002, 0x0003, 0xFFFF));
			File.WriteAllBytes(Path.Combine(dir, "v.rpi"), Concat(rpi.ToArray()));
			// The clip's audio entries repeat these pairs, giving "90000 0" and "135000 40".
			File.WriteAllBytes(Path.Combine(dir, "a.xui"), Concat(Header("XUI 0010", 0x30, 12),
				Entry(90000, 0), Entry(135000, 40), End(16)));
			File.WriteAllBytes(Path.Combine(dir, "s.xui"), Concat(Header("XUI 0010", 0x30, 12),
				Entry(90000, 2), Entry(135000, 50), End(16)));

			// A duration of 2 seconds plus 50 ticks at resolution 100 gives end time 90000 + 2 *
			// 90000 + 50 * 90000 / 100 = 315000 in the converter test.
			File.WriteAllText(Path.Combine(dir, "sci.xml"),
				"<SCIDescription><VideoInformation><VideoStream stream_id=\"0xE0\" private_stream_id=\"0\" streamtype=\"AVC\">" +
				"<FrameRate>4</FrameRate><Width>720</Width><Height>480</Height><Hspacing>10</Hspacing><Vspacing>11</Vspacing>" +
				"<VbiExist>false</VbiExist><CpbSize>1000</CpbSize>" +
				"<StreamDuration><Second>2</Second><Tick>50</Tick><Resolution>100</Resolution></StreamDuration></VideoStream></VideoInformation>" +
				"<AudioInformation>" + audioStreams + "</AudioInformation>" +
				"<SubtitleInformation><SubtitleStream stream_id=\"0xBD\" private_stream_id=\"0x80\" streamtype=\"PNG\">" +
				"<LangCode>EN</LangCode><DisplayType>WIDE</DisplayType><CustomizeFlag>false</CustomizeFlag></SubtitleStream></SubtitleInformation>" +
				"<MuxerInformation><MuxRate>0x1000</MuxRate><STDDelay>100</STDDelay></MuxerInformation></SCIDescription>");
			// The Chapter mark sits on the second EP PTS, the Event mark on the first.
			File.WriteAllText(Path.Combine(dir, "mark.xml"),
				"<MarkDescription><Mark marktype=\"Chapter\"><PTS>135000</PTS></Mark>" +
				"<Mark marktype=\"Event\"><PTS>90000</PTS></Mark></MarkDescription>");
			return dir;
		}

		/// <summary>
		/// Takes a path record four bytes shorter and puts the ids and the big-endian buffer in
		/// front, so the result is still size bytes.
		/// </summary>
		static byte[] Record(int size, byte streamId, byte privateStreamId, ushort pstdBuffer, string path)
		{
			byte[] record = Record(size - 4, path);
			return Concat(new byte[] { streamId, privateStreamId, (byte)(pstdBuffer >> 8), (byte)pstdBuffer }, record);
		}

		/// <summary>
		/// Stores a length-prefixed ASCII path, zero-padded to size. A path longer than size - 1
		/// bytes makes CopyTo throw, and one over 255 characters gets a wrong length byte.
		/// </summary>
		static byte[] Record(int size, string path)
		{
			byte[] record = new byte[size];
			record[0] = (byte)path.Length;
			Encoding.ASCII.GetBytes(path).CopyTo(record, 1);
			return record;
		}

		/// <summary>
		/// Puts the magic text at offset 0 and the type byte at 9, leaving the rest zero.
		/// </summary>
		static byte[] Header(string magic, byte type, int size)
		{
			byte[] header = new byte[size];
			Encoding.ASCII.GetBytes(magic).CopyTo(header, 0);
			header[9] = type;
			return header;
		}

		/// <summary>
		/// Builds a 24-byte video entry: kind at offset 1, entry-point flag at 19, picture number
		/// copied in from 20.
		/// </summary>
		static byte[] VideoEntry(byte kind, ulong pts, bool entryPoint, uint picture)
		{
			byte[] entry = new byte[24];
			entry[1] = kind;
			CStaticMethods.To48bitsByteArray(pts).CopyTo(entry, 12);	// PTS in [13..17]
			entry[19] = (byte)(entryPoint ? 1 : 0);
			CStaticMethods.To32bitsByteArray(picture).CopyTo(entry, 20);
			return entry;
		}

		/// <summary>
		/// Builds a 16-byte entry of type 1 that carries a PTS and a 32-bit number from offset 12.
		/// </summary>
		static byte[] Entry(ulong pts, uint rpn)
		{
			byte[] entry = new byte[16];
			entry[1] = 0x1;
			CStaticMethods.To48bitsByteArray(pts).CopyTo(entry, 6);	// PTS in [7..11]
			CStaticMethods.To32bitsByteArray(rpn).CopyTo(entry, 12);
			return entry;
		}

		/// <summary>
		/// Writes the first four copies as big-endian 16-bit values from offset 4, so fewer than
		/// four copies throws.
		/// </summary>
		static byte[] RpiRecord(uint picture, params ushort[] copies)
		{
			byte[] record = new byte[16];
			record[1] = 0x1;
			for (int i = 0; i < 4; i++)
			{
				record[4 + 2 * i] = (byte)(copies[i] >> 8);
				record[5 + 2 * i] = (byte)copies[i];
			}
			CStaticMethods.To32bitsByteArray(picture).CopyTo(record, 12);
			return record;
		}

		/// <summary>
		/// Sets 0xFF at offset 1, sized like the entries of the file it ends.
		/// </summary>
		static byte[] End(int size)
		{
			byte[] entry = new byte[size];
			entry[1] = 0xFF;
			return entry;
		}

		static byte[] Concat(params byte[][] parts)
		{
			var all = new List<byte>();
			foreach (byte[] part in parts)
			{
				all.AddRange(part);
			}
			return all.ToArray();
		}
	}
}
