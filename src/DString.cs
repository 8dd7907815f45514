using System;
using System.Text;

namespace BralaNex
{
	/// <summary>
	///		Summary description for DString.
	/// </summary>
	public class DString
	{

		const int DONT_USE_BRACES = 1;
		const int USE_BRACES      = 2;
		const int BRACES_UNMATCHED = 4;
		const int DSTRING_STATIC_SIZE = 200;
		/// <summary>
		/// Passing false means no byte-order mark is emitted when encoding.
		/// </summary>
		static  UTF8Encoding utf8 = new UTF8Encoding(false);

		byte[] buff;
		int    length;
		int    spaceAvl;

		public DString()
		{
			buff = new byte[DSTRING_STATIC_SIZE];
			buff[0] = 0;           /* Ensure string is empty */
			length = 0;
			spaceAvl = DSTRING_STATIC_SIZE;
		}

		public DString(int size)
		{
			if (size <= 0)
				size = DSTRING_STATIC_SIZE;
			else
				size++;          /* need one for terminator */
			buff = new byte[size];
			buff[0] = 0;
			length = 0;
			spaceAvl = size;
		}

		public DString(string str)
		{
			// A UTF-16 char takes at most 3 UTF-8 bytes, plus one for the terminator; e.g. 10
			// chars reserve 31 bytes, raised to the 200-byte minimum.
			spaceAvl = str.Length * 3 + 1;
			if (spaceAvl < DSTRING_STATIC_SIZE) {
				spaceAvl = DSTRING_STATIC_SIZE;
			}
			buff = new byte[spaceAvl];
			length = 0;
			Append(utf8.GetBytes(str), -1);
		}

		/// <summary>
		/// Counts bytes up to the first 0 or the end of the array, so embedded zeros cut the text
		/// short.
		/// </summary>
		public static int strlen(byte[] str) {
			int i;
			for (i=0; i < str.Length && str[i] != 0; i++)
				;
			return i;
		}

		public byte[] Append(byte[] str)
		{
			return Append(str, -1);
		}

		public byte[] Append(string str)
		{
			return Append(utf8.GetBytes(str), -1);
		}

		public byte[] Append(byte[] str, int length) {
			return Append(str, 0, length);
		}

		/// <summary>
		/// A negative slen means copy from offset up to the first 0 byte. The terminator written
		/// after the copy needs one byte beyond newlen, so the buffer grows when newlen reaches
		/// spaceAvl.
		/// </summary>
		public byte[] Append(byte[] str, int offset, int slen)
		{
			int i;

			if (slen < 0)
				slen = strlen(str) - offset;

			int newlen = length + slen;
			
			// Growth doubles the needed size, so repeated appends copy the old bytes only a
			// logarithmic number of times.
			if (newlen >= spaceAvl) {
				spaceAvl = newlen * 2;
				byte[] newBuff = new byte[spaceAvl];
				for (i=0; i < length; i++)
					newBuff[i] = buff[i];
				buff = newBuff;
			}
			
			for (i=0; i < slen; i++)
				buff[length + i] = str[offset + i];
			length += slen;
			buff[length] = 0;
			return buff;
		}

		public byte[] Append(byte b) {
			int newlen = length + 1;

			if (newlen >= spaceAvl) {
				spaceAvl = newlen * 2;
				byte[] newBuff = new byte[spaceAvl];
				for (int i=0; i < length; i++)
					newBuff[i] = buff[i];
				buff = newBuff;
			}

			buff[length++] = b;
			buff[length] = 0;
			return buff;
		}
  /**
   * @param s The byte[] content which I am going to use to create an
   *  element.  I will automatically enclose it in braces if required.
   *  This element will be appended to the current content of this DSTRING.
   *  If that content is not an empty string, then a space will first be
   *  appended to the content before I append s.
   */
		public byte[] AppendElement(string str)
		{
			return AppendElement(utf8.GetBytes(str));
		}

		/// <summary>
		/// Appends str as one list element, preceded by a space when the current text ends inside a
		/// word.
		/// </summary>
		public byte[] AppendElement(byte[] str)
		{
			int lenNeeded;
			int maxSize;
			int i;
			int slen = strlen(str);
			int[] scan = ScanElement(str, slen);
			int protect = scan[0];
			maxSize = scan[1];

			// maxSize is the worst-case converted size from ScanElement and the 1 is the space, so
			// the buffer grows when the terminator would not fit.
			lenNeeded = maxSize + length + 1;
			if (lenNeeded >= spaceAvl) {
				spaceAvl = lenNeeded * 2;
				byte[] newBuff = new byte[spaceAvl];
				for (i=0; i < length; i++)
					newBuff[i] = buff[i];
				buff = newBuff;
			}
			if (NeedSpace()) {
				buff[length++] = (Byte)' ';
			}
			ConvertElement(str, slen, protect);
			return buff;
		}

