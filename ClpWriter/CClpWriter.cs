/*
 * Reads a clip description XML document and a mark XML document, and writes a binary file that
 * starts with the ASCII tags "CLPI" and "0088", followed by ClipInfo, SequenceInfo,
 * FundamentalGrainInfo and CPI sections in that order. The constructor opens both inputs and
 * creates the output. WriteCLP then drives the private writers, and each writer appends its
 * section at the current stream position. Every section and most sub-blocks follow one pattern:
 * write a zero placeholder, write the body, seek back to overwrite the placeholder with a length,
 * count or address computed from stream positions, then seek forward again. Because of that, the
 * writers depend on the order in which WriteCLP calls them and on the single shared output
 * position.
 */
using System;
using System.IO;
using System.Xml;

namespace ClpWriter {
	// CClpWriterクラス
	// このクラスは，Xmlファイルを読み込んで，MBASコーディングを行い，
	// CLPファイルを書き出します．

	public class CClpWriter {
		/// <summary>
		/// Set only by the constructor, after both inputs and the output are open. It is cleared
		/// after one successful WriteCLP, so a later call returns false instead of writing to
		/// closed streams.
		/// </summary>
		private bool m_bWritable = false;
		/// <summary>
		/// Clip description. Its root must be a clip element whose first child is SequenceInfo,
		/// with one child node per stream.
		/// </summary>
		private XmlDocument m_InXmlDoc;
		/// <summary>
		/// The writers move this stream's Position directly to patch placeholders, while m_bw
		/// writes through it at whatever position is current.
		/// </summary>
		private FileStream m_fsOut;
		/// <summary>
		/// Read only by WriteEpMapForOneStreamSubtitle, to find Chapter marks.
		/// </summary>
		private XmlDocument m_InMarkXmlDoc;
		private BinaryWriter m_bw;
		/// <summary>
		/// Turns the file tags and the two-character language codes into bytes.
		/// </summary>
		private System.Text.ASCIIEncoding m_ascii;

		/// <summary>
		/// Only the two input paths are checked for existence. A malformed input makes Load throw
		/// before the output exists. The output file is created or truncated here, so it exists
		/// even if WriteCLP is never called.
		/// </summary>
		public CClpWriter(string strXmlFilePath, string strOutFilePath, string strMarkFilePath) {
			if( !File.Exists(strXmlFilePath) ) {
				throw new FileNotFoundException();
			}
			if( !File.Exists(strMarkFilePath) ) {
				throw new FileNotFoundException();
			}
			this.m_InXmlDoc = new XmlDocument();
			this.m_InXmlDoc.Load(strXmlFilePath);
			this.m_InMarkXmlDoc = new XmlDocument();
			this.m_InMarkXmlDoc.Load(strMarkFilePath);
			// FileMode.Create truncates an existing file. FileShare.Read lets other readers open
			// it while it is being written.
			this.m_fsOut = new FileStream(strOutFilePath, FileMode.Create, FileAccess.Write, FileShare.Read);
			this.m_bw = new BinaryWriter(this.m_fsOut);
			this.m_ascii = new System.Text.ASCIIEncoding();
			this.m_bWritable = true;
        }

