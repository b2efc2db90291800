using System;
using System.Text.RegularExpressions;


namespace CommonLibrary
{
    /// <summary>
    /// 汎用的に使えるメソッドを含めたクラス
    /// </summary>
    public class CStaticMethods
    {
#region static method

		/// <summary>
		/// 文字列から、ulong オブジェクトを返す。
		/// </summary>
		/// <param name="strValue">指定された文字列（先頭に0xをつける or bをつける, 無しの場合は10進数として扱う）</param>
		/// <returns>変換後のデータ（ulong 型）</returns>
		static public ulong To64bits(string strValue)
		{
			// string が空であったり null であった場合は、Exception を投げる
			if( ("" == strValue) || (null == strValue) )
			{
				throw new StringNullException("String is null.");
			}

			// 16進数 型の 正規表現パターンを作って
			Regex r = new Regex( "^0x[0-9a-fA-F]+$" );

			// 合致するようであれば→ 16進数 として変換
			if( r.IsMatch( strValue ) )
			{
				// Hex text always carries the 0x prefix, which Convert.ToUInt64 with base 16
				// accepts; more than 16 hex digits overflows and throws.
				return Convert.ToUInt64( strValue, 16 );
			}

			// 10進数 型の 正規表現パターンを作って
			r = new Regex( "^[0-9]+$" );

			// 合致するようであれば→ そのまま 10進数 として変換
			if( r.IsMatch( strValue ) )
			{
				// Decimal values above ulong.MaxValue make Convert throw an OverflowException
				// rather than wrap.
				return Convert.ToUInt64( strValue );
			}

			// 2進数 型の 正規表現パターンを作って
			r = new Regex( "^0b(?<digit>[01][01 ]*)$" );
			Match m = r.Match( strValue );

			// スペースの有無を関わらず、2進表記へ
			if( m.Success )
			{
				// Spaces inside a binary literal are only grouping, so "0b1010 0001" gives 0xA1;
				// more than 64 digits throws on overflow.
				return Convert.ToUInt64( m.Groups["digit"].Value.Replace(" ", ""), 2 );
			}
			
			// ここまでの処理でマッチしない場合は、Exception を投げる
			throw new StringFormatException("String format is incorrect : " + strValue);			
		}
	
		/// <summary>
		/// サイズ（ビット数）を指定して　文字列を数値に変換する
		/// </summary>
		/// <param name="strValue">変換させたい文字列（32bit）</param>
		/// <returns>数値データ</returns>
		static public uint To32bits(string strValue)
		{
			// Higher bits are dropped without error, so "0x123456789" gives 0x23456789.
			return (uint)(0xffffffff & To64bits(strValue));
		}

		/// <summary>
		/// サイズ（ビット数）を指定して　文字列を数値に変換する
		/// </summary>
		/// <param name="strValue">変換させたい文字列（16bit）</param>
		/// <returns>数値データ</returns>
		static public ushort To16bits(string strValue)
		{
			// Truncates like To32bits, for example "70000" gives 70000 - 65536 = 4464.
			return (ushort)(0xffff & To64bits(strValue));
		}

		/// <summary>
		/// サイズ（ビット数）を指定して　文字列を数値に変換する
		/// </summary>
		/// <param name="strValue">変換させたい文字列（8bit）</param>
		/// <returns>数値データ</returns>
		static public byte To8bits(string strValue)
		{
			// Truncates like To32bits, for example "0x1ff" gives 0xff.
			return (byte)(0xff & To64bits(strValue));
		}

