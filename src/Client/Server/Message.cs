/*
 * Builds and parses length-prefixed binary messages in a fixed-size byte array, using one cursor
 * for both reading and writing. Each message starts with four big-endian ints at offsets 0, 4, 8
 * and 12: total length, message type, transaction id and code. Every Put method writes at the
 * cursor, advances it and rewrites the length field to the new cursor. Every Extract method reads
 * at the cursor and advances it. The request builders call Create, then a header method, then
 * their payload Puts. Write then sends bytes 0 up to the cursor, and the clone methods give reader
 * copies of a received buffer.
 */
using System;
using System.IO;
using VideoOS.Platform.AccessControl.Plugin;
using System.Text;
using Norrinix.Constants;

namespace Norrinix.Client.Server
{

    /// <summary>
    /// One instance serves either as a writer or as a reader, because Put and Extract share the
    /// same cursor; mixing them moves one position for both.
    /// </summary>
    internal class Message
    {
        /// <summary>
        /// The array may be larger than the message; the meaningful bytes end at the cursor while
        /// writing, or at the length field when reading.
        /// </summary>
        public byte[] Buffer
        {
            get;
            private set;
        }

        /// <summary>
        /// Index of the next byte to read or write; Create and SetBuffer set it to 4, just past the
        /// length field.
        /// </summary>
        int _mIPos = 0;

        /// <summary>
        /// Returns -1 when there is no buffer, so callers can tell an empty object from position 0.
        /// </summary>
        public int GetPosition()
        {
            if (Buffer == null)
            {
                return -1;
            }
            else
            {
                return _mIPos;
            }
        }
        /// <summary>
        /// Out-of-range positions are ignored without error; a position equal to Buffer.Length is
        /// also rejected, so the cursor can't be set to the exact end this way.
        /// </summary>
        public void SetPosition(int iPos)
        {
            if (Buffer != null)
            {
                if (iPos >= 0 && iPos < Buffer.Length)
                {
                    _mIPos = iPos;
                }
            }
        }