        /// <summary>
        /// Returns false when this writer has already been used. Otherwise it writes the whole file
        /// and closes both streams; on failure it also closes them and rethrows.
        /// </summary>
        public bool WriteCLP()
        {
            try
            {
                if (!m_bWritable)
                {
                    return false;
                }

                // The fixed header is 40 bytes: two 4-byte tags, three 4-byte address placeholders
                // at offsets 8, 12 and 16, and 20 reserved bytes. ClipInfo therefore starts at
                // offset 40.
                m_bw.Write(m_ascii.GetBytes("CLPI"));
                m_bw.Write(m_ascii.GetBytes("0088"));
                // Each address slot's position is remembered so that the absolute start offset of
                // the following section can be written into it once the preceding section is
                // finished.
                long posSequenceInfoAddress = m_fsOut.Position;
                m_bw.Write((uint)0);                        // SequenceInfo();[start address]
                long posGrainInfoAddress = m_fsOut.Position;
                m_bw.Write((uint)0);                        // FundamentalGrainInfo();[start address]
                long posCPIAddress = m_fsOut.Position;
                m_bw.Write((uint)0);                        // CPI();[start address]
                m_bw.Write(new byte[20]);                   // reserved_for_future_use

                WriteClipInfo();
                // ClipInfo occupies 8 bytes (a 4-byte length plus a 4-byte body), so the first
                // address slot receives 48, the offset where SequenceInfo begins.
                long nextPosition = m_fsOut.Position;
                m_fsOut.Position = posSequenceInfoAddress;
                m_bw.Write(CommonLibrary.CStaticMethods.To32bitsByteArray((uint)nextPosition));
                m_fsOut.Position = nextPosition;

                WriteSequenceInfo();
                nextPosition = m_fsOut.Position;
                m_fsOut.Position = posGrainInfoAddress;
                m_bw.Write(CommonLibrary.CStaticMethods.To32bitsByteArray((uint)nextPosition));
                m_fsOut.Position = nextPosition;

                WriteFundamentalGrainInfo();
                nextPosition = m_fsOut.Position;
                m_fsOut.Position = posCPIAddress;
                m_bw.Write(CommonLibrary.CStaticMethods.To32bitsByteArray((uint)nextPosition));
                m_fsOut.Position = nextPosition;

                WriteCPI();

                // Cleared only on success. The streams are closed in both cases.
                m_bWritable = false;
            }
            catch (Exception e)
            {
                // The partially written output file remains on disk after this close.
                m_bw.Close();
                m_fsOut.Close();
                throw e;
            }
            m_bw.Close();
            m_fsOut.Close();

            return true;
        }
        // このメソッドでは，Clipinfo();のMBASエンコードを行います．
        // Xmlファイルのそれぞれの項目（"##"のついているもの）はClipInfo();にコミットしていきます．
        private void WriteClipInfo()
        {
            // 二ヶ所から呼ぶことはありえないので，Memberにしました．
            long startPosition = m_fsOut.Position;
            // The stored length counts only the bytes after the length field, here 2 + 1 + 1 = 4.
            m_bw.Write((uint)0);            // length
            long internalPosition = m_fsOut.Position;
            m_bw.Write((ushort)0);          // reserved_for_word_align

            // (1)Xmlファイルがstream_type属性の値があっているかチェックします．
            XmlElement root = this.m_InXmlDoc.DocumentElement;
            // The root must be named clip, and its stream_type attribute must convert to 1 through
            // To8bits. This check runs after six bytes of the section are already in the output.
            if (("clip" != root.Name) || CommonLibrary.CStaticMethods.To8bits(root.GetAttribute("stream_type")) != 1)
            {
                throw new Exception("Invalid input xml file.");
            }
            
            // MBAS START
            // (14)ClipInfo();の残りの部分の記述．
            m_bw.Write((byte)1);                          // MPEG2_TS_type
            m_bw.Write((byte)0);                          // reserved_for_word_align
            
            long nextPosition = m_fsOut.Position;
            // Seeking back and forth lets the length come before a body of unknown size. The same
            // three steps end every section writer.
            m_fsOut.Position = startPosition;
            m_bw.Write(CommonLibrary.CStaticMethods.To32bitsByteArray((uint)(nextPosition-internalPosition)));
            m_fsOut.Position = nextPosition;
        }