		/// <summary>
		/// 上位ビットと下位ビットの指定数、指定値を結合させる（8 bit で返す）
		/// </summary>
		/// <param name="byUpperBits">上位ビットが格納された byte 型の値</param>
		/// <param name="byLowwerBits">下位ビットが格納された byte 型の値</param>
		/// <param name="nSignificantBitsCountInUpperBits">byUpperBitsにおける有効ビットの数</param>
		/// <returns>結合した byte 型の値</returns>
		/// <remarks>
		/// 第3引数(nSignificantBitsCountInUpperBits)が8を超えた場合は8として扱い、byUpperBits をそのまま返します
		/// 0未満の時は無視して、0として扱います。
		/// 例: To8bits( 0b11111010, 0b00000000, 3) の場合 → 0b01000000 を返します
		/// 例: To8bits( 0b11111110, 0b00111100, 4) の場合 → 0b11101100 を返します
		/// </remarks>
		static public byte To8bits( byte byUpperBits, byte byLowwerBits, int nSignificantBitsCountInUpperBits)
		{
			// The count is clamped to 0..8, so the shifts below stay in range and the casts keep
			// only real bits.
			if( nSignificantBitsCountInUpperBits > 8 )
			{
				nSignificantBitsCountInUpperBits = 8;
			}
			else if( nSignificantBitsCountInUpperBits < 0 )
			{
				nSignificantBitsCountInUpperBits = 0;
			}
			// Keeps the lowest n bits of the upper argument; with n = 3 and 0b11111010 this leaves
			// 0b010.
			byte maskUpperBits = (byte)((1 << nSignificantBitsCountInUpperBits ) - 1);
			maskUpperBits &= byUpperBits;
			// Moves those n bits to the top of the byte; 0b010 shifted by 5 becomes 0b01000000.
			maskUpperBits <<= (8 - nSignificantBitsCountInUpperBits);
			// The lower argument keeps only its low 8 - n bits, so the two parts never overlap;
			// with n = 4 and 0b00111100 the result is 0b1100.
			byte maskLowerBits = (byte)((1 << (8 - nSignificantBitsCountInUpperBits)) - 1);
			maskLowerBits &= byLowwerBits;

			// With n = 8 the lower mask is 0 and the upper byte comes back whole; with n = 0 the
			// lower byte comes back whole.
			return (byte)(maskUpperBits | maskLowerBits);
		}

		/// <summary>
		/// ulong を、8 byte のバイト配列へ変換する
		/// </summary>
		/// <param name="dwValue">ulong で表現された値</param>
		/// <returns>8byteのバイト配列</returns>
		static public byte[] To64bitsByteArray(ulong dwValue)
		{
			byte[] abyValues = new byte[8];

			// Big-endian order: the most significant byte goes first, so 0x0102030405060708 gives
			// 01 02 ... 08.
			abyValues[0] = (byte)( (0xff & (dwValue >> 56) ) );
			abyValues[1] = (byte)( (0xff & (dwValue >> 48) ) );
			abyValues[2] = (byte)( (0xff & (dwValue >> 40) ) );
			abyValues[3] = (byte)( (0xff & (dwValue >> 32) ) );
			abyValues[4] = (byte)( (0xff & (dwValue >> 24) ) );
			abyValues[5] = (byte)( (0xff & (dwValue >> 16) ) );
			abyValues[6] = (byte)( (0xff & (dwValue >> 8) ) );
			abyValues[7] = (byte)( (0xff & dwValue) );
			
			return abyValues;
		}

		/// <summary>
		/// ulong を、6 byte のバイト配列へ変換する（キャストで 64 bit に戻した時、頭の2byteは 0 になる）
		/// </summary>
		/// <param name="dwValue">ulong で表現された値</param>
		/// <returns>6byteのバイト配列</returns>
		static public byte[] To48bitsByteArray(ulong dwValue)
		{
			byte[] abyValues = new byte[6];

			// Only the low 48 bits are written, most significant first; bits 48 to 63 are
			// discarded.
			abyValues[0] = (byte)( (0xff & (dwValue >> 40) ) );
			abyValues[1] = (byte)( (0xff & (dwValue >> 32) ) );
			abyValues[2] = (byte)( (0xff & (dwValue >> 24) ) );
			abyValues[3] = (byte)( (0xff & (dwValue >> 16) ) );
			abyValues[4] = (byte)( (0xff & (dwValue >> 8) ) );
			abyValues[5] = (byte)( (0xff & dwValue) );
			
			return abyValues;
		}

		/// <summary>
		/// uint を、4 byte のバイト配列へ変換する
		/// </summary>
		/// <param name="wValue">uint で表現された値</param>
		/// <returns>4byteのバイト配列</returns>
		static public byte[] To32bitsByteArray(uint wValue)
		{
			byte[] abyValues = new byte[4];

			// Big-endian, so 0x12345678 gives 12 34 56 78.
			abyValues[0] = (byte)( (0xff & (wValue >> 24) ) );
			abyValues[1] = (byte)( (0xff & (wValue >> 16) ) );
			abyValues[2] = (byte)( (0xff & (wValue >> 8) ) );
			abyValues[3] = (byte)( (0xff & wValue) );
			
			return abyValues;
		}

