/*
 * Checks CStaticMethods' parsing of hex, decimal and spaced binary text and its errors on empty,
 * malformed and oversized input. It also checks that the narrower conversions drop high bits, how
 * two bytes pack into one, and how language codes are normalised.
 */
using System;
using CommonLibrary;
using Xunit;

namespace Tests
{
	public class CStaticMethodsTests
	{
		[Theory]
		[InlineData("0x1F", 31UL)]
		[InlineData("123", 123UL)]
		[InlineData("0b1010 0001", 0xA1UL)]
		public void To64bitsReadsHexDecimalAndBinary(string text, ulong expected)
		{
			Assert.Equal(expected, CStaticMethods.To64bits(text));
		}

		[Theory]
		[InlineData("", typeof(CStaticMethods.StringNullException))]
		[InlineData("12a", typeof(CStaticMethods.StringFormatException))]
		[InlineData("0x10000000000000000", typeof(OverflowException))]
		public void To64bitsRejectsEmptyMalformedAndOversizedText(string text, Type error)
		{
			Assert.Throws(error, () => CStaticMethods.To64bits(text));
		}

		[Fact]
		public void NarrowConversionsDropHigherBits()
		{
			Assert.Equal(0x23456789u, CStaticMethods.To32bits("0x123456789"));
			// 70000 is 0x11170, and keeping the low 16 bits gives 0x1170 = 4464.
			Assert.Equal((ushort)4464, CStaticMethods.To16bits("70000"));
			Assert.Equal((byte)0xff, CStaticMethods.To8bits("0x1ff"));
		}

		[Theory]
		[InlineData(0b11111010, 0b00000000, 3, 0b01000000)]
		[InlineData(0b11111110, 0b00111100, 4, 0b11101100)]
		[InlineData(0xAB, 0xCD, 9, 0xAB)]
		[InlineData(0xAB, 0xCD, -1, 0xCD)]
		public void To8bitsPacksUpperAndLowerBits(byte upper, byte lower, int upperBits, byte expected)
		{
			Assert.Equal(expected, CStaticMethods.To8bits(upper, lower, upperBits));
		}

		[Fact]
		public void IsLanguageCodeCorrectAcceptsIsoCodesAndEmpty()
		{
			Assert.Equal("en", CStaticMethods.IsLanguageCodeCorrect("EN"));
			Assert.Equal("", CStaticMethods.IsLanguageCodeCorrect(""));
			Assert.Throws<CStaticMethods.StringFormatException>(() => CStaticMethods.IsLanguageCodeCorrect("xx"));
		}
	}
}