        // このメソッドでは，SeguenceInfo();のMBASエンコードを行います．
        // Xmlファイルのそれぞれの項目（"##"のついているもの）はSeguenceInfo();にコミットしていきます．
        private void WriteSequenceInfo()
        {
            // 二ヶ所から呼ぶことはありえないので，Memberにしました．
            long startPosition = m_fsOut.Position;
            // The stored length covers the two time values, two single bytes and every StreamInfo
            // block.
            m_bw.Write((uint)0);            // length
            long internalPosition = m_fsOut.Position;

            XmlElement root = this.m_InXmlDoc.DocumentElement;
            XmlNode xSequenceInfo;
            // FirstChild must be the SequenceInfo element itself. A comment or other node placed
            // first also fails this name check.
            xSequenceInfo = root.FirstChild;
            if ("SequenceInfo" != xSequenceInfo.Name)
            {
                throw new Exception("Invalid input xml file.");
            }

            // A missing time attribute leaves its value at 0. Each value is written with
            // To48bitsByteArray.
            ulong presentation_start_time = 0;
            ulong presentation_end_time = 0;
            foreach (XmlAttribute atc in xSequenceInfo.Attributes)
            {
                // (1)attributeがpresentation_start_timeの場合
                if ("presentation_start_time" == atc.Name)
                {
                    presentation_start_time = CommonLibrary.CStaticMethods.To64bits(atc.Value);
                }
                // (2)attributeがpresentation_end_timeの場合
                if ("presentation_end_time" == atc.Name)
                {
                    presentation_end_time = CommonLibrary.CStaticMethods.To64bits(atc.Value);
                }
            }
            m_bw.Write(CommonLibrary.CStaticMethods.To48bitsByteArray(presentation_start_time));
            m_bw.Write(CommonLibrary.CStaticMethods.To48bitsByteArray(presentation_end_time));

            m_bw.Write((Byte)0);         // atomic_cci_unit_size = 00
            // ChildNodes.Count includes every child node, and the byte cast keeps only the low
            // eight bits; for example, 257 children would be written as 1. WriteEpMap walks the
            // same children in the same order.
            m_bw.Write((Byte)xSequenceInfo.ChildNodes.Count);  //number_of_streams_in_ps

            // Each child yields one StreamInfo block, even when its stream_id matches none of the
            // kinds WriteSequenceInfoStatic handles.
            foreach (XmlNode xStreamInfo in xSequenceInfo.ChildNodes)
            {
                // StreamInfoのcodingと書き込み
                WriteStreamInfo(xStreamInfo);
            }

            long nextPosition = m_fsOut.Position;
            m_fsOut.Position = startPosition;
            m_bw.Write(CommonLibrary.CStaticMethods.To32bitsByteArray((uint)(nextPosition - internalPosition)));
            m_fsOut.Position = nextPosition;
        }
        // このメソッドでは，StreamInfo();のMBASエンコードを行います．
        // Xmlファイルのそれぞれの項目（"##"のついているもの）はStreamInfo();にコミットしていきます．
        // ##StreamCodingType,例外でAudioPresentationType,SamplingFrequency
        // ##2007/01/25：PSMFに対応させる．
        private void WriteStreamInfo(XmlNode node)
        {
            // これからこれらの二つの変数（byStreamID,byPrivateStreamID）は使うので，その
            // 値を保持する．

            // (1)StreamInfo(),StaticInfo()[start_address]
            // (1-i)XmlNodeよりattributeの値を取得する．
            byte streamID = 0;
            // Both IDs stay 0 when their attribute is absent. WriteEpMap parses them again with
            // the same rules.
            byte privateStreamID = 0;
            foreach (XmlAttribute atc in node.Attributes)
            {
                if ("stream_id" == atc.Name)
                {
                    streamID = CommonLibrary.CStaticMethods.To8bits(atc.Value);
                }
                else if ("private_stream_id" == atc.Name)
                {
                    privateStreamID = CommonLibrary.CStaticMethods.To8bits(atc.Value);
                }
            }
            // The two ID bytes come before the length field and are not counted in it.
            m_bw.Write(streamID);
            m_bw.Write(privateStreamID);

            // (2)長さがわからないので，4バイト分をダミーで書く．
            long startPosition = m_fsOut.Position;
            m_bw.Write((uint)0);

            // The stored length covers the static info plus the two trailing zero bytes. A stream
            // matching no kind therefore gets length 2.
            long internalPosition = m_fsOut.Position;
            WriteSequenceInfoStatic(streamID, privateStreamID, node);

            // (15)reserved_for_word_align
            m_bw.Write((byte)0);
            // (16)number_of_DynamicInfoUnit = 0
            m_bw.Write((byte)0);

            // (17)[endの計算]static_info_lengthを計算して，書き出す．
            long nextPosition = m_fsOut.Position;
            m_fsOut.Position = startPosition;
            m_bw.Write(CommonLibrary.CStaticMethods.To32bitsByteArray((uint)(nextPosition - internalPosition)));
            m_fsOut.Position = nextPosition;
        }

