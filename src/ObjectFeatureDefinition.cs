/*
 * Loads symbol definitions from a tab-separated text file into a list, and can add a built-in
 * marker entry. The first line must read exactly VERSION:1 or nothing is loaded. Each later line
 * holds type, group, code, colour hex, symbol hex, size and width, and a WPF Color and a display
 * string are derived from these.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media;

namespace ViewR
{
    public class ObjectFeatureDefinitions
    {
        public List<ObjectFeatureDefinition> objectFeatureList = new List<ObjectFeatureDefinition>();
        public void LoadObjectFeatureDefinitionsFromFile(string filePath)
        {
            var allLines = File.ReadAllLines(filePath);

            if(allLines[0] != "VERSION:1") return;

            for(int i = 1; i < allLines.Length; i++)
            {
                var newDefintion = new ObjectFeatureDefinition();
                var data = allLines[i].Split('\t');

                // Every line needs at least seven tab-separated fields; a missing field or a
                // non-numeric number throws, leaving the lines read before it in the list.
                newDefintion.Type = int.Parse(data[0]);
                newDefintion.Group = int.Parse(data[1]);
                newDefintion.Code = data[2];
                newDefintion.ColorCode = data[3];
                newDefintion.SymbolCode = data[4];
                newDefintion.Size = int.Parse(data[5]);
                newDefintion.Width = int.Parse(data[6]);
                // The hex colour gets a # prefix so that ColorConverter parses it as a colour
                // string.
                newDefintion.color = (Color)System.Windows.Media.ColorConverter.ConvertFromString("#" + newDefintion.ColorCode);

                // Each pair of hex digits becomes one byte and the bytes are read as UTF-8, so
                // "4142" gives "AB"; halving the length drops an odd trailing digit.
                byte[] byteArray = new byte[newDefintion.SymbolCode.Length / 2];
                for (var j = 0; j < byteArray.Length; j++)
                    byteArray[j] = Convert.ToByte(newDefintion.SymbolCode.Substring(j * 2, 2), 16);
                newDefintion.Character = System.Text.Encoding.UTF8.GetString(byteArray);
                objectFeatureList.Add(newDefintion);
            }
        }

        public void AddDefinitionForMarker(int size)
        {
            // Adds the marker only when no entry already has the code Marker, so an existing one
            // keeps its own size.
            if (!objectFeatureList.Any(obj => obj.Code.Equals("Marker")))
            {
                var markerDefinition = new ObjectFeatureDefinition();
                markerDefinition.Type = 1;
                markerDefinition.Group = 1;
                markerDefinition.Code = "Marker";
                markerDefinition.ColorCode = "FF1493";
                markerDefinition.SymbolCode = "4d";
                markerDefinition.Size = size;
                markerDefinition.Width = 0;
                markerDefinition.Character = "M";
                objectFeatureList.Add(markerDefinition);

                // Setting color after Add still reaches the listed entry because the list holds a
                // reference to this same object.
                markerDefinition.color = (Color)System.Windows.Media.ColorConverter.ConvertFromString("#" + markerDefinition.ColorCode);
            }
        }
    }
    public class ObjectFeatureDefinition
    {
        public int Type { get; set; }
        public int Group { get; set; }
        public string Code { get; set; }
        public string ColorCode;
        public string SymbolCode { get; set; }
        public int Size { get; set; }
        public int Width { get; set; }

        public Color color { get; set; }
        public string Character { get; set; }
    }
}
