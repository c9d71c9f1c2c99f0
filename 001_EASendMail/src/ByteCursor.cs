using System;
using System.Text;

namespace EASendMail
{
    /// <summary>
    /// A position in a byte array
    /// </summary>
    internal sealed class ByteCursor
    {
        private byte[] m_buffer;
        private int m_offset;

        public ByteCursor(byte[] buffer, int offset)
        {
            m_buffer = buffer;
            m_offset = offset;
        }

        public static explicit operator ByteCursor(byte[] data)
        {
            return new ByteCursor(data, 0);
        }

        public static explicit operator ByteCursor(string data)
        {
            return new ByteCursor(Encoding.Default.GetBytes(data), 0);
        }

        public byte[] Buffer
        {
            get
            {
                return m_buffer;
            }
        }

        public int Offset
        {
            get
            {
                return m_offset;
            }
        }

        /// <summary>
        /// Bytes left from the position
        /// </summary>
        public int Length
        {
            get
            {
                return m_offset < m_buffer.Length ? m_buffer.Length - m_offset : 0;
            }
        }

        /// <summary>
        /// Current byte, 0 at the end
        /// </summary>
        public byte Value
        {
            get
            {
                return IsEnd ? (byte)0 : m_buffer[m_offset];
            }
        }

        /// <summary>
        /// Current byte lower-cased
        /// </summary>
        public byte LowerValue
        {
            get
            {
                byte b = Value;
                return (b >= 'A' && b <= 'Z') ? (byte)(b + 32) : b;
            }
        }

        public bool IsEnd
        {
            get
            {
                return m_offset >= m_buffer.Length;
            }
        }

        public bool HasMore
        {
            get
            {
                return !IsEnd;
            }
        }

        /// <summary>
        /// Nothing to read
        /// </summary>
        public bool IsEmpty()
        {
            return Length == 0;
        }

        public ByteCursor Copy()
        {
            return new ByteCursor(m_buffer, m_offset);
        }

        public byte ByteAt(int index)
        {
            return m_buffer[m_offset + index];
        }

        public ByteCursor IndexOf(byte value)
        {
            int i = Array.IndexOf(m_buffer, value, Math.Min(m_offset, m_buffer.Length));
            return i == -1 ? null : new ByteCursor(m_buffer, i);
        }

        public ByteCursor IndexOfAny(string values)
        {
            for (int i = m_offset; i < m_buffer.Length; i++)
            {
                if (values.IndexOf((char)m_buffer[i]) != -1)
                {
                    return new ByteCursor(m_buffer, i);
                }
            }
            return null;
        }

        /// <summary>
        /// The position just after the next '\n', null if there is none
        /// </summary>
        public ByteCursor NextLine()
        {
            ByteCursor lf = IndexOf((byte)'\n');
            return lf == null ? null : Next(lf);
        }

        public override string ToString()
        {
            return ToString(Length);
        }

        public string ToString(int count)
        {
            return Encoding.Default.GetString(m_buffer, m_offset, count);
        }

        public byte[] ToArray()
        {
            byte[] data = new byte[Length];
            System.Buffer.BlockCopy(m_buffer, m_offset, data, 0, data.Length);
            return data;
        }

        /// <summary>
        /// The rest, or null when it holds nothing but line breaks
        /// </summary>
        public ByteCursor TrimForHash()
        {
            for (int i = m_offset; i < m_buffer.Length; i++)
            {
                if (m_buffer[i] != '\r' && m_buffer[i] != '\n')
                {
                    return Copy();
                }
            }
            return null;
        }

        public ByteCursor TrimForBody()
        {
            return TrimForHash();
        }

        public static ByteCursor Next(ByteCursor cursor)
        {
            return Advance(cursor, 1);
        }

        public static ByteCursor Advance(ByteCursor cursor, int count)
        {
            return new ByteCursor(cursor.m_buffer, cursor.m_offset + count);
        }

        public static int Distance(ByteCursor to, ByteCursor from)
        {
            return to.m_offset - from.m_offset;
        }

        public static bool Reached(ByteCursor cursor, ByteCursor end)
        {
            return cursor.m_offset >= end.m_offset;
        }

        /// <summary>
        /// Compares count bytes with a string, ignoring case; 0 when equal
        /// </summary>
        public static int CompareBytes(ByteCursor cursor, string value, int count)
        {
            for (int i = 0; i < count; i++)
            {
                int a = cursor.m_offset + i < cursor.m_buffer.Length ? char.ToLowerInvariant((char)cursor.m_buffer[cursor.m_offset + i]) : -1;
                int b = i < value.Length ? char.ToLowerInvariant(value[i]) : -1;
                if (a != b)
                {
                    return a < b ? -1 : 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Finds a string from the position on, null if it is absent
        /// </summary>
        public static ByteCursor Find(ByteCursor cursor, string value)
        {
            for (ByteCursor c = cursor.Copy(); c.Length >= value.Length; c = Next(c))
            {
                if (string.CompareOrdinal(Encoding.Default.GetString(c.m_buffer, c.m_offset, value.Length), value) == 0)
                {
                    return c;
                }
            }
            return null;
        }

        public static bool operator <(ByteCursor a, ByteCursor b)
        {
            return a.m_offset < b.m_offset;
        }

        public static bool operator >(ByteCursor a, ByteCursor b)
        {
            return a.m_offset > b.m_offset;
        }
    }
}