        // このメソッドでは，SequenceInfoStatic();のMBASエンコードを行います．
        // Xmlファイルのそれぞれの項目（"##"のついているもの）はSequenceInfoStatic();にコミットしていきます．
        private void WriteSequenceInfoStatic(byte byStreamID, byte byPrivateStreamID, XmlNode xStreamInfo)
        {
            //Video

            // (10-2-a)VIDEOの場合
            XmlNode xInfo;
            // Video is any stream_id whose high nibble is 0xE (0xE0 to 0xEF), tested before the
            // private stream ranges. Any stream_id that fits none of the three branches writes
            // nothing here.
            if (0xE0 == (0xF0 & byStreamID))
            {
                // a-(1)VideoStreamInfoの解析
                xInfo = xStreamInfo.FirstChild;
                // The stream element's first child must name the info block for its kind. The
                // audio and subtitle branches below apply the same rule.
                if (xInfo.Name != "VideoStreamInfo")
                {
                    throw new CommonLibrary.CStaticMethods.InvalidXmlStructureException(
                        "No VideoStreamInfo : " + byStreamID.ToString("x") + " " + byPrivateStreamID.ToString("x"));
                }
                // a-(2) "video_format","frame_rate"
                UInt16 iVideoWidth = 0, iVideoHeight = 0;
                foreach (XmlAttribute atc in xInfo.Attributes)
                {
                    if ("width" == atc.Name)
                    {
                        iVideoWidth = CommonLibrary.CStaticMethods.To16bits(atc.Value);
                    }
                    else if ("height" == atc.Name)
                    {
                        iVideoHeight = CommonLibrary.CStaticMethods.To16bits(atc.Value);
                    }
                }
                // Only four width-height pairs have codes. Any other size, including a missing
                // width or height that stays 0, is written as 0xF.
                byte byVideoFormat = 0xF;			  // 不定値
                if ((720 == iVideoWidth) && (480 == iVideoHeight))
                {
                    byVideoFormat = 0x1;              // 720x480
                }
                else if ((704 == iVideoWidth) && (480 == iVideoHeight))
                {
                    byVideoFormat = 0x3;	          // 704x480
                }
                else if ((352 == iVideoWidth) && (480 == iVideoHeight))
                {
                    byVideoFormat = 0x5;	          // 352x480
                }
                else if ((352 == iVideoWidth) && (240 == iVideoHeight))
                {
                    byVideoFormat = 0x6;	          // 352x240
                }
                // frame_rate, aspect_ratio and cc_flag are child elements, not attributes. If one
                // is missing, SelectSingleNode returns null and reading InnerText throws
                // NullReferenceException. The three-argument To8bits merges the format code and
                // frame rate into the value written.
                byte frame_rate = CommonLibrary.CStaticMethods.To8bits(xInfo.SelectSingleNode(@"./frame_rate").InnerText);
                m_bw.Write(CommonLibrary.CStaticMethods.To8bits(byVideoFormat, frame_rate, 4));

                byte aspect_ratio = CommonLibrary.CStaticMethods.To8bits(xInfo.SelectSingleNode(@"./aspect_ratio").InnerText);
                byte cc_flag = CommonLibrary.CStaticMethods.To8bits(xInfo.SelectSingleNode(@"./cc_flag").InnerText);
                // An aspect_ratio of 0xF is rejected after the format byte is already in the
                // output, ending the whole WriteCLP call.
                if (aspect_ratio == 0xF)
                {
                    throw new Exception("Invalid input xml file. Maybe input files are for PSMF.");
                }
                m_bw.Write(CommonLibrary.CStaticMethods.To8bits(aspect_ratio, cc_flag, 4));

                m_bw.Write((uint)0);                        // reserved_for_future_use
            } // (10-2-b) AUDIOの場合
            else if ((0xBD == byStreamID) &&
                ((0x10 == (0xF0 & byPrivateStreamID)) || ((0) == (0xF0 & byPrivateStreamID))))
            {
                // b-(2) "encoding_type"
                m_bw.Write((byte)0xF0);                 // encoding_type

                // Audio needs stream_id 0xBD and a private_stream_id whose high nibble is 0 or 1,
                // that is 0x00 to 0x1F. This range does not overlap the subtitle range 0x80 to
                // 0x9F tested next.
                m_bw.Write((byte)0);                       // reserved_for_word_align

                // b-(3)AudioStreamInfoの解析
                xInfo = xStreamInfo.FirstChild;
                if (xInfo.Name != "AudioStreamInfo")
                {
                    throw new CommonLibrary.CStaticMethods.InvalidXmlStructureException("No AudioStreamInfo : " + byStreamID.ToString("x") + " " + byPrivateStreamID.ToString("x"));
                }

                // Both values come from To8bits even though they are held in UInt16. Absent
                // attributes stay 0, which later maps to channel 0xFF and frequency 15.
                UInt16 iChannelConfig = 0;
                UInt16 iSamplingFrequency = 0;
                foreach (XmlAttribute atc in xInfo.Attributes)
                {
                    if ("channel_configuration" == atc.Name)
                    {
                        iChannelConfig = CommonLibrary.CStaticMethods.To8bits(atc.Value);
                    }
                    else if ("sampling_frequency" == atc.Name)
                    {
                        iSamplingFrequency = CommonLibrary.CStaticMethods.To8bits(atc.Value);
                    }
                }

                // Xmlから"##audio_language_code"を持ってくる．

                String audio_language_code;
                // The result of IsLanguageCodeCorrect must be exactly two characters, which
                // ASCIIEncoding turns into two bytes. Any other length throws
                // StringFormatException.
                audio_language_code = CommonLibrary.CStaticMethods.IsLanguageCodeCorrect(xInfo.SelectSingleNode(@"./audio_language_code").InnerText);
                if (audio_language_code.Length == 2)
                {
                    m_bw.Write(m_ascii.GetBytes(audio_language_code)); // (4)audio_stream_index
                }
                else
                {
                    throw new CommonLibrary.CStaticMethods.StringFormatException("String format is incorrect : " + audio_language_code);
                }

                // iChannelConfig => channel_configuration;
                // b-(5)"Undefined=0xFF";"SingleChannel = 2";"DualChannel = 7";"StereoChannel = 8"
                byte cc;
                cc = 0xff;
                // Only 2, 7 and 8 pass through unchanged; any other value, for example 6, is
                // written as 0xFF.
                switch (iChannelConfig)
                {
                    case 2:
                        cc = 2;
                        break;
                    case 7:
                        cc = 7;
                        break;
                    case 8:
                        cc = 8;
                        break;
                    default:
                        cc = 0xff;
                        break;
                }
                m_bw.Write(cc);	// (5)channel_configuration
                // b-(6)"lfe_existence = 0"or"lfe_existance = 1"
                byte lfe_existence = 1;
                // The initial 1 is always overwritten. The parsed value must be 0 or 1, otherwise
                // InvalidValueException is thrown.
                lfe_existence = CommonLibrary.CStaticMethods.To8bits(xInfo.SelectSingleNode(@"./lfe_existence").InnerText);
                if ((lfe_existence != 0) && (lfe_existence != 1))
                {
                    throw new CommonLibrary.CStaticMethods.InvalidValueException("lfe_existence is incorrect : " + lfe_existence.ToString());
                }

                // b-(7)[start_address]すげーイレギュラーな位置．
                // "reserved_for_future_use = 0xF0"で埋めたほうがよいとのこと．
                // また，bit_rate_index = 0xF ( Variable bitrateの略．よく見るVBRのこと)
                // Variable bitrateとは:
                //    平均ビットレートを落とさず，音質をよくする目的で，素材にあわせて，
                //    ビットレートを動的に変化させるそうです．

                // iSamplingFrequency => sampling_frequency;
                if (iSamplingFrequency != 1)
                {
                    // Every sampling_frequency other than 1 is written as 15; for example, 2
                    // becomes 15. The three-argument To8bits then merges lfe_existence and this
                    // value into the last byte.
                    iSamplingFrequency = 15;
                }
                m_bw.Write(CommonLibrary.CStaticMethods.To8bits(lfe_existence, (byte)iSamplingFrequency, 4));
            }
            else if ((189 == byStreamID) && (0x80 == (0xE0 & byPrivateStreamID)))
            {
                // Subtitles need stream_id 189 (0xBD) and a private_stream_id whose top three bits
                // are 100, that is 0x80 to 0x9F. WriteEpMap selects the same range.
                m_bw.Write((byte)0xf0);                  // subtitle_coding_type;

                m_bw.Write((byte)0);                        // reserved_for_word_align;

                // b-(3) Substream_idの解析
                xInfo = xStreamInfo.FirstChild;
                if (xInfo.Name != "SubtitleStreamInfo")
                {
                    throw new CommonLibrary.CStaticMethods.InvalidXmlStructureException("No SubtitleStreamInfo : " + byStreamID.ToString("x") + " " + byPrivateStreamID.ToString("x"));
                }
                // (4)"subtitle_language_code"
                string subtitle_language_code;
                subtitle_language_code = CommonLibrary.CStaticMethods.IsLanguageCodeCorrect(xInfo.SelectSingleNode(@"./subtitle_language_code").InnerText);
                if (subtitle_language_code.Length == 2)
                {
                    m_bw.Write(m_ascii.GetBytes(subtitle_language_code));  // substream_index
                }
                else
                {
                    throw new CommonLibrary.CStaticMethods.StringFormatException("subtitle_language_code is incorrect : " + subtitle_language_code);
                }

                // (5) "00000:reserved_for_future_use;
                //       00:DisplayType;"000:reserved_for_future_use";    
                //       0:CustomizedFlag(DefaultFlag)
                m_bw.Write((byte)0);	// (5)
                // (6) "DisplayType"
                string strDisplayType = "";
                // Empty text is accepted and leaves the code at 0. Any text other than WIDE,
                // NORMAL or empty throws.
                strDisplayType = xInfo.SelectSingleNode(@"./subtitle_display_aspect_ratio").InnerText;
                byte wDisplayType = 0;
                if (strDisplayType == "WIDE")
                {
                    wDisplayType = 0x10;
                }
                else if (strDisplayType == "NORMAL")
                {
                    wDisplayType = 0x20;
                }
                else if (strDisplayType == "")
                {
                    wDisplayType = 0x00;  // 未定義
                }
                else
                {
                    throw new CommonLibrary.CStaticMethods.InvalidValueException("DisplayType is incorrect : " + strDisplayType);
                }
                // (7) "CustomizedFlag"
                string strCustomizedFlag = "";
                strCustomizedFlag = xInfo.SelectSingleNode(@"./subtitle_customize_flag").InnerText;
                // Empty text is treated like true, so only an explicit false leaves the low bit
                // clear. For example, NORMAL with true or empty gives 0x21, and WIDE with false
                // gives 0x10.
                if (strCustomizedFlag == "true")
                {
                    wDisplayType = (byte)(wDisplayType + 0x1);
                }
                else if (strCustomizedFlag == "false")
                {

                }
                else if (strCustomizedFlag == "")
                {
                    wDisplayType = (byte)(wDisplayType + 0x1);
                }
                else
                {
                    throw new CommonLibrary.CStaticMethods.InvalidValueException("CustomizedFlag is incorrect : " + strCustomizedFlag);
                }
                m_bw.Write(wDisplayType);
            }
        }