		/// <summary>
		/// ushort を、2 byte のバイト配列へ変換する
		/// </summary>
		/// <param name="wValue">ushort で表現された値</param>
		/// <returns>2byteのバイト配列</returns>
		static public byte[] To16bitsByteArray(ushort wValue)
		{
			byte[] abyValues = new byte[2];

			// Big-endian, so 0x1234 gives 12 34.
			abyValues[0] = (byte)( (0xff & (wValue >> 8) ) );
			abyValues[1] = (byte)( (0xff & wValue) );
			
			return abyValues;
		}

		/// <summary>
		/// ASCII code で表記された、最大4桁の数字情報を int でリターンする
		/// </summary>
		/// <param name="by1st">1桁目</param>
		/// <param name="by2nd">2桁目</param>
		/// <param name="by3rd">3桁目</param>
		/// <param name="by4th">4桁目</param>
		/// <returns>ASCIIコードを int へ変換</returns>
		static public int ToIntFromAscii(byte by1st, byte by2nd, byte by3rd, byte by4th)
		{
			int nResult = 0;
			// Each byte is taken as an ASCII digit minus '0' and there is no range check; "2024"
			// gives 2024.
			nResult += (by1st - 0x30);
			nResult *= 10;
			nResult += (by2nd - 0x30);
			nResult *= 10;
			nResult += (by3rd - 0x30);
			nResult *= 10;
			nResult += (by4th - 0x30);
				
			return nResult;
		}

		/// <summary>
		/// ASCII Code の正当性チェック.<br />
		/// Encording ASCII を行う前のバイナリに対して実行可能。
		/// </summary>
		/// <param name="abyString">印字可能な ASCII 文字("0x20 - 0x7e")が格納されたバイナリ</param>
		/// <returns>ASCIIへエンコーディングする前の　正しいデータ(true) 正しくないデータ(false)</returns>
		static public bool ChackAsciiCode(byte[] abyString)
		{
			// 印字可能な ASCII 文字(0x20 - 0x7e)が格納されているか確認する
			for(int i = 0; i < abyString.Length;i++)
			{
				// Any byte outside the printable range 0x20 to 0x7e rejects the whole array; an
				// empty array returns true.
				if( 0x20 > abyString[i] || abyString[i] > 0x7e )
				{
					return false;
				}
			}

			return true;
		}


		/// <summary>
		///  ISO639-1　に規定されている 言語コードが定義されているかどうかをチェック
		/// </summary>
		/// <param name="strCode">ISO 639-1 に規定される言語コードと思われる文字</param>
		/// <returns>正当な言語コード（小文字）。引数が空の場合は空文字列</returns>
		static public string IsLanguageCodeCorrect(string strCode)
		{
			// ISO 639-1　の language codes
			string[] astrIso639codes = {
									 "aa","ab","ae","af","ak","am",
									 "ar","as","av","ay","az","ba",
									 "be","bg","bh","bi","bm","bn",
									 "bo","br","bs","ca","ce","ch",
									 "co","cr","cs","cu","cv","cy",
									 "da","de","dv","dz","ee","el",
									 "en","eo","es","et","eu","fa",
									 "ff","fi","fj","fo","fr","fy",
									 "ga","gd","gl","gn","gu","gv",
									 "ha","he","hi","ho","hr","hu",
									 "hy","hz","ia","id","ie","ig",
									 "ik","io","is","it","iu","ja",
									 "jv","ka","kg","ki","kj","kk",
									 "kl","km","kn","ko","kr","ks",
									 "ku","kv","kw","ky","la","lb",
									 "lg","ln","lo","lt","lu","lv",
									 "mg","mh","mi","mk","ml","mn",
									 "mo","mr","ms","mt","my","na",
									 "nb","nd","ne","ng","nl","nn",
									 "no","nr","nv","ny","oc","oj",
									 "om","or","os","pa","pi","pl",
									 "ps","pt","qu","rm","rn","ro",
									 "ru","rw","sa","sc","sd","se",
									 "sg","sh","si","sk","sl","sm",
									 "sn","so","sq","sr","ss","st",
									 "su","sv","sw","ta","te","tg",
									 "th","ti","tk","tl","tn","to",
									 "tr","ts","tt","tw","ty","ug",
									 "uk","ur","uz","ve","vi","vo",
									 "wa","wo","xh","yi","yo","za",
									 "zh","zu"
						  };
			
			// 渡された引数の 言語コードが、上記の　言語コードに見つかった場合は その言語コードを返す
			foreach( string strLanguageCode in astrIso639codes )
			{
				// Matching ignores case, and the lower-case table entry is returned, so "EN" gives
				// "en".
				if( (strCode.ToLower() == strLanguageCode) )
				{
					return strLanguageCode;
				}
			}

			// 空の場合は空を返す
			if( "" == strCode )
			{
				// An empty code is allowed and returns empty; it is checked after the loop because
				// the table has no empty entry.
				return "";
			}

			// その他のロジックにあたらない場合は、Exception を投げる
			throw new StringFormatException("String format is incorrect : " + strCode);
		}
  
#endregion

#region exception class

