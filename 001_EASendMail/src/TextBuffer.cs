/*
 * Wraps a StringBuilder as a growable text buffer whose characters can also be read and written as
 * bytes. The byte overloads turn each byte into the char with the same code (0 to 255), and ByteAt
 * turns it back, so bytes survive a round trip as long as only such characters are stored.
 * Searching, slicing and editing pass through to the StringBuilder and keep its range checks.
 */
namespace EASendMail
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Collections.Generic;
    using System.Net.Sockets;

    internal sealed class TextBuffer
    {
        private StringBuilder m_buffer = new StringBuilder();

        public TextBuffer()
        {
        }

        /// <summary>
        /// A linear scan from the start that returns the first matching index, or -1 when there is
        /// no match or the buffer is empty.
        /// </summary>
        public int IndexOf(char cTemp)
        {
            int index = -1;
            int iBufferSize = this.m_buffer.Length;
            for (int i = 0; i < iBufferSize; i++)
            {
                if (cTemp == this.m_buffer[i])
                {
                    index = i;
                    break;
                }
            }
            return index;
        }

        public int IndexOf(byte b)
        {
            return this.IndexOf(System.Convert.ToChar(b));
        }

        /// <summary>
        /// Scans backward from the last character, so it returns the highest matching index, or -1.
        /// </summary>
        public int LastIndexOf(char cTemp)
        {
            int index = -1;
            int iBufferSize = this.m_buffer.Length;
            for (int i = (iBufferSize - 1); i >= 0; i--)
            {
                if (cTemp == this.m_buffer[i])
                {
                    index = i;
                    break;
                }
            }
            return index;
        }

        public int LastIndexOf(byte b)
        {
            return this.LastIndexOf(System.Convert.ToChar(b));
        }

        public int GetLength()
        {
            return this.m_buffer.Length;
        }

        public void Clear()
        {
            this.m_buffer.Remove(0, this.m_buffer.Length);
        }

        public void RemoveRange(int i, int c)
        {
            this.m_buffer.Remove(i, c);
        }

        public void Insert(int i, string str)
        {
            this.m_buffer.Insert(i, str);
        }

        public void Insert(int i, char cTemp)
        {
            this.m_buffer.Insert(i, cTemp);
        }

        public void Insert(int i, byte b)
        {
            this.m_buffer.Insert(i, System.Convert.ToChar(b));
        }

        public void EnsureCapacity(int i)
        {
            this.m_buffer.EnsureCapacity(i);
        }

        /// <summary>
        /// Copies the range into a new, independent buffer; a start or count outside the content
        /// throws ArgumentOutOfRangeException from StringBuilder.ToString.
        /// </summary>
        public TextBuffer Slice(int start, int count)
        {
            TextBuffer buffer = new TextBuffer();
            buffer.Append(this.Substring(start, count));
            return buffer;
        }

        public TextBuffer Slice(int start)
        {
            TextBuffer buffer = new TextBuffer();
            buffer.Append(this.Substring(start));
            return buffer;
        }

        public string Substring(int start, int count)
        {
            return this.m_buffer.ToString(start, count);
        }

        /// <summary>
        /// A start equal to the length gives an empty string; a larger start makes the count
        /// negative and throws.
        /// </summary>
        public string Substring(int start)
        {
            return this.m_buffer.ToString(start, this.m_buffer.Length - start);
        }

        public void Append(string str)
        {
            this.m_buffer.Append(str);
        }

        public void Append(string str, int start, int count)
        {
            this.m_buffer.Append(str.Substring(start, count));
        }

        public void Append(char cTemp)
        {
            this.m_buffer.Append(cTemp);
        }

        public void Append(byte b)
        {
            this.m_buffer.Append(System.Convert.ToChar(b));
        }

        public char CharAt(int i)
        {
            return this.m_buffer[i];
        }

        public byte ByteAt(int i)
        {
            // Convert.ToByte throws OverflowException for a char above 255, so text appended as a
            // string containing such characters cannot be read back as bytes.
            char cTemp = this.m_buffer[i];
            return System.Convert.ToByte(cTemp);
        }

        public override string ToString()
        {
            return this.m_buffer.ToString();
        }
    }
}