        /// <summary>
        /// The body is a fixed two zero bytes, so the stored length is always 2.
        /// </summary>
        private void WriteFundamentalGrainInfo()
        {
            long startPosition = m_fsOut.Position;
            m_bw.Write((uint)0);            // length;

            long internalPosition = m_fsOut.Position;

            // (3)SystemControlは０
            // (4)４バイトビットを整えるため，ゼロ埋め
            m_bw.Write((byte)0);
            m_bw.Write((byte)0);

            long nextPosition = m_fsOut.Position;
            m_fsOut.Position = startPosition;
            m_bw.Write(CommonLibrary.CStaticMethods.To32bitsByteArray((uint)(nextPosition - internalPosition)));
            m_fsOut.Position = nextPosition;
        }

        /// <summary>
        /// CPI holds a 16-bit CPI_type of 1 followed by the EP map. Its length counts both,
        /// measured from just after the length field.
        /// </summary>
        private void WriteCPI()
        {
            long startPosition = m_fsOut.Position;
            m_bw.Write((uint)0);                        // length;
            long internalPosition = m_fsOut.Position;
            m_bw.Write(CommonLibrary.CStaticMethods.To16bitsByteArray(1));   // CPI_type = 1;

            WriteEpMap();

            long nextPosition = m_fsOut.Position;
            m_fsOut.Position = startPosition;
            m_bw.Write(CommonLibrary.CStaticMethods.To32bitsByteArray((uint)(nextPosition - internalPosition)));
            m_fsOut.Position = nextPosition;
        }

