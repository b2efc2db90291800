/*
 * Builds a clip XML document from two file paths and checks it against its own DTD before
 * returning it. Convert writes the declaration, a DOCTYPE whose internal subset is the DTD text
 * from returnDTD, and the root clip element with its two fixed attributes. It then hands the
 * document and root to CSequenceInfo, which adds the sequence content. Finally it re-reads the
 * serialized XML with a DTD-validating reader, and ValidationHandler turns any reported problem
 * into an exception.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace XmlConverter
{
	/// <summary>
	/// 動作確認用にモジュールを分割しないで書いた
	/// </summary>
	public class CXmlConverter
	{
		public XmlDocument Convert(string strEsLstFilePath, string strSciFilePath)
		{
			XmlDocument xmlDocument = new XmlDocument();

			XmlDeclaration xmlDeclaration = xmlDocument.CreateXmlDeclaration("1.0",  "UTF-8", null);
			xmlDocument.AppendChild(xmlDeclaration);

			// The DTD goes in as the internal subset, so it is part of InnerXml and the later
			// validation checks against it; the name "clip" must match the root element created
			// next.
			XmlDocumentType xmlDocumentType = xmlDocument.CreateDocumentType("clip", null, null, returnDTD());
			xmlDocument.AppendChild( xmlDocumentType );

			XmlElement xmlElementClip = xmlDocument.CreateElement("clip");
			xmlDocument.AppendChild(xmlElementClip);

			// The DTD marks stream_type and ClipInfoXmlVersion as #REQUIRED on clip, so dropping
			// either attribute makes validation fail.
			XmlAttribute xmlAttributeStreamType = xmlDocument.CreateAttribute("stream_type");
			xmlAttributeStreamType.Value = "1";
			xmlElementClip.Attributes.Append(xmlAttributeStreamType);

			XmlAttribute xmlAttributeClipInfoXmlVersion = xmlDocument.CreateAttribute("ClipInfoXmlVersion");
			xmlAttributeClipInfoXmlVersion.Value = "0.8.8";
			xmlElementClip.Attributes.Append(xmlAttributeClipInfoXmlVersion);

			// This must run after the root element exists. The constructor takes the SCI path
			// before the ES list path, the reverse of Convert's parameter order.
			CSequenceInfo oSequenceInfo = new CSequenceInfo(xmlDocument, xmlElementClip, strSciFilePath, strEsLstFilePath);	
			oSequenceInfo.AddSequenceInfo();

			// 出力された XML の整合性チェック
			XmlTextReader eStringXmlTestReader;
			// Validation works on the serialized InnerXml, not on the in-memory nodes. The empty
			// loop only drives the reader to the end so that every node is checked.
			eStringXmlTestReader = new XmlTextReader(new StringReader(xmlDocument.InnerXml));
			XmlValidatingReader oValidatingXmlReader = new XmlValidatingReader(eStringXmlTestReader);
			oValidatingXmlReader.ValidationType = ValidationType.DTD;
			oValidatingXmlReader.ValidationEventHandler += new ValidationEventHandler(ValidationHandler);
			while(oValidatingXmlReader.Read()){}

			return xmlDocument;
		}

		/// <summary>
		/// Under this DTD, clip holds exactly one SequenceInfo, which holds one or more Stream
		/// elements. Each Stream holds one video, audio or subtitle info element followed by a CPI,
		/// whose EP_map may hold any number of empty EP_V or EP_S elements.
		/// </summary>
		private static string returnDTD()
		{
			return
				// 用途：出力される　XML の　ドキュメントを　DTD にて定義

				// ■　タグ名とサブ要素、それから属性 にて情報を構成
				"<!ELEMENT clip (SequenceInfo)>" +
					"<!ATTLIST clip " +
					"stream_type CDATA #REQUIRED " +
					"ClipInfoXmlVersion CDATA #REQUIRED" +
					">" +

					"<!ELEMENT SequenceInfo (Stream)+>" +
					"<!ATTLIST SequenceInfo " +
					"presentation_start_time CDATA #REQUIRED " +
					"presentation_end_time CDATA #REQUIRED " +
					"MUX_rate_bound CDATA #REQUIRED " +
					"std_delay_bound CDATA #REQUIRED" +
					">" +

					"<!ELEMENT Stream ((VideoStreamInfo|AudioStreamInfo|SubtitleStreamInfo),CPI)>" +
					"<!ATTLIST Stream " +
					"stream_id CDATA #REQUIRED " +
					"private_stream_id CDATA #REQUIRED " +
					"P-STD_buffer CDATA #REQUIRED" +
					">" +

					"<!ELEMENT VideoStreamInfo (frame_rate,aspect_ratio,cc_flag,fundamental_grain_information,video_change_points)>" +
					"<!ATTLIST VideoStreamInfo " +
					"width CDATA #REQUIRED " +
					"height CDATA #REQUIRED " +
					"cpb_size CDATA #REQUIRED" +
					">" +

					"<!ELEMENT frame_rate (#PCDATA)>" +
					"<!ELEMENT aspect_ratio (#PCDATA)>" +
					"<!ELEMENT cc_flag (#PCDATA)>" +
					"<!ELEMENT fundamental_grain_information ANY>" +
					"<!ELEMENT video_change_points ANY>" +

					"<!ATTLIST video_change_points " +
					"number_of_video_change_points CDATA #REQUIRED" +
					">" +

					"<!ELEMENT AudioStreamInfo (audio_language_code,lfe_existence,audio_change_points)>" +
					"<!ATTLIST AudioStreamInfo " +
					"channel_configuration CDATA #REQUIRED " +
					"sampling_frequency CDATA #REQUIRED" +
					">" +

					"<!ELEMENT audio_language_code (#PCDATA)>" +
					"<!ELEMENT lfe_existence (#PCDATA)>" +
					"<!ELEMENT audio_change_points ANY>" +

					"<!ATTLIST audio_change_points " +
					"number_of_audio_change_points CDATA #REQUIRED" +
					">" +

					"<!ELEMENT SubtitleStreamInfo (subtitle_language_code,subtitle_display_aspect_ratio,subtitle_customize_flag,subtitle_change_points)>" +

					"<!ELEMENT subtitle_language_code (#PCDATA)>" +
					"<!ELEMENT subtitle_display_aspect_ratio (#PCDATA)>" +
					"<!ELEMENT subtitle_customize_flag (#PCDATA)>" +
					"<!ELEMENT subtitle_change_points ANY>" +

					"<!ATTLIST subtitle_change_points " +
					"number_of_subtitle_change_points CDATA #REQUIRED" +
					">" +

					"<!ELEMENT CPI (EP_map)>" +
					"<!ELEMENT EP_map (EP_V|EP_S)*>" +

					"<!ELEMENT EP_V EMPTY>" +
					"<!ATTLIST EP_V " +
					"index_N_minus1 CDATA #REQUIRED " +
					"N-th_Ref_picture_copy CDATA #REQUIRED " +
					"PTS_EP_start CDATA #REQUIRED " +
					"RPN_EP_start CDATA #REQUIRED" +
					">" +

					"<!ELEMENT EP_S EMPTY>" +
					"<!ATTLIST EP_S " +
					"PTS_EP_start CDATA #REQUIRED " +
					"RPN_EP_start CDATA #REQUIRED" +
					">"
					;
		}

		/// <summary>
		/// Severity is not checked, so warnings also throw. The exception stops the read loop and
		/// propagates out of Convert, so no document is returned.
		/// </summary>
		private static void ValidationHandler(object sender, ValidationEventArgs args)
		{
			throw new Exception(args.Message);
		}
	}
}
