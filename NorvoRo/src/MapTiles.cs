/*
 * Describes one map tile: its lat/lon extent, a file name built from the tile's south-west corner
 * and size, and a modification time reduced to a 16-bit stamp. The name serves as the tile's
 * identity for equality and sorting. It also feeds a fixed 25-byte index record and a small JSON
 * entry, so buildFileName must run before those are used.
 */
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using SkiaSharp;
using System;
using System.IO.Compression;
using System.Text;

namespace NorvoRo
{
    public class ftrIndexEntry
    {
        public int ftrId;
        public int offset;
    }

    public class TileEntry : IComparable
    {
        public int fileOffset;
        public string file;
        public LatLonBox extents;
        public DateTime dateLastModified;
        public UInt16 timestamp;

        public TileEntry()
        {
            extents = new LatLonBox(0, 0, 0);
        }

        /// <summary>
        /// Returns a box that starts half a tile width south and west of the tile's corner and has
        /// twice the width. For example, a 0.1° tile at (10, 20) gives a 0.2° box starting at
        /// (9.95, 19.95).
        /// </summary>
        public LatLonBox getFullExtents()
        {
            double size = extents.Width;
            double halfwidth = 0.5 * size;

            return new LatLonBox(extents.min.lat - halfwidth, extents.min.lon - halfwidth, size * 2);
        }

        public void setTime(DateTime time)
        {
            dateLastModified = time;
            // The DateTime hash is taken modulo 0xffff to give a short change marker; the time
            // cannot be recovered from it.
            timestamp = (UInt16)(dateLastModified.GetHashCode() % 0xffff);
        }

        public void buildFileName()
        {
            // create a name that is the sw corner and the tile size in .01 degrees

            double dTemp;

            // Adding or subtracting 0.1 hundredths before truncation absorbs floating error, so a
            // product of 1233.9999 becomes 1234 rather than 1233.
            dTemp = extents.min.lon * 100;
            if (dTemp >= 0)
                dTemp += .1;
            else
                dTemp -= .1;

            int lon = (int)dTemp; // min lon of tile in .01 of a degree

            dTemp = extents.min.lat * 100;
            if (dTemp >= 0)
                dTemp += .1;
            else
                dTemp -= .1;

            int lat = (int)dTemp; // min lat of tile in .01 of a degree

            dTemp = (extents.max.lon - extents.min.lon) * 100;
            if (dTemp >= 0)
                dTemp += .1;
            else
                dTemp -= .1;


            int size = (int)dTemp; // tile size in .01 of a degree

            // The result is a fixed 17-character name made of 'T', a signed 5-digit lon, a signed
            // 4-digit lat and a 5-digit size. For example, lon -1.5, lat 45.25 and size 0.1 give
            // T-00150+452500010.
            file = "T" + lon.ToString("+00000;-00000;+00000") + lat.ToString("+0000;-0000;+0000") + size.ToString("00000");
        }

        public byte[] getIndexRecBytes()
        {
            // The record is the 17 name characters as bytes, then the 8 bytes of
            // dateLastModified.Ticks in BitConverter's machine byte order. It needs the
            // 17-character name from buildFileName.
            byte[] bytes = new byte[17 + 8];

            for (int i = 0; i < 17; i++)
                bytes[i] = (byte)file[i];

            Array.Copy(BitConverter.GetBytes(dateLastModified.Ticks), 0, bytes, 17, 8);

            return bytes; // 25 bytes
        }

        public string getJson()
        {
            return "{\"n\":\"" + file + "\",\"t\":" + timestamp.ToString() + "}";
        }

        /// <summary>
        /// Identity is the file name only; extents and times are ignored. CompareTo orders tiles by
        /// a culture-sensitive string comparison of the same name.
        /// </summary>
        public override bool Equals(object obj)
        {
            return file == ((TileEntry)obj).file;
        }

        public int CompareTo(Object obj)
        {
            return file.CompareTo(((TileEntry)obj).file);
        }
    }
}