        /// <summary>
        ///  このメソッドでは，EpMap();のMBASエンコードを行います．
        /// </summary>
        private void WriteEpMap()
        {
            // Marks the beginning of the EP map, just after CPI_type. Every per-stream offset
            // written later is measured from this position.
            long startPosition = m_fsOut.Position;
            XmlElement root = this.m_InXmlDoc.DocumentElement;

            XmlNode xSequenceInfo;
            xSequenceInfo = root.FirstChild;

            // (11) reserved_for_future_use = 0
            m_bw.Write((byte)0);

            // (12) "number_of_EP_map"
            long posNumberOfEPmap = m_fsOut.Position;
            m_bw.Write((byte)0);

            // Sized for all child nodes, though only selected streams use a slot. Each slot
            // records where a selected stream's placeholder bytes start.
            long[] posLengthWritten = new long[xSequenceInfo.ChildNodes.Count];
            int index = 0;
            byte streamID, privateStreamID;
            foreach (XmlNode xStreamInfo in xSequenceInfo.ChildNodes)
            {
                streamID = 0;
                privateStreamID = 0;
                foreach (XmlAttribute atc in xStreamInfo.Attributes)
                {
                    if ("stream_id" == atc.Name)
                    {
                        streamID = CommonLibrary.CStaticMethods.To8bits(atc.Value);
                    }
                    else if ("private_stream_id" == atc.Name)
                    {
                        privateStreamID = CommonLibrary.CStaticMethods.To8bits(atc.Value);
                    }
                }
                // First pass: for every video stream, and for each subtitle stream (0xBD with
                // private ID 0x80 to 0x9F), write both IDs and two 4-byte placeholders. Audio
                // streams get no EP map.
                if (0xE0 == (0xF0 & streamID) ||
                    ((189 == streamID) && (0x80 <= privateStreamID && privateStreamID <= 0x9F)))
                {
                    m_bw.Write(streamID);
                    m_bw.Write(privateStreamID);

                    posLengthWritten[index] = m_fsOut.Position;
                    m_bw.Write((uint)0);                        // length;
                    m_bw.Write((uint)0);                        // RPN_EP_start;

                    index++;
                }
            }

            {
                // index now equals the number of headers written, and the byte cast keeps only its
                // low eight bits.
                long nextPosition = m_fsOut.Position;
                m_fsOut.Position = posNumberOfEPmap;
                m_bw.Write((byte)index);
                m_fsOut.Position = nextPosition;
            }
            // The second pass must select the same streams in the same order as the first, so that
            // index points at the matching header. If one filter is changed without the other, the
            // patches land on the wrong headers.
            index = 0;
            foreach (XmlNode xStreamInfo in xSequenceInfo.ChildNodes)
            {
                streamID = 0;
                privateStreamID = 0;
                foreach (XmlAttribute atc in xStreamInfo.Attributes)
                {
                    if ("stream_id" == atc.Name)
                    {
                        streamID = CommonLibrary.CStaticMethods.To8bits(atc.Value);
                    }
                    else if ("private_stream_id" == atc.Name)
                    {
                        privateStreamID = CommonLibrary.CStaticMethods.To8bits(atc.Value);
                    }
                }
                if (0xE0 == (0xF0 & streamID))
                {
                    // posLength is where this stream's entries begin. The header slot receives the
                    // entry count first and the offset from startPosition second. For example,
                    // with two selected streams the header area is 2 + 2 * 10 = 22 bytes, so the
                    // first stream's offset is 22.
                    long posLength = m_fsOut.Position;
                    // If the CPI/EP_map child is missing, SelectSingleNode returns null and the
                    // callee then fails on ChildNodes.
                    uint numberOfEntries = WriteEpMapForOneStreamVideo(xStreamInfo.SelectSingleNode("./CPI/EP_map"));

                    long nextPosition = m_fsOut.Position;
                    m_fsOut.Position = posLengthWritten[index];
                    m_bw.Write(CommonLibrary.CStaticMethods.To32bitsByteArray(numberOfEntries));
                    m_bw.Write(CommonLibrary.CStaticMethods.To32bitsByteArray((uint)(posLength - startPosition)));
                    m_fsOut.Position = nextPosition;
                    index++;
                }
                else if (189 == streamID && (0x80 <= privateStreamID && privateStreamID <= 0x9F))
                {
                    // Patched the same way as video, but using the subtitle entry writer, which
                    // also consults the mark document.
                    long posLength = m_fsOut.Position;
                    uint numberOfEntries = WriteEpMapForOneStreamSubtitle(xStreamInfo.SelectSingleNode("./CPI/EP_map"));

                    long nextPosition = m_fsOut.Position;
                    m_fsOut.Position = posLengthWritten[index];
                    m_bw.Write(CommonLibrary.CStaticMethods.To32bitsByteArray(numberOfEntries));
                    m_bw.Write(CommonLibrary.CStaticMethods.To32bitsByteArray((uint)(posLength - startPosition)));
                    m_fsOut.Position = nextPosition;
                    index++;
                }
            }
        }