		/// <summary>
		/// 入力ストリームがヌルまたは空の場合に投げる Exception
		/// </summary>
		public class StringNullException : System.ApplicationException
		{
			/// <summary>
			/// 引数なしのコンストラクタ
			/// </summary>
			public StringNullException() : base() {}

			/// <summary>
			/// エラーメッセージを伴うコンストラクタ
			/// </summary>
			/// <param name="message">エラーメッセージ</param>
			public StringNullException(string message) : base(message) {}

			/// <summary>
			/// 変更前 Exception と エラーメッセージを伴うコンストラクタ
			/// </summary>
			/// <param name="message">エラーメッセージ</param>
			/// <param name="inner">内部の Exception（catch{ throw  } で呼び出した Exception）</param>
			public StringNullException(string message , Exception inner) : base(message, inner) {}
		}

		/// <summary>
		/// 規定されたフォーマットとは異なる文字列が入力された際に投げられる Exception
		/// </summary>
		public class StringFormatException : System.ApplicationException
		{
			/// <summary>
			/// 引数なしのコンストラクタ
			/// </summary>
			public StringFormatException() : base() {}

			/// <summary>
			/// エラーメッセージを伴うコンストラクタ
			/// </summary>
			/// <param name="message">エラーメッセージ</param>
			public StringFormatException(string message) : base(message) {}

			/// <summary>
			/// 変更前 Exception と エラーメッセージを伴うコンストラクタ
			/// </summary>
			/// <param name="message">エラーメッセージ</param>
			/// <param name="inner">内部の Exception（catch{ throw  } で呼び出した Exception）</param>
			public StringFormatException(string message , Exception inner) : base(message, inner) {}
		}

		/// <summary>
		/// 規定されたフォーマットに適応しない値が入力された際に投げられる Exception
		/// </summary>
		public class InvalidValueException : System.ApplicationException
		{
			/// <summary>
			/// 引数なしのコンストラクタ
			/// </summary>
			public InvalidValueException() : base() {}

			/// <summary>
			/// エラーメッセージを伴うコンストラクタ
			/// </summary>
			/// <param name="message">エラーメッセージ</param>
			public InvalidValueException(string message) : base(message) {}

			/// <summary>
			/// 変更前 Exception と エラーメッセージを伴うコンストラクタ
			/// </summary>
			/// <param name="message">エラーメッセージ</param>
			/// <param name="inner">内部の Exception（catch{ throw  } で呼び出した Exception）</param>
			public InvalidValueException(string message , Exception inner) : base(message, inner) {}
		}

		/// <summary>
		/// 規定された構造とは異なるXMl が入力された際に投げられる Exception
		/// </summary>
		public class InvalidXmlStructureException : System.ApplicationException
		{
			/// <summary>
			/// 引数なしのコンストラクタ
			/// </summary>
			public InvalidXmlStructureException() : base() {}

			/// <summary>
			/// エラーメッセージを伴うコンストラクタ
			/// </summary>
			/// <param name="message">エラーメッセージ</param>
			public InvalidXmlStructureException(string message) : base(message) {}

			/// <summary>
			/// 変更前 Exception と エラーメッセージを伴うコンストラクタ
			/// </summary>
			/// <param name="message">エラーメッセージ</param>
			/// <param name="inner">内部の Exception（catch{ throw  } で呼び出した Exception）</param>
			public InvalidXmlStructureException(string message , Exception inner) : base(message, inner) {}
		}

#endregion
	}
}
