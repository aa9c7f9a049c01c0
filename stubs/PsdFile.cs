// Stand-in for the PhotoshopFile reader of the outside PSD library: the layers of a Photoshop (.psd)
// file, their additional-info blocks and their channels' pixels, read from the file format.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Endogine.Serialization;
using PhotoShopFile;

namespace PhotoshopFile
{
    public class PsdFile
    {
        public List<Layer> Layers = new List<Layer>();

        public PsdFile(string fileName, Encoding encoding)
        {
            using (BinaryReverseReader reader = new BinaryReverseReader(File.OpenRead(fileName)))
            {
                if (PsdObject.ReadSignature(reader) != "8BPS" || reader.ReadInt16() != 1)
                {
                    throw new IOException("The file is not a Photoshop PSD file.");
                }
                reader.BaseStream.Position += 6 + 2 + 4 + 4 + 2 + 2; // reserved, channels, height, width, depth, mode
                // Colour mode data and image resources are skipped, and the merged image after the
                // layers is never read, while the library keeps all three.
                reader.ReadBytes(reader.ReadInt32()); // colour mode data
                reader.ReadBytes(reader.ReadInt32()); // image resources
                if (reader.ReadInt32() > 0 && reader.ReadInt32() > 0) // layer and mask information, layer info
                {
                    for (int count = Math.Abs((int)reader.ReadInt16()); count > 0; count--)
                    {
                        Layers.Add(new Layer(reader, encoding));
                    }
                    foreach (Layer layer in Layers)
                    {
                        for (int i = 0; i < layer.ChannelData.Count; i++)
                        {
                            layer.ChannelData[i] = reader.ReadBytes(layer.ChannelData[i].Length);
                        }
                    }
                }
            }
        }
    }

    public class Layer
    {
        public string Name;
        public Rectangle Rect;
        public byte Opacity;
        public bool Visible;
        public List<LayerInfo> AdditionalInfo = new List<LayerInfo>();
        internal List<short> ChannelIds = new List<short>();
        internal List<byte[]> ChannelData = new List<byte[]>();

        internal Layer(BinaryReverseReader reader, Encoding encoding)
        {
            int top = reader.ReadInt32(), left = reader.ReadInt32(), bottom = reader.ReadInt32(), right = reader.ReadInt32();
            Rect = new Rectangle(left, top, right - left, bottom - top);
            for (int count = reader.ReadInt16(); count > 0; count--)
            {
                ChannelIds.Add(reader.ReadInt16());
                ChannelData.Add(new byte[reader.ReadInt32()]); // filled once all layer records are read
            }
            // The blend mode, clipping, mask and blending ranges are dropped here, while the
            // library's Layer keeps them.
            reader.ReadBytes(8); // blend mode signature and key
            Opacity = reader.ReadByte();
            reader.ReadByte(); // clipping
            Visible = (reader.ReadByte() & 2) == 0;
            reader.ReadByte(); // filler
            int extraLength = reader.ReadInt32();
            long end = reader.BaseStream.Position + extraLength;
            reader.ReadBytes(reader.ReadInt32()); // mask data
            reader.ReadBytes(reader.ReadInt32()); // blending ranges
            int nameLength = reader.ReadByte();
            Name = Encoding.Default.GetString(reader.ReadBytes(nameLength));
            reader.BaseStream.Position += 3 - nameLength % 4; // padded to a multiple of 4
            while (reader.BaseStream.Position < end)
            {
                reader.ReadBytes(4); // signature
                string key = PsdObject.ReadSignature(reader);
                byte[] data = reader.ReadBytes(reader.ReadInt32());
                if (key == "lsct" || key == "lsdk")
                {
                    // Section dividers keep only their key in this stub, while the library also
                    // parses their section type.
                    AdditionalInfo.Add(new LayerSectionInfo { Key = key });
                    continue;
                }
                if (key == "luni")
                {
                    Name = encoding.GetString(data, 4, 2 * (data[0] << 24 | data[1] << 16 | data[2] << 8 | data[3]));
                }
                AdditionalInfo.Add(new RawLayerInfo { Key = key, Data = data });
            }
            reader.BaseStream.Position = end;
        }
    }

    public class LayerInfo
    {
        public string Key;
    }

    public class LayerSectionInfo : LayerInfo
    {
    }

    public class RawLayerInfo : LayerInfo
    {
        public byte[] Data;
    }

    public static class ImageDecoder
    {
        public static Bitmap DecodeImage(Layer layer)
        {
            int width = layer.Rect.Width, height = layer.Rect.Height;
            if (width <= 0 || height <= 0)
            {
                return null;
            }
            byte[] bgra = new byte[width * height * 4];
            for (int c = 0; c < 4; c++)
            {
                int index = layer.ChannelIds.IndexOf((short)(c == 3 ? -1 : 2 - c)); // B, G, R, alpha
                byte[] plane = index < 0 ? null : DecodeChannel(layer.ChannelData[index], width * height, height);
                for (int p = 0; p < width * height; p++)
                {
                    bgra[p * 4 + c] = plane == null ? (byte)255 : plane[p];
                }
            }
            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(bgra, 0, bits.Scan0, bgra.Length);
            bitmap.UnlockBits(bits);
            return bitmap;
        }

        private static byte[] DecodeChannel(byte[] data, int size, int rows)
        {
            byte[] plane = new byte[size];
            if (data[1] == 0) // raw
            {
                Array.Copy(data, 2, plane, 0, size);
                return plane;
            }
            // RLE: a byte count per row, then the rows packed with PackBits
            int src = 2 + rows * 2, dst = 0;
            while (dst < size)
            {
                int n = (sbyte)data[src++];
                if (n >= 0)
                {
                    Array.Copy(data, src, plane, dst, n + 1);
                    src += n + 1;
                    dst += n + 1;
                }
                else if (n != -128)
                {
                    for (int k = 0; k < 1 - n; k++)
                    {
                        plane[dst++] = data[src];
                    }
                    src++;
                }
            }
            return plane;
        }
    }
}