        /// <summary>
        /// このメソッドでは，１本のストリームのEpMapForOneStreamを書きます．
        /// </summary>
        /// <param name="epMap"></param>
        /// <returns></returns>
        private uint WriteEpMapForOneStreamVideo(XmlNode epMap)
        {
            // Each EP_map child yields one packed 48-bit PTS value followed by a 32-bit RPN. The
            // method returns how many entries it wrote.
            uint iCounter = 0;

            // 比較用PTS
            ulong preOldValue_PTS_EP_start = 0;			// PTS
            // Captured just before each new attribute overwrites the current value, these let the
            // loop demand strictly increasing PTS and RPN.
            uint preOldValue_RPN_EP_start = 0;

            ulong PTS_EP_start_base = 0, PTS_EP_start_ext = 0, PTS_EP_start = 0;
            uint RPN_EP_start = 0;
            ulong packedPts = 0;
            bool bFirstEntry = true;
            foreach (XmlNode epEntry in epMap.ChildNodes)
            {
                bool bIsPTS = false;
                bool bIsRPN = false;
                foreach (XmlAttribute atc in epEntry.Attributes)
                {
                    if ("index_N_minus1" == atc.Name)
                    {
                        PTS_EP_start_base = CommonLibrary.CStaticMethods.To64bits(atc.Value);
                        // Arithmetic is unchecked, so a value of 0 wraps to ulong.MaxValue. After
                        // the shift and mask below, that sets both top bits (0xC00000000000).
                        PTS_EP_start_base = (PTS_EP_start_base - 1);
                    }
                    else if ("N-th_Ref_picture_copy" == atc.Name)
                    {
                        PTS_EP_start_ext = CommonLibrary.CStaticMethods.To64bits(atc.Value);
                    }
                    else if ("PTS_EP_start" == atc.Name)
                    {
                        // The saved previous PTS is the value after the previous entry's 33-bit
                        // mask, because masking happens in place below.
                        preOldValue_PTS_EP_start = PTS_EP_start;
                        PTS_EP_start = CommonLibrary.CStaticMethods.To64bits(atc.Value);
                        bIsPTS = true;
                    }
                    else if ("RPN_EP_start" == atc.Name)
                    {
                        preOldValue_RPN_EP_start = RPN_EP_start;
                        RPN_EP_start = CommonLibrary.CStaticMethods.To32bits(atc.Value);
                        bIsRPN = true;
                    }
                }
                // Every entry must carry both PTS_EP_start and RPN_EP_start; otherwise a plain
                // Exception stops the write.
                if (false == bIsPTS || false == bIsRPN)
                {
                    throw new Exception();
                }
                // 前回と比較
                // 最初のループだけは比較しない．
                if (!bFirstEntry)
                {
                    // Equal values also fail; for example, an RPN of 100 followed by 100 throws.
                    if (PTS_EP_start <= preOldValue_PTS_EP_start || RPN_EP_start <= preOldValue_RPN_EP_start)
                    {
                        throw new Exception();
                    }
                }

                // PTS設定
                PTS_EP_start_base <<= 46;
                // Bits 46-47 take the low two bits of the adjusted index, bits 33-43 the low 11
                // bits of N-th_Ref_picture_copy, and bits 0-32 the PTS, while bits 44-45 stay
                // zero. Example: index_N_minus1 = 3, copy = 5 and PTS = 0x100 give 0x800000000000
                // | 0xA00000000 | 0x100 = 0x800A00000100. The shifts change the variables in
                // place.
                PTS_EP_start_base &= 0xc00000000000;
                PTS_EP_start_ext <<= 33;
                PTS_EP_start_ext &= 0x000ffe00000000;
                PTS_EP_start &= 0x00000001ffffffff;
                packedPts = PTS_EP_start_base | PTS_EP_start_ext | PTS_EP_start;
                m_bw.Write(CommonLibrary.CStaticMethods.To48bitsByteArray(packedPts));
                m_bw.Write(CommonLibrary.CStaticMethods.To32bitsByteArray(RPN_EP_start));

                iCounter++;
                bFirstEntry = false;
            }
            return iCounter;

        }

