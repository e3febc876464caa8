using System.Text;

namespace live2d.Euclid.SDKUnity.Native {
internal static partial class NativeInterface
{
	private static readonly Encoding _Encording = new UTF8Encoding();

	
	/// <summary>
	/// One extra byte is added for the terminating zero. For example, "ab" gives 3 and "é" gives 3.
	/// </summary>
	public static int GetNTBSCount(string str)
	{
		return _Encording.GetByteCount(str) + 1;
	}

	/// <summary>
	/// byteCount should come from GetNTBSCount for the same string; a smaller value leaves no room
	/// for the text plus its terminator.
	/// </summary>
	public static unsafe void GetNTBS(string str, byte *bytes, int byteCount)
	{
		fixed (char * strp = str)
		{
			_Encording.GetBytes(strp, str.Length, bytes, byteCount - 1);
			// Writes the terminator in the last byte, which GetBytes was told not to use.
			bytes[byteCount - 1] = 0;
		}
	}


	/// <summary>
	/// The zero-terminated bytes of str, as GetNTBSCount and GetNTBS describe them.
	/// </summary>
	public static unsafe byte[] GetBytes(string str)
	{
		byte[] bytes = new byte[GetNTBSCount(str)];
		fixed (byte * bytesp = bytes)
			GetNTBS(str, bytesp, bytes.Length);
		return bytes;
	}


	/// <summary>
	/// Decodes exactly byteCount bytes. Pass the length without any trailing zero, or a '\0'
	/// character ends up in the string.
	/// </summary>
	public static unsafe string GetString(byte* bytes, int byteCount)
	{
		int charCount = _Encording.GetCharCount(bytes, byteCount);

		// A string is allocated at the decoded length and then filled in place through a fixed
		// pointer, so no temporary char array is needed.
		string str = new string('\0', charCount);

		fixed (char * outputBuffer = str)
			_Encording.GetChars(bytes, byteCount, outputBuffer, charCount);

		return str;
	}

	public static string GetString(byte[] bytes)
	{
		return _Encording.GetString(bytes);
	}

}
}
