/*
 * String helpers that detect and extract a leading ten-digit code, fragments shaped like excise
 * stamps or barcodes, and version numbers. They also write characters as numeric references and
 * encrypt text to Base64 and back.
 */
namespace Resto.Front.Api.pRRO;

using System.Linq;
using System.Text;
using System;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

public static class StringExtension
{
	/// <summary>
	/// Matches ten digits at the very start, with whitespace allowed between them, and strips
	/// spaces, so "12 345 67890 Soup" gives "1234567890"; when nothing matches the result is an
	/// empty string.
	/// </summary>
	public static string FindCodeInString(this string inputString)
	{
		if (string.IsNullOrWhiteSpace(inputString))
			return null;

		var regex = new Regex(@"^\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*");
		return regex.Match(inputString).Value.Replace(" ", "");
	}

	public static string DeleteCodeFromName(this string inputString)
	{
		if (string.IsNullOrWhiteSpace(inputString))
			return null;

		// The match also takes an optional "#" and at most one whitespace character, so
		// "1234567890# Soup" becomes "Soup".
		var regex = new Regex(@"^\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*#?\s?");
		Match match = regex.Match(inputString);
		if (!match.Success)
			return inputString;

		return inputString.Replace(match.Value, String.Empty);
	}

	public static bool IsCodeInName(this string inputString)
	{
		if (string.IsNullOrWhiteSpace(inputString))
			return false;

		// Strings of 14 characters or fewer are rejected before matching, so "1234567890#abc"
		// returns false.
		if (inputString.Count() <= 14)
			return false;

		var regex = new Regex(@"^\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*#?");
		return regex.Match(inputString).Success;
	}

	public static bool IsCodeInString(this string inputString)
	{
		if (string.IsNullOrWhiteSpace(inputString))
			return false;

		var regex = new Regex(@"^\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*\d");
		return regex.Match(inputString).Success;
	}

	public static bool IsExciseStamp(this string inputString)
	{
		if (string.IsNullOrWhiteSpace(inputString))
			return false;

		//Ukraine abc regex [а-яА-ЯІіЇїЄєa-zA-Z]
		var regex = new Regex(@"\d*\d*\s*[а-яА-ЯІіЇїЄєa-zA-Z]\s*[а-яА-ЯІіЇїЄєa-zA-Z]\s*[а-яА-ЯІіЇїЄєa-zA-Z]\s*[а-яА-ЯІіЇїЄєa-zA-Z]\s*\d\s*\d\s*\d\s*\d\s*\d\d*");
		return regex.Match(inputString).Success;
	}

	public static string FindExciseStamp(this string inputString)
	{
		if (string.IsNullOrWhiteSpace(inputString))
			return null;

		var regex = new Regex(@"\d*\d*\s*[а-яА-ЯІіЇїЄєa-zA-Z]\s*[а-яА-ЯІіЇїЄєa-zA-Z]\s*[а-яА-ЯІіЇїЄєa-zA-Z]\s*[а-яА-ЯІіЇїЄєa-zA-Z]\s*\d\s*\d\s*\d\s*\d\s*\d\d*");
		// Returns the leftmost fragment with its spaces removed, so "АБ ВГ 12345" gives
		// "АБВГ12345".
		return regex.Match(inputString).Value.Replace(" ", "");
	}

	public static bool IsBarCode(this string inputString)
	{
		if (string.IsNullOrWhiteSpace(inputString) || inputString.Length < 4)
			return false;

		// Only the end is anchored, so any string ending in at least eight digits passes.
		var regex = new Regex(@"/*\d{8,14}$");
		return regex.Match(inputString).Success;
	}

	public static string FindBarCode(this string inputString)
	{
		if (string.IsNullOrWhiteSpace(inputString))
			return null;

		// On a longer run of digits the leftmost match is the last 14 digits; slashes are
		// stripped, so "ab/12345678" gives "12345678".
		var regex = new Regex(@"/*\d{8,14}$");
		return regex.Match(inputString).Value.Replace("/", "");
	}


	public static string GetPartEncodedString(this string inputString)
	{
		var length = inputString.Count();
		string output = "";
		for (int index = 0; index != length; ++index)
		{
			var item = inputString[index];
			// Codes below 1000 are copied, codes from 1000 to 50000 become references such as
			// "&#1041;" for 'Б', and higher codes are dropped.
			if (item < 1000)
			{
				output += item;
				continue;
			}
			else if (item <= 50000)
				output += "&#" + ((int)item) + ";";
		}
		return output;
	}






