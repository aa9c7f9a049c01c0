// Stand-in for PhotoshopFile.LayerResources of the outside PSD library: the type tool (TySh) block of a
// text layer, read up to its text descriptor, and queries over the parsed engine data of that descriptor.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Endogine.Serialization;
using PhotoShopFile;

namespace PhotoshopFile.LayerResources
{
    public class TypeToolTyShPH6
    {
        public StylesheetReader StylesheetReader;

        public TypeToolTyShPH6(BinaryReverseReader reader)
        {
            reader.BaseStream.Position += 2 + 6 * 8 + 2 + 4; // version, transform, text version, descriptor version
            PsdDescriptor text = new PsdDescriptor(reader);
            StylesheetReader = new StylesheetReader(((PsdTextData)text.getObjects()["EngineData"]).getProperties());
        }
    }

    public class StylesheetReader
    {
        private Dictionary<string, object> engineData;
        public string Text;

        public StylesheetReader(Dictionary<string, object> engineData)
        {
            this.engineData = engineData;
            Text = (string)Query(engineData, "EngineDict", "Editor", "Text");
        }

        private static object Query(object dict, params string[] path)
        {
            foreach (string key in path)
            {
                dict = TdTaParser.query((Dictionary<string, object>)dict, key);
            }
            return dict;
        }

        public object getFontSet()
        {
            return Query(engineData, "ResourceDict", "FontSet");
        }

        public Dictionary<string, object> GetStylesheetDataFromLongestRun()
        {
            object styleRun = Query(engineData, "EngineDict", "StyleRun");
            List<double> lengths = ((List<object>)Query(styleRun, "RunLengthArray")).Cast<double>().ToList();
            object run = ((List<object>)Query(styleRun, "RunArray"))[lengths.IndexOf(lengths.Max())];
            return (Dictionary<string, object>)Query(run, "StyleSheet", "StyleSheetData");
        }
    }

    public static class TdTaParser
    {
        public static object query(Dictionary<string, object> dict, string key)
        {
            object value;
            return dict != null && dict.TryGetValue(key, out value) ? value : null;
        }

        public static string getString(object obj, string key)
        {
            return Convert.ToString(query((Dictionary<string, object>)obj, key.TrimEnd('$')));
        }

        public static Color getColor(Dictionary<string, object> dict, string key)
        {
            List<object> values = (List<object>)query((Dictionary<string, object>)query(dict, key), "Values");
            int[] argb = values.Select(v => (int)Math.Round((double)v * 255)).ToArray();
            return Color.FromArgb(argb[0], argb[1], argb[2], argb[3]);
        }
    }
}