        // Video以外用
        private uint WriteEpMapForOneStreamSubtitle(XmlNode epMap)
        {
            // Each entry carries only a chapter flag in bit 47 plus the 33-bit PTS, and the RPN is
            // written unchanged.
            uint iCounter = 0;

            // PTS
            ulong PTS_EP_start = 0;
            // RPN_EP_start
            uint RPN_EP_start = 0;

            ulong packedPts = 0;
            // PTS_EP_start and RPN_EP_start are kept across entries, so an entry missing one
            // reuses the previous entry's value. No ordering check is made here.
            foreach (XmlNode epEntry in epMap.ChildNodes)
            {
                foreach (XmlAttribute atc in epEntry.Attributes)
                {
                    if ("PTS_EP_start" == atc.Name)
                    {
                        PTS_EP_start = CommonLibrary.CStaticMethods.To64bits(atc.Value);
                    }
                    else if ("RPN_EP_start" == atc.Name)
                    {
                        RPN_EP_start = CommonLibrary.CStaticMethods.To32bits(atc.Value);
                    }
                }

                bool bIsChapter = false;
                // MarkXMLfileの読み込み
                XmlNode markDescription = this.m_InMarkXmlDoc.SelectSingleNode("/MarkDescription");
                foreach (XmlNode markItem in markDescription)
                {
                    foreach (XmlAttribute atc in markItem.Attributes)
                    {
                        // An entry is a chapter when any mark has marktype Chapter and a PTS equal
                        // to this entry's PTS_EP_start before masking.
                        if ("marktype" == atc.Name &&
                            "Chapter" == atc.Value &&
                            PTS_EP_start == CommonLibrary.CStaticMethods.To64bits(markItem.FirstChild.InnerText))
                        {
                            bIsChapter = true;
                        }
                    }
                }
                if (!bIsChapter)
                {
                    packedPts = 0x000000000000;
                }
                else if (bIsChapter)
                {
                    // For example, a chapter at PTS 90000 (0x15F90) is written as 0x800000015F90,
                    // and a non-chapter entry at the same PTS as 0x000000015F90.
                    packedPts = 0x800000000000;
                }

                PTS_EP_start &= 0x00000001ffffffff;
                packedPts |= PTS_EP_start;
                m_bw.Write(CommonLibrary.CStaticMethods.To48bitsByteArray(packedPts));
                m_bw.Write(CommonLibrary.CStaticMethods.To32bitsByteArray(RPN_EP_start));

                iCounter++;
            }
            return iCounter;
        }
    }
}