        /// <summary>
        /// Scans forward from iPos for a zero byte and reports whether one exists before the end of
        /// the array; iPos is a copy, so the cursor is not moved.
        /// </summary>
        protected bool IsItSafeToExtractString(int iPos)
        {
            if (Buffer == null)
            {
                return false;
            }

            int iSrcBuffLen = Buffer.Length;

            while (iPos < iSrcBuffLen)
            {
                if (Buffer[iPos++] == '\0')
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Big-endian 16-bit read with no bounds check; bytes 0x01 0x02 give 258, and the result is
        /// never negative.
        /// </summary>
        public static int GetShort(byte[] b, int iOffset)
        {
            int i0 = b[iOffset] & 0xff;
            int i1 = b[iOffset + 1] & 0xff;

            return (i0 << 8) | i1;
        }
        /// <summary>
        /// Stores only the low 16 bits of i, big-endian; higher bits are dropped.
        /// </summary>
        protected void SetShort(int iOffset, int i)
        {
            Buffer[iOffset] = (byte)((i >> 8) & 0xff);
            Buffer[iOffset + 1] = (byte)(i & 0xff);
        }
        /// <summary>
        /// Big-endian 32-bit read; bytes 00 00 01 00 give 256, and a first byte of 0x80 or more
        /// gives a negative result, for example FF FF FF FF gives -1.
        /// </summary>
        public static int GetInt(byte[] b, int iOffset)
        {
            int i0 = b[iOffset] & 0xff;
            int i1 = b[iOffset + 1] & 0xff;
            int i2 = b[iOffset + 2] & 0xff;
            int i3 = b[iOffset + 3] & 0xff;

            return (i0 << 24) | (i1 << 16) | (i2 << 8) | (i3);
        }
        /// <summary>
        /// Little-endian counterpart of GetInt; bytes 00 01 00 00 give 256.
        /// </summary>
        public static int GetIntRev(byte[] b, int iOffset)
        {
            int i3 = b[iOffset + 3] & 0xff;
            int i2 = b[iOffset + 2] & 0xff;
            int i1 = b[iOffset + 1] & 0xff;
            int i0 = b[iOffset] & 0xff;

            return (i3 << 24) | (i2 << 16) | (i1 << 8) | (i0);
        }
        protected int GetInt(int iOffset)
        {
            return GetInt(Buffer, iOffset);
        }
        protected int GetIntRev(int iOffset)
        {
            return GetIntRev(Buffer, iOffset);
        }
        /// <summary>
        /// Mirror of GetInt: writes i most significant byte first, so GetInt at the same offset
        /// returns i unchanged.
        /// </summary>
        protected void SetInt(int iOffset, int i)
        {
            Buffer[iOffset] = (byte)((i >> 24) & 0xff);
            Buffer[iOffset + 1] = (byte)((i >> 16) & 0xff);
            Buffer[iOffset + 2] = (byte)((i >> 8) & 0xff);
            Buffer[iOffset + 3] = (byte)(i & 0xff);
        }

        //
        //  Length manipulations
        //
        public int GetMsgLen()
        {
            // Unlike the header getters below, which return -1, this throws when the four length
            // bytes are not present.
            if (Buffer == null || Buffer.Length < 4)
            {
                throw new EndOfBufferException();
            }

            return GetInt(0);
        }
        /// <summary>
        /// Each Put method calls this with the cursor, so the length field always counts every byte
        /// written so far, including these four.
        /// </summary>
        protected void SetMsgLen(int l)
        {
            if (Buffer == null || Buffer.Length < 4)
            {
                throw new EndOfBufferException();
            }

            SetInt(0, l);
        }

        //
        //  Factories
        //
        public void SetBuffer(byte[] buff)
        {
            // Keeps the caller's array rather than copying it, and starts reading at 4 so the
            // first ExtractInt returns the message type; no null check is made here.
            Buffer = buff;
            _mIPos = 4;
        }

        /// <summary>
        /// Replaces any previous buffer with a new zeroed one and records length 4, an empty
        /// message holding only its length field. If iBuffLen is under 4, SetMsgLen throws and the
        /// exception is swallowed, leaving a buffer on which every Put call throws.
        /// </summary>
        public void Create(int iBuffLen)
        {
            Buffer = new byte[iBuffLen];

            try
            {
                SetMsgLen(4);
            }
            catch (EndOfBufferException)
            {
            }

            _mIPos = 4;
        }
        public void Create()
        {
            // 8500 bytes is the default capacity; the buffer never grows, so a Put that would pass
            // this size throws EndOfBufferException.
            Create(8500);
        }

        public Message()
        {
            Buffer = null;
            _mIPos = 0;

            Create();
        }
        public Message(int iBuffLen)
        {
            Buffer = null;
            _mIPos = 0;

            Create(iBuffLen);
        }
        /// <summary>
        /// With cloneBuff false both objects share one array, so writes through either are seen by
        /// the other.
        /// </summary>
        public Message(byte[] buff, bool cloneBuff)
        {
            Buffer = null;
            _mIPos = 0;

            SetBuffer(cloneBuff ? (byte[])buff.Clone() : buff);
        }

        /// <summary>
        /// Reads the code at offset 12 without touching the cursor; -1 stands for a missing header
        /// but is also a possible stored value.
        /// </summary>
        public int GetICode()
        {
            if (Buffer == null || Buffer.Length < 16)
            {
                return -1;
            }

            return GetInt(12);
        }
        /// <summary>
        /// Message type at offset 4, compared against MessageId constants in ToString; -1 when
        /// fewer than 8 bytes exist.
        /// </summary>
        public int GetMsgType()
        {
            if (Buffer == null || Buffer.Length < 8)
            {
                return -1;
            }

            return GetInt(4);
        }
        /// <summary>
        /// Transaction id at offset 8; async headers store -1 here, the same value returned for a
        /// short buffer.
        /// </summary>
        public int GetTrId()
        {
            if (Buffer == null || Buffer.Length < 12)
            {
                return -1;
            }

            return GetInt(8);
        }




        //
        //  GET
        //
        public byte ExtractByte()
        {
            // The check allows reading the last byte of the array; the cursor moves only when a
            // byte is returned.
            if (Buffer == null || (_mIPos + 1 > Buffer.Length))
            {
                throw new EndOfBufferException();
            }

            return Buffer[_mIPos++];
        }
        /// <summary>
        /// Throws before reading if fewer than four bytes remain, so a failed call leaves the
        /// cursor where it was.
        /// </summary>
        public int ExtractInt()
        {
            if (Buffer == null || (_mIPos + 4 > Buffer.Length))
            {
                throw new EndOfBufferException();
            }

            int i = GetInt(_mIPos);
            _mIPos += 4;

            return i;
        }
        /// <summary>
        /// Same as ExtractInt but reads the four bytes little-endian through GetIntRev.
        /// </summary>
        public int ExtractIntRev()
        {
            if (Buffer == null || (_mIPos + 4 > Buffer.Length))
            {
                throw new EndOfBufferException();
            }

            int i = GetIntRev(_mIPos);
            _mIPos += 4;

            return i;
        }
        /// <summary>
        /// Requires a zero terminator before the end of the array; afterwards the cursor sits just
        /// past it. Example: 'A','B',0 at position 20 returns "AB" and leaves the cursor at 23.
        /// </summary>
        public string ExtractNonUnicodeStr()
        {
            if (Buffer == null || IsItSafeToExtractString(_mIPos) == false)
            {
                throw new EndOfBufferException();
            }

            int iStart = _mIPos;
            while (Buffer[_mIPos] != '\0')
            {
                ++_mIPos;
            }

            // Only the string's own bytes are decoded, with the system default code page.
            string sTmp = System.Text.Encoding.Default.GetString(Buffer, iStart, _mIPos - iStart);
            ++_mIPos;

            return sTmp;
        }
        /// <summary>
        /// Counterpart of PutStr: decodes the bytes before the terminator as UTF-8. If decoding
        /// throws, the error is logged and null is returned, but the string's bytes and terminator
        /// are still consumed.
        /// </summary>
        public string ExtractStr()
        {
            if (Buffer == null || IsItSafeToExtractString(_mIPos) == false)
            {
                throw new EndOfBufferException();
            }

            int iStart = _mIPos;
            while (Buffer[_mIPos] != '\0')
            {
                ++_mIPos;
            }
            string sTmp = null;
            try
            {
                sTmp = System.Text.Encoding.UTF8.GetString(Buffer, iStart, _mIPos - iStart);
            }
            catch (Exception ex)
            {
                ACUtil.Log(true, "Message", ex.Message + "\n" + ex.StackTrace);
            }
            ++_mIPos;

            return sTmp;
        }
        /// <summary>
        /// Copies l bytes out, so later changes to Buffer don't affect the result; l of 0 returns
        /// an empty array without moving the cursor.
        /// </summary>
        public byte[] ExtractBin(int l)
        {
            if (Buffer == null || (_mIPos + l > Buffer.Length))
            {
                throw new EndOfBufferException();
            }

            byte[] b = new byte[l];

            for (int i = 0; i < l; ++i)
            {
                b[i] = Buffer[_mIPos++];
            }

            return b;
        }
        /// <summary>
        /// Does not stop at zero bytes: all l bytes are decoded, so padding zeros appear as
        /// characters in the result.
        /// </summary>
        public string ExtractFixedLenStr(int l)
        {
            if (Buffer == null || (_mIPos + l > Buffer.Length))
            {
                throw new EndOfBufferException();
            }

            // Decodes the l bytes at the cursor with the system default code page.
            string sTmp = System.Text.Encoding.Default.GetString(Buffer, _mIPos, l);
            _mIPos += l;

            return sTmp;
        }
        /// <summary>
        /// Seven-byte layout: a two-byte big-endian year, then month, day, hour, minute and second
        /// in one byte each; bytes 0x01 0x02 give year 258.
        /// </summary>
        public DateTime ExtractDatetime()
        {
            byte[] b = ExtractBin(7);

            int iYear = (b[0] & 0xff) * 256 + (b[1] & 0xff);
            int iMonth = (b[2] & 0xff);
            int iDay = (b[3] & 0xff);
            int iHour = (b[4] & 0xff);
            int iMinute = (b[5] & 0xff);
            int iSecond = (b[6] & 0xff);

            // All seven bytes zero mean "no value" and map to default(DateTime); any other
            // impossible combination, such as month 13, makes the DateTime constructor throw.
            if (iYear == 0 && iMonth == 0 && iDay == 0
                && iHour == 0 && iMinute == 0 && iSecond == 0)
            {
                return default(DateTime);
            }
            return new DateTime(iYear, iMonth, iDay, iHour, iMinute, iSecond);
        }


        //
        //  PUT
        //
        public void PutByte(byte b)
        {
            // Bounds are checked before writing, so a full buffer throws and neither the data nor
            // the length field changes.
            if (Buffer == null || (_mIPos + 1 > Buffer.Length))
            {
                throw new EndOfBufferException();
            }

            Buffer[_mIPos++] = b;

            SetMsgLen(_mIPos);
        }
        /// <summary>
        /// Writes the low 16 bits big-endian through SetShort, then updates the length field.
        /// </summary>
        public void PutShort(int i)
        {
            if (Buffer == null || (_mIPos + 2 > Buffer.Length))
            {
                throw new EndOfBufferException();
            }

            SetShort(_mIPos, i);

            _mIPos += 2;

            SetMsgLen(_mIPos);
        }
        /// <summary>
        /// Big-endian, matching ExtractInt; the length field is rewritten after the cursor moves.
        /// </summary>
        public void PutInt(int i)
        {
            if (Buffer == null || (_mIPos + 4 > Buffer.Length))
            {
                throw new EndOfBufferException();
            }

            SetInt(_mIPos, i);
            _mIPos += 4;

            SetMsgLen(_mIPos);
        }
        /// <summary>
        /// Writes UTF-8 bytes plus a zero terminator, the form ExtractStr reads. Room for both is
        /// checked first, so a string that doesn't fit writes nothing. A null string makes
        /// Encoding.UTF8.GetBytes throw ArgumentNullException.
        /// </summary>
        public void PutStr(string s)
        {
            byte[] b = System.Text.Encoding.UTF8.GetBytes(s);

            if (Buffer == null || !((_mIPos + b.Length + 1) <= Buffer.Length))
            {
                throw new EndOfBufferException();
            }

            for (int i = 0; i < b.Length; ++i)
            {
                Buffer[_mIPos++] = b[i];
            }

            Buffer[_mIPos++] = 0;

            SetMsgLen(_mIPos);
        }
        /// <summary>
        /// Copies the first len bytes of data; the bounds check covers only the destination buffer.
        /// </summary>
        public void PutBin(byte[] data, int len)
        {
            if (Buffer == null || !((_mIPos + len) <= Buffer.Length))
            {
                throw new EndOfBufferException();
            }

            for (int i = 0; i < len; ++i)
            {
                Buffer[_mIPos++] = data[i];
            }

            SetMsgLen(_mIPos);
        }
        /// <summary>
        /// Writes the whole array with no length prefix, so the reader must know the size in
        /// advance, as ExtractBin(l) does.
        /// </summary>
        public void PutBin(byte[] data)
        {
            PutBin(data, data.Length);
        }
        /// <summary>
        /// Same layout as ExtractDatetime; milliseconds are dropped. default(DateTime) is written
        /// as year 1, month 1, day 1, not all zeros, and reads back as the same value.
        /// </summary>
        public void PutDatetime(DateTime xValue)
        {
            int y = xValue.Year;
            int m = xValue.Month;
            int d = xValue.Day;
            int h = xValue.Hour;
            int mm = xValue.Minute;
            int s = xValue.Second;

            byte[] b = new byte[7];

            b[0] = (byte)(y >> 8);
            b[1] = (byte)(y & 0xff);
            b[2] = (byte)(m);
            b[3] = (byte)(d);
            b[4] = (byte)(h);
            b[5] = (byte)(mm);
            b[6] = (byte)(s);

            PutBin(b);
        }
        /// <summary>
        /// Four-byte form: two-byte big-endian year, then month and day, with no time part.
        /// </summary>
        public void PutDate(DateTime xValue)
        {
            int y = xValue.Year;
            int m = xValue.Month;
            int d = xValue.Day;
            byte[] b = new byte[4];

            b[0] = (byte)(y >> 8);
            b[1] = (byte)(y & 0xff);
            b[2] = (byte)(m);
            b[3] = (byte)(d);

            PutBin(b);
        }
        /// <summary>
        /// Stores only the low 16 bits of xValue, big-endian, with no range check.
        /// </summary>
        public void PutTime(int xValue)
        {
            byte[] b = new byte[2];

            b[0] = (byte)(xValue >> 8);
            b[1] = (byte)(xValue & 0xff);

            PutBin(b);
        }

        /// <summary>
        /// Must follow Create directly, so type, transaction id and code land at offsets 4, 8 and
        /// 12, where GetMsgType, GetTrId and GetICode read them; the id comes from
        /// TridAllocator.Allocate.
        /// </summary>
        public void PutRequestHeader(int iCode)
        {
            PutInt(MessageId.MSGTYPE_REQUEST);
            PutInt(TridAllocator.Allocate());
            PutInt(iCode);
        }
        /// <summary>
        /// Async messages carry -1 in the transaction id slot instead of an allocated id.
        /// </summary>
        public void PutAsyncHeader(int iCode)
        {
            PutInt(MessageId.MSGTYPE_ASYNC);
            PutInt(-1);
            PutInt(iCode);
        }


        /// <summary>
        /// Sends bytes 0 up to the cursor, so it must follow the Put calls; after Extract calls it
        /// would send only the part already read. Returns false on a null buffer or a stream
        /// exception, which is logged.
        /// </summary>
        public bool Write(Stream xStream)
        {
            if (Buffer == null)
            {
                return false;
            }

            try
            {
                xStream.Write(Buffer, 0, _mIPos);
            }
            catch (Exception ex)
            {
                ACUtil.Log(true, "Message", ex.Message + "\n" + ex.StackTrace);
                return false;
            }

            return true;
        }



        //*****************************************    
        //  Login
        //*****************************************    
        public void LoginRequest(string sLogin, string sPass, int iRole)
        {
            // Payload after header code 1: int 1, login, password, int 0, role. Exceptions are
            // logged and swallowed, so a string too long for the buffer leaves a message cut off
            // at the last Put that fit.
            try
            {
                Create();

                PutRequestHeader(1);
                PutInt(1);
                PutStr(sLogin);
                PutStr(sPass);
                PutInt(0);
                PutInt(iRole);
            }
            catch (Exception ex)
            {
                ACUtil.Log(true, "Message", ex.Message + "\n" + ex.StackTrace);
            }
        }
        /// <summary>
        /// Uses role 0.
        /// </summary>
        public void LoginRequest(string sLogin, string sPass)
        {
            LoginRequest(sLogin, sPass, 0);
        }


        //*****************************************
        //   Reload Db  (update Version)
        //*****************************************
        public void ReloadDbRequest(int iArea)
        {
            // Request code 12 followed by the area id.
            try
            {
                Create();

                PutRequestHeader(12);

                PutInt(iArea);
            }
            catch (Exception ex)
            {
                ACUtil.Log(true, "Message", ex.Message + "\n" + ex.StackTrace);
            }
        }
        /// <summary>
        /// Passes -1 as the area.
        /// </summary>
        public void ReloadDbRequest()
        {
            ReloadDbRequest(-1);
        }

        //*****************************************    
        //  Events
        //*****************************************    

        public void GetDeviceStatesAsync()
        {
            // Header only, code 5, so the message is 16 bytes long.
            try
            {
                Create();

                PutAsyncHeader(5);
            }
            catch (Exception ex)
            {
                ACUtil.Log(true, "Message", ex.Message + "\n" + ex.StackTrace);
            }
        }
        /// <summary>
        /// Async code 9 followed by the device and area ids.
        /// </summary>
        public void DeviceCreatedAsync(int iDev, int iArea)
        {
            try
            {
                Create();

                PutAsyncHeader(9);
                PutInt(iDev);
                PutInt(iArea);
            }
            catch (Exception ex)
            {
                ACUtil.Log(true, "Message", ex.Message + "\n" + ex.StackTrace);
            }
        }
        /// <summary>
        /// Uses area 0.
        /// </summary>
        public void DeviceCreatedAsync(int iDev)
        {
            DeviceCreatedAsync(iDev, 0);
        }
        /// <summary>
        /// Async code 10 followed by the device id.
        /// </summary>
        public void DeviceRemovedAsync(int iDev)
        {
            try
            {
                Create();

                PutAsyncHeader(10);
                PutInt(iDev);
            }
            catch (Exception ex)
            {
                ACUtil.Log(true, "Message", ex.Message + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Request code 55 followed by the device id and variable id.
        /// </summary>
        public void GetVarRequest(int iDev, int iVarId)
        {
            try
            {
                Create();

                PutRequestHeader(55);
                PutInt(iDev);
                PutInt(iVarId);
            }
            catch (Exception ex)
            {
                ACUtil.Log(true, "Message", ex.Message + "\n" + ex.StackTrace);
            }
        }

        //*****************************************    
        //  Control Events
        //*****************************************    
        public void ResetDevAsync(int iDev)
        {
            // Async code 20 followed by the device id.
            try
            {
                Create();

                PutAsyncHeader(20);
                PutInt(iDev);
            }
            catch (Exception ex)
            {
                ACUtil.Log(true, "Message", ex.Message + "\n" + ex.StackTrace);
            }
        }

        //*****************************************    
        //  Server Events
        //*****************************************    
        public void WaybillAddAsync(int iWaybillId)
        {
            // Async code 26 followed by the waybill id.
            try
            {
                Create();

                PutAsyncHeader(26);
                PutInt(iWaybillId);
            }
            catch (Exception ex)
            {
                ACUtil.Log(true, "Message", ex.Message + "\n" + ex.StackTrace);
            }
        }
        public void WaybillDelAsync(int iWaybillId)
        {
            // Async code 27 followed by the waybill id.
            try
            {
                Create();

                PutAsyncHeader(27);
                PutInt(iWaybillId);
            }
            catch (Exception ex)
            {
                ACUtil.Log(true, "Message", ex.Message + "\n" + ex.StackTrace);
            }
        }
        public void WaybillChaAsync(int iWaybillId)
        {
            // Async code 28 followed by the waybill id.
            try
            {
                Create();

                PutAsyncHeader(28);
                PutInt(iWaybillId);
            }
            catch (Exception ex)
            {
                ACUtil.Log(true, "Message", ex.Message + "\n" + ex.StackTrace);
            }
        }
        public void GuestBindingAddAsync(int iWaybillId)
        {
            // Async code 31; the single int is named a waybill id.
            try
            {
                Create();

                PutAsyncHeader(31);
                PutInt(iWaybillId);
            }
            catch (Exception ex)
            {
                ACUtil.Log(true, "Message", ex.Message + "\n" + ex.StackTrace);
            }
        }


        /// <summary>
        /// Deep copy for reading a payload: SetBuffer puts the cursor at 4, and the three
        /// ExtractInt calls skip type, transaction id and code, leaving it at 16. A buffer shorter
        /// than 16 bytes throws EndOfBufferException.
        /// </summary>
        public Message CloneReply()
        {
            Message xCopy = new Message(Buffer, true);

            xCopy.ExtractInt();
            xCopy.ExtractInt();
            xCopy.ExtractInt();

            return xCopy;
        }
        /// <summary>
        /// Shares the array but gives the copy its own cursor, starting where this one is, so both
        /// can read independently as long as neither writes.
        /// </summary>
        public Message CloneForRead()
        {
            Message xCopy = new Message(Buffer, false);
            xCopy._mIPos = _mIPos;

            return xCopy;
        }

        /// <summary>
        /// Summarises only the header fields; buffers under 16 bytes are described by their size.
        /// </summary>
        public override string ToString()
        {
            string s = "";
            s += "Message[";
            if (Buffer == null)
            {
                s += "m_Buffer==null";
            }
            else if (Buffer.Length < 16)
            {
                s += "m_Buffer.Length=" + Buffer.Length;
            }
            else
            {
                int iLen = GetInt(0);
                int iType = GetInt(4);
                int iTrid = GetInt(8);
                int iCode = GetInt(12);
                if (iType == MessageId.MSGTYPE_ASYNC)
                {
                    s += "Async; ";
                }
                else if (iType == MessageId.MSGTYPE_REQUEST)
                {
                    s += "Request; ";
                }
                else if (iType == MessageId.MSGTYPE_REPLY)
                {
                    s += "Reply; ";
                }
                else
                {
                    s += "Type=" + iType + "; ";
                }

                s += "Trid=" + iTrid + "; ";

                s += "Code=" + iCode;
            }
            s += "]";

            return s;
        }
        /// <summary>
        /// Dumps bytes up to the stored length, capped at the array size; a length field of 6 gives
        /// six two-digit hex pairs, and a negative length field gives an empty string.
        /// </summary>
        public string GetHexString()
        {
            if (Buffer == null || Buffer.Length == 0)
            {
                return "n/a";
            }
            string s = "";
            int iLen = Buffer.Length;

            if (iLen >= 4)
            {
                iLen = GetInt(0);
                if (iLen > Buffer.Length)
                {
                    iLen = Buffer.Length;
                }
            }
            for (int i = 0; i < iLen; ++i)
            {
                if (s.Length > 0)
                {
                    s += " ";
                }
                s += (Buffer[i] & 0xff).ToString("x2");
            }
            return s;
        }
    }

}
