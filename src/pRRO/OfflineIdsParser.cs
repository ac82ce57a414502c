using Resto.Front.Api;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace pRRO
{
	internal class OfflineIdsParser
	{
		/// <summary>
		/// Получает из всего полученого ответа от сервера только список оффлайн ид, убирая токен и сообщение об операциях
		/// </summary>
		/// <param name="signedBytes">Полученый от сервера ответ</param>
		/// <returns>Список оффлайн ид</returns>
		public static byte[] GetOfflineIdsList (byte[] signedBytes) 
		{
			string answer = Encoding.UTF8.GetString(signedBytes);
			// Keeps text from the XML declaration through "</RS>"; 5 is that tag's length. Start
			// 10 and tag at 90 keep characters 10 to 94.
			int start = answer.IndexOf("<?xml");
			int end = answer.IndexOf("</RS>") + 5;
			string idsXml = answer.Substring(start, end - start);
			return Encoding.UTF8.GetBytes(idsXml);
		}
	}
}
