/*
 * Runs an action only when the licence file's first line equals this machine's name and its second
 * line is a Base64 signature of that name. The signature must verify as RSA with SHA-256 against
 * the embedded public key; otherwise the method logs the reason and does nothing.
 */
using System.Security.Cryptography;
using System.Text;

namespace Raltevo.Commands;

public static class CmdCommon
{
	const string PublicKey = "<RSAKeyValue><Modulus>9iycc0aGyrvTwn766rlsCODiBwGrGpUFPll1cFRvdat60AfZMqBGRNJ05oMoRDD4ZbrLtqdzW6YaudOYZ9ZkDbmNLJrtc6aqfB2JOpbwDrbzBqh25OkehdE3DXCQ9ZvYtsd5E//gJIZDWEXnxJfxhLdgsuop1hS1h0jAnIqkzjc=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

	public static string LicenceFile => Commons.AppPath("licence.lic");

	public static void DoIfIsLicensed(Action action)
	{
		if (!File.Exists(LicenceFile))
		{
			Log.WriteLine($"未找到许可文件 {LicenceFile}，燃气管线插件未载入。");
			return;
		}
		var lines = File.ReadAllLines(LicenceFile);
		using (var rsa = new RSACryptoServiceProvider())
		{
			rsa.FromXmlString(PublicKey);
			// A file with fewer than two lines fails before any decoding, while a malformed Base64
			// second line makes FromBase64String throw.
			var valid = lines.Length > 1 && lines[0] == Environment.MachineName
				&& rsa.VerifyData(Encoding.UTF8.GetBytes(lines[0]), "SHA256", Convert.FromBase64String(lines[1]));
			if (valid) action();
			else Log.WriteLine("许可文件无效，燃气管线插件未载入。");
		}
	}
}
