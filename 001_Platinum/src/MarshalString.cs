using System;
using System.Text;

namespace msclr.interop
{
    /// <summary>
    /// Converts between managed strings and NUL-terminated UTF-8 text. The converted value is managed, so it
    /// can still be read after Dispose.
    /// </summary>
    public unsafe class MarshalString : IDisposable
    {
        private readonly string value;

        public MarshalString(string value)
        {
            this.value = value;
        }

        public MarshalString(sbyte* chars)
        {
            var length = 0;
            while (chars != null && chars[length] != 0)
            {
                length++;
            }
            value = chars == null ? "" : new string(chars, 0, length, Encoding.UTF8);
        }

        public static implicit operator string(MarshalString from)
        {
            return from.value;
        }

        public void Dispose()
        {
        }
    }
}
