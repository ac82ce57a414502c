/*
 * Holds a signing key's file path, password, cashier name and ACSK number; ToString shows only the
 * path.
 */
namespace Resto.Front.Api.pRRO;

public class KeysInfo
{
	public string keyPath;
	public string passWord;
	public string cashierName;
	public int ACSK;

	public override string ToString() => keyPath;

	public KeysInfo(string path, string pass, string cashier, int acsk)
	{
		keyPath = path;
		passWord = pass;
		cashierName = cashier;
		ACSK = acsk;
	}
}
