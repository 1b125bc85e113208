/*
 * Cuts strings to a Shift-JIS byte budget without leaving half a double-byte character at the end.
 */
using System.Text;

namespace Evvivo.Dl350Importer
{
	/// <summary>
	/// 拡張メソッドのクラス
	/// </summary>
	public static class ExtensionMethod
	{
		/// <summary>
		/// 文字列型の拡張メソッド。指定した文字数を超えている場合は、指定された文字数になるように削除する。
		/// ※日本語だと、文字数カウントがずれるので、注意！
		/// </summary>
		/// <param name="str">削除したい文字列</param>
		/// <param name="len">文字数</param>
		/// <returns>削除後の文字列</returns>
		public static string CutLeftString(this string str, int len)
		{
			var sjisEncoding = Encoding.GetEncoding("shift_jis");

			// Keeps at most len - 1 bytes; if that cut splits a two-byte character, decoding one
			// more byte gives the same character count, so the broken last character is removed.
			// Example, len 4: "あい" becomes "あ" and "abcd" becomes "abc".
			if (sjisEncoding.GetByteCount(str) > len - 1)
			{
				byte[] sjisByteArray = sjisEncoding.GetBytes(str);
				string ret = sjisEncoding.GetString(sjisByteArray, 0, len - 1);

				if (ret.Length == sjisEncoding.GetString(sjisByteArray, 0, len).Length)
				{
					ret = ret.Remove(ret.Length - 1);
				}
				return ret;
			}
			else
			{
				return str;
			}
		}
	}
}
