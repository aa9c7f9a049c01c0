// Stand-in for the PhotoShopFile descriptor classes of the outside PSD library: Photoshop action
// descriptors (inside the vogk, vstk, vscg, lfx2, SoCo and TySh blocks) and the engine data of tdta values.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Endogine.Serialization;

namespace PhotoShopFile
{
    public class PsdObject
    {
        internal static string ReadSignature(BinaryReverseReader reader)
        {
            return Encoding.ASCII.GetString(reader.ReadBytes(4));
        }

        internal static string ReadUnicode(BinaryReverseReader reader)
        {
            return Encoding.BigEndianUnicode.GetString(reader.ReadBytes(2 * reader.ReadInt32()));
        }

        internal static string ReadKey(BinaryReverseReader reader)
        {
            int length = reader.ReadInt32();
            return Encoding.ASCII.GetString(reader.ReadBytes(length == 0 ? 4 : length));
        }

        internal static PsdObject Read(BinaryReverseReader reader, string type)
        {
            switch (type)
            {
                case "Objc":
                case "GlbO":
                    return new PsdDescriptor(reader);
                case "VlLs":
                    return new PsdList(reader);
                case "doub":
                    return new PsdDouble { value = reader.ReadDouble() };
                case "UntF":
                    reader.ReadInt32(); // unit
                    return new PsdUnitFloat { value = reader.ReadDouble() };
                case "tdta":
                    return new PsdTextData { data = reader.ReadBytes(reader.ReadInt32()) };
                // These values are read past and dropped, so each gives a bare PsdObject; the
                // library keeps strings, enums, integers and booleans as values.
                case "TEXT":
                    ReadUnicode(reader);
                    break;
                case "enum":
                    ReadKey(reader);
                    ReadKey(reader);
                    break;
                case "long":
                    reader.ReadInt32();
                    break;
                case "comp":
                    reader.ReadBytes(8);
                    break;
                case "bool":
                    reader.ReadByte();
                    break;
                case "type":
                case "GlbC":
                    ReadUnicode(reader);
                    ReadKey(reader);
                    break;
                case "alis":
                case "Pth ":
                    reader.ReadBytes(reader.ReadInt32());
                    break;
                case "obj ":
                    for (int count = reader.ReadInt32(); count > 0; count--)
                    {
                        string form = ReadSignature(reader);
                        if (form != "Idnt" && form != "indx")
                        {
                            ReadUnicode(reader); // class
                            ReadKey(reader);
                        }
                        if (form == "prop" || form == "Enmr")
                        {
                            ReadKey(reader);
                        }
                        if (form == "Enmr")
                        {
                            ReadKey(reader);
                        }
                        if (form == "rele" || form == "Idnt" || form == "indx")
                        {
                            reader.ReadInt32();
                        }
                        if (form == "name")
                        {
                            ReadUnicode(reader);
                        }
                    }
                    break;
                default:
                    throw new IOException("Unknown descriptor value type: " + type);
            }
            return new PsdObject();
        }
    }

    public class PsdDescriptor : PsdObject
    {
        private Dictionary<string, PsdObject> objects = new Dictionary<string, PsdObject>();

        public PsdDescriptor(BinaryReverseReader reader)
        {
            ReadUnicode(reader); // name
            ReadKey(reader); // class ID
            for (int count = reader.ReadInt32(); count > 0; count--)
            {
                string key = ReadKey(reader);
                objects[key] = Read(reader, ReadSignature(reader));
            }
        }

        public Dictionary<string, PsdObject> getObjects()
        {
            return objects;
        }
    }

    public class PsdList : PsdObject
    {
        private List<PsdObject> objects = new List<PsdObject>();

        public PsdList(BinaryReverseReader reader)
        {
            for (int count = reader.ReadInt32(); count > 0; count--)
            {
                objects.Add(Read(reader, ReadSignature(reader)));
            }
        }

        public List<PsdObject> getObjects()
        {
            return objects;
        }
    }

    public class PsdDouble : PsdObject
    {
        internal double value;

        public double getValue()
        {
            return value;
        }
    }

    public class PsdUnitFloat : PsdDouble
    {
    }

    public class PsdTextData : PsdObject
    {
        internal byte[] data;
        private int pos;

        // The engine data: << /Key value >> dictionaries, [ ] arrays, numbers, (UTF-16) strings, true/false.
        public Dictionary<string, object> getProperties()
        {
            pos = 0;
            return (Dictionary<string, object>)ReadValue();
        }

        private byte SkipSpace()
        {
            while (data[pos] <= ' ')
            {
                pos++;
            }
            return data[pos];
        }

        private object ReadValue()
        {
            if (SkipSpace() == '<')
            {
                Dictionary<string, object> dict = new Dictionary<string, object>();
                for (pos += 2; SkipSpace() != '>';)
                {
                    string key = (string)ReadValue();
                    dict[key] = ReadValue();
                }
                pos += 2;
                return dict;
            }
            if (data[pos] == '[')
            {
                List<object> list = new List<object>();
                for (pos++; SkipSpace() != ']';)
                {
                    list.Add(ReadValue());
                }
                pos++;
                return list;
            }
            if (data[pos] == '(')
            {
                List<byte> bytes = new List<byte>();
                for (pos++; data[pos] != ')'; pos++)
                {
                    if (data[pos] == '\\')
                    {
                        pos++;
                    }
                    bytes.Add(data[pos]);
                }
                pos++;
                byte[] text = bytes.ToArray();
                return text.Length >= 2 && text[0] == 0xFE && text[1] == 0xFF
                    ? Encoding.BigEndianUnicode.GetString(text, 2, text.Length - 2)
                    : Encoding.ASCII.GetString(text);
            }
            int start = pos++; // a /name, a number, true, false or null
            while (pos < data.Length && data[pos] > ' ' && "<>[]()/".IndexOf((char)data[pos]) < 0)
            {
                pos++;
            }
            string token = Encoding.ASCII.GetString(data, start, pos - start);
            double number;
            if (token[0] == '/')
            {
                return token.Substring(1);
            }
            if (token == "true" || token == "false")
            {
                return token == "true";
            }
            return double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? (object)number : null;
        }
    }
}
