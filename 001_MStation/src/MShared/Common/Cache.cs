/*
 * Keeps bytes in a fixed-size buffer that fills from the front. The + operators append at the Used
 * position, - removes a range and shifts the rest left, and -- zeroes everything. Append, Erase
 * and Clear share one lock, so they don't interleave on the buffer and position; the properties
 * and ToString read without it. ToString gives only the used bytes as hex.
 */
namespace MShared.Common
{
    public class Cache
    {
        int size = 0;
        byte[] buffer;
        int pos = 0;
        public byte[] Buffer
        {
            get { return buffer; }
        }
        public int Size
        {
            get { return size; }
        }
        public int Used
        {
            get { return pos; }
        }

        public int Available
        {
            get { return size - pos; }
        }
        public bool Full
        {
            // Full turns true one byte before the buffer is used up: with size 8 it is Full at pos
            // 7, while Overflow needs pos 8.
            get { return pos >= size - 1; }
        }
        public bool Overflow
        {
            get { return pos >= size; }
        }
        int errcount = 0;

        object locker = new();
        public Cache(int size)
        {
            pos = 0;
            this.size = size;
            this.buffer = new byte[size];
        }

        public static Cache operator +(Cache cache, byte[] data)
        {
            cache.Append(data, 0, data.Length);
            return cache;
        }

        public static Cache operator +(Cache cache, (byte[] data, int index, int length) d)
        {
            cache.Append(d.data, d.index, d.length);
            return cache;
        }

        public static Cache operator -(Cache cache, (int index, int length) d)
        {
            cache.Erase(d.index, d.length);
            return cache;
        }

        public static Cache operator --(Cache cache)
        {
            cache.Clear();
            return cache;
        }

        public void Clear()
        {
            lock (locker)
            {
                Array.Clear(buffer, 0, size);
                pos = 0;
            }
        }

        public override string ToString()
        {
            return HexHelper.Bytes2Hex(buffer, 0, pos);
        }

        bool Append(byte[] data, int index, int length)
        {
            lock (locker)
            {
                // A length of zero or less throws, so adding an empty array with + throws as well.
                if (index < 0 || length <= 0 || index + length > data.Length) throw new ArgumentOutOfRangeException(index < 0 ? nameof(index) : nameof(length));
                // Data that doesn't fit is rejected whole rather than cut short, and the +
                // operators drop the false result, so the cache stays unchanged.
                if (pos + length > size)
                {
                    errcount++;
                    return false;
                }
                Array.Copy(data, index, buffer, pos, length);
                pos += length;
                return true;
            }
        }

        bool Erase(int index, int length)
        {
            lock (locker)
            {
                if (index + length > pos)
                {
                    errcount++;
                    return false;
                }
                // With pos 10, index 2 and length 3, the five bytes at 5..9 move to 2..6 and pos
                // becomes 7.
                var result = new byte[pos - index - length];
                Array.Copy(buffer, index + length, result, 0, result.Length);
                Array.Copy(result, 0, buffer, index, result.Length);
                pos -= length;
                // Zeroing the freed tail keeps every byte past Used at zero, as Clear does.
                Array.Clear(buffer, pos, size - pos);
                return true;
            }
        }
    }
}
