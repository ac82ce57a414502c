/*
 * Provides string extensions that detect or extract an excise stamp or a trailing barcode with
 * regular expressions.
 */
using System;
using System.Text.RegularExpressions;

namespace ExciseStampProcessing
{
	public static class StringExtension
	{
		public static Boolean IsExciseStamp(this String inputString)
		{
			if(String.IsNullOrWhiteSpace(inputString)) return false;
			// The pattern allows optional leading digits and spaces, then four Cyrillic or Latin
			// letters, one optional space and six digits. It is unanchored, so it matches anywhere
			// in the text.
			String _pattern = @"\d*\d*\s*([а-яА-ЯІіЇїЄєa-zA-Z]){4}\s?(\d){6}";
			return Regex.Match(inputString, _pattern, RegexOptions.None).Success;
		}
		public static String FindExciseStamp(this String inputString)
		{
			if (String.IsNullOrWhiteSpace(inputString)) return null;
			String _pattern = @"\d*\d*\s*([а-яА-ЯІіЇїЄєa-zA-Z]){4}\s?(\d){6}";
			// For example, "АБВГ 123456" becomes "АБВГ123456". Leading digits are kept, so "12
			// АБВГ 123456" gives "12АБВГ123456". With no match, the result is empty.
			return Regex.Match(inputString, _pattern, RegexOptions.None).Value.Replace(" ", "");
		}

		public static Boolean IsBarCode(this String inputString)
		{
			if (String.IsNullOrWhiteSpace(inputString)|| inputString.Length < 4) return false;
			// Needs 8 to 14 digits at the end of the string, optionally preceded by slashes.
			String _pattern = @"/*\d{8,14}$";
			return Regex.Match(inputString, _pattern, RegexOptions.None).Success;
		}
		public static String FindBarCode(this String inputString)
		{
			if (String.IsNullOrWhiteSpace(inputString)) return null;
			String _pattern = @"/*\d{8,14}$";
			// For example, "x/4820000000001" gives "4820000000001".
			return Regex.Match(inputString, _pattern, RegexOptions.None).Value.Replace("/", "");
		}
	}
}