		/// <summary>
		/// Writes e at the current end, either wrapped in braces or with each special byte
		/// backslash-escaped. An empty element becomes "{}".
		/// </summary>
		private void ConvertElement(byte[] e, int slen, int flags) {
			int start=0;
			int end;

			char c;
			int i;

			if (slen == 0) {
				buff[length++] = (byte) '{';
				buff[length++] = (byte) '}';
				buff[length] = 0;
				return;
			}
			end = slen;
			if ((flags & USE_BRACES) != 0 && (flags & DONT_USE_BRACES) == 0) { 
				buff[length++] = (byte) '{';
				for (i = 0; i < slen; i++)
					buff[length+i] = e[i];
				length += slen;
				buff[length++] = (byte) '}';
			} else {
				// A leading '{' is escaped and marks braces as unmatched, so every later brace is
				// escaped too.
				if (e[start] == '{') {
					buff[length++] = (byte) '\\';
					buff[length++] = (byte) '{';
					start++;
					flags |= BRACES_UNMATCHED;
				}
				while (start < end) {
					c = (char) e[start];
					switch (c) {
						case ' ':
						case '"':
						case '$':
							buff[length++] = (byte) '\\'; break;
						case '[':
						case ']':
							buff[length++] = (byte) '\\'; break;
						case '\\':
							buff[length++] = (byte) '\\'; break;
						case '{':
						case '}':
							if ((flags & BRACES_UNMATCHED) != 0)
								buff[length++] = (byte) '\\';
							break;
						case ';':
							buff[length++] = (byte) '\\'; break;
						// Control characters are replaced by a two-byte escape rather than
						// prefixed, so the original byte is skipped.
						case '\n':
							buff[length++] = (byte) '\\';
							buff[length++] = (byte) 'n';
							start++;
							continue;
						case '\f':
							buff[length++] = (byte) '\\';
							buff[length++] = (byte) 'f';
							start++;
							continue;
						case '\r':
							buff[length++] = (byte) '\\';
							buff[length++] = (byte) 'r';
							start++;
							continue;
						case '\t':
							buff[length++] = (byte) '\\';
							buff[length++] = (byte) 't';
							start++;
							continue;
						case '\u000B':
							buff[length++] = (byte) '\\';
							buff[length++] = (byte) 'v';
							start++;
							continue;
					}
					buff[length++] = (byte) c;
					start++;
				}
			}
			buff[length] = 0;
		}

		public int Length() {
			return length;
		}

		/// <summary>
		/// No space is needed at the start, after an opening brace that follows whitespace or
		/// begins the text, or after unescaped whitespace.
		/// </summary>
		private bool NeedSpace() {
			int i;
			char c;
			if (length == 0)
				return false;
			i = length - 1;
			c = (char)buff[i];
			if (c == '{') {
				do {
					if (i == 0)
						return false;
					i--;
				} while (buff[i] == '{');
				if (Char.IsWhiteSpace((char)buff[i]))
					return false;
			} else {
				if (Char.IsWhiteSpace(c)) {
					if (i == 0 || buff[i - 1] != '\\')
						return false;
				}
			}
			return true;
		}

  /**
   * @param e The prospective element content.
   * @return The quoting flags and the space needed for the converted element.
   */
		public static int[] ScanElement(byte[] e, int length)
		{
			int flags = 0;
			int i = 0;
			int brace_depth = 0;
			int lim = length;
			int risky_ending = (i != lim) ? 2 : 1;
			char c;
			int[] answer = new int[2];

			if (i == lim) {
				answer[0] = USE_BRACES;
				answer[1] = USE_BRACES;
				return answer;
			}

			c = (char) e[i];
			if (c == '{' || c == '"') {
				flags |= USE_BRACES;
			}
           
			while (i != lim) {
				c = (char) e[i];
				switch (c) {
					case ' ':
					case '$':
					case '\n':
					case '\f':
					case '\r':
					case '\t':
					case '\u000B':
						flags |= USE_BRACES;
						break;
					case '{':
						brace_depth++;
						break;
					case '}':
						brace_depth--;
						if (brace_depth < 0) {
							flags |= DONT_USE_BRACES|BRACES_UNMATCHED;
						}
						break;
					case ';':
					case '[':
						flags |= USE_BRACES;
						break;
					case '|':
						break;
					case '\\':
						// A trailing backslash, or one before a newline, cannot sit inside braces,
						// so escaping is forced and earlier flags are dropped.
						if (((i+1) == lim) || (e[i+1] == '\n')) {
							flags = DONT_USE_BRACES|BRACES_UNMATCHED;
						} else {
							// Skips the escaped byte so it is not scanned as a brace or separator.
							i++;
							flags |= USE_BRACES;
						}
						break;
				}
				i++;
			}
			// Unbalanced braces force escaping, because a braced form would not parse back.
			if (brace_depth != 0) {
				flags = DONT_USE_BRACES|BRACES_UNMATCHED;
			}
			answer[0] = flags;
			answer[1] = 2*i + risky_ending;
			return answer;
		}

  /**
   * @param len The new length for the buffer.  Characters above this
   *  position will be discarded, or new 0's added in the open area.
   * side effect: may replace buff
   */
		public void SetLength(int len)
		{
			int i;

			if (len < 0)
				len = 0;
			if (len > length) {
				spaceAvl = len + 1;
				byte[] newBuff = new byte[spaceAvl];
				for (i=0; i < length; i++)
					newBuff[i] = buff[i];
				buff = newBuff;
			}
			length = len;
			buff[length] = 0;
		}

		public override string ToString() {
			return utf8.GetString(buff, 0, length);
		}

		/// <summary>
		/// Returns the live array, which later appends may replace; its size exceeds Length().
		/// </summary>
		public byte[] Value()
		{
			return buff;
		}
	}
}