	/// <summary>
	/// Crypt and Decrypt share key and iv; if either changes, Decrypt returns null for text
	/// encrypted earlier.
	/// </summary>
	private static byte[] key = { 1, 2, 3, 4, 5, 6, 7, 8 }; // длина в байтах
	private static byte[] iv = { 1, 2, 3, 4, 5, 6, 7, 8 };

	/// <summary>
	/// Encodes the text as UTF-16, encrypts it with DES in the provider's default CBC mode with
	/// PKCS7 padding, and returns Base64.
	/// </summary>
	public static string Crypt(this string text)
	{
		DES des = DES.Create();
		var encryptor = des.CreateEncryptor(key, iv);
		var bytes = Encoding.Unicode.GetBytes(text);
		return Convert.ToBase64String(encryptor.TransformFinalBlock(bytes, 0, bytes.Length));
	}

	public static string Decrypt(this string text)
	{
		try
		{
			DES des = DES.Create();
			var decryptor = des.CreateDecryptor(key, iv);
			var base64Data = Convert.FromBase64String(text);
			var bytes = decryptor.TransformFinalBlock(base64Data, 0, base64Data.Length);
			return Encoding.Unicode.GetString(bytes);
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// keyAes and IVAes are 16 bytes each, which gives AES-128; both AES methods must use the same
	/// pair.
	/// </summary>
	private static byte[] keyAes = {
		0x00, 0x00, 0x00, 0x00,
		0x00, 0x00, 0x00, 0x00,
		0x00, 0x00, 0x00, 0x00,
		0x00, 0x00, 0x00, 0x00
	};
	private static byte[] IVAes = {
		0x00, 0x00, 0x00, 0x00,
		0x00, 0x00, 0x00, 0x00,
		0x00, 0x00, 0x00, 0x00,
		0x00, 0x00, 0x00, 0x00
	};

	public static string CryptAES(this string text)
	{
		Aes aes = Aes.Create();
		aes.Key = keyAes;
		var encryptor = aes.CreateEncryptor(keyAes, IVAes);
		var bytes = Encoding.Unicode.GetBytes(text);
		return Convert.ToBase64String(encryptor.TransformFinalBlock(bytes, 0, bytes.Length));
	}

	public static string DecryptAES(this string text)
	{
		try
		{
			Aes aes = Aes.Create();
			var decryptor = aes.CreateDecryptor(keyAes, IVAes);
			var base64Data = Convert.FromBase64String(text);
			var bytes = decryptor.TransformFinalBlock(base64Data, 0, base64Data.Length);
			return Encoding.Unicode.GetString(bytes);
		}
		catch
		{
			return null;
		}
	}

	public static Version GetVersionFromString(this string inputString)
	{
		if (string.IsNullOrWhiteSpace(inputString))
			return null;

		return new Version(inputString);
	}

	public static Version ParseVersionInPartString(this string inputString)
	{
		if (string.IsNullOrWhiteSpace(inputString))
			return null;

		/// Тестовая XML при переходе в офлайн содержит в себе строку " Tax Office v:0.011.02 ",
		/// Необходимо убрать из нее лишние знаки и символы
		/// regex: (\d+\.\d+\.\d+(\.\d+)?)

		var version = Regex.Match(inputString, @"(\d+\.\d+\.\d+(\.\d+)?)").Value;
		// Takes the first dotted number with three or four parts, so " Tax Office v:0.011.02 "
		// gives Version 0.11.2; if there is no such number, the empty match makes the constructor
		// throw.
		return new Version(version);
	}

	public static bool isVersion(this string inputString)
	{
		if (string.IsNullOrWhiteSpace(inputString))
			return false;

		var parseCompleted = Regex.Match(inputString, @"(\d+\.\d+\.\d+\.\d+)").Success;
		if (!parseCompleted)
			return false;

		return Version.TryParse(inputString, out _);
	}

	public static bool IsPrroDb(this string inputString)
	{
		if (string.IsNullOrWhiteSpace(inputString))
			return false;

		// The end is not anchored, so "1234567890.db-journal" also matches.
		var regex = new Regex(@"^\d{10}\.db");
		return regex.Match(inputString).Success;
	}

	public static string ReplaceUtfSymbols(this string inputString)
	{
		return inputString.Replace("&lt;np&gt;", "<np >");
	}
}
