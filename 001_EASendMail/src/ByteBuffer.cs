using System;
using System.Text;

namespace EASendMail
{
    /// <summary>
    /// A growing byte array
    /// </summary>
    internal sealed class ByteBuffer
    {
        internal byte[] m_data;
        private int m_length;

        public ByteBuffer() : this(256)
        {
        }

        public ByteBuffer(int capacity)
        {
            m_data = new byte[Math.Max(capacity, 16)];
        }

        public int Length
        {
            get
            {
                return m_length;
            }
        }

        public void Append(byte[] data, int offset, int count)
        {
            if (m_length + count > m_data.Length)
            {
                Array.Resize(ref m_data, Math.Max(m_data.Length * 2, m_length + count));
            }
            Buffer.BlockCopy(data, offset, m_data, m_length, count);
            m_length += count;
        }

        public void Append(ByteCursor cursor)
        {
            Append(cursor.Buffer, cursor.Offset, cursor.Length);
        }

        public void Append(ByteCursor cursor, int count)
        {
            Append(cursor.Buffer, cursor.Offset, count);
        }

        public void Append(string value)
        {
            Append(Encoding.Default.GetBytes(value));
        }

        public void Append(byte[] data)
        {
            Append(data, 0, data.Length);
        }

        public void Append(byte value)
        {
            Append(new byte[] { value }, 0, 1);
        }

        public void Append(ByteBuffer other)
        {
            Append(other.m_data, 0, other.m_length);
        }

        public byte[] ToArray()
        {
            byte[] data = new byte[m_length];
            Buffer.BlockCopy(m_data, 0, data, 0, m_length);
            return data;
        }

        public void Clear()
        {
            m_length = 0;
        }

        public void TrimEnd(string chars)
        {
            while (m_length > 0 && chars.IndexOf((char)m_data[m_length - 1]) != -1)
            {
                m_length--;
            }
        }
    }
}
