/*
 * Handles a PSD upload on an ASP.NET page. The posted file is saved to disk and parsed with the
 * PhotoshopFile library. Each layer without section info is sorted into text, shape or image and
 * written as an element of one of three XML documents, and shape and image pixels are saved as PNG
 * files. The click handler drives everything: CreateStream turns raw layer-info blocks into
 * readers, which are parsed as descriptors, and the recursive GetObject finds nested values and
 * reports them through the shared ReturnedObject property, which callers must clear before each
 * search. Numbers pass through the GetByteStreamFromDouble and ReadPSDDouble byte steps, and
 * GetPSDColor returns colors as hex ARGB names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using System.Drawing;
using System.IO;
using Endogine.Serialization;
using PhotoshopFile;
using PhotoShopFile;
using System.Text;
using System.Text.RegularExpressions;

namespace WebApp
{
    public partial class Default : System.Web.UI.Page
    {
        /// <summary>
        /// Backing field for ReturnedObject, where GetObject leaves its last match; it is shared by
        /// every search on this page instance.
        /// </summary>
        private object _returnedObject;

        protected void Page_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Runs only when a file was posted; with no file nothing is written and the status label
        /// keeps its text.
        /// </summary>
        protected void UploadButton_Click(object sender, EventArgs e)
        {
            if (fupGiveMeAPsd.HasFile)
            {
                try
                {
                    // The client's file name is kept and its extension forced to .psd whatever the
                    // content, so two uploads with the same base name reuse the same upload, XML
                    // and PNG paths.
                    string FileNameWithoutExtension = Path.GetFileNameWithoutExtension(fupGiveMeAPsd.PostedFile.FileName);
                    string FileName = FileNameWithoutExtension + ".psd";
                    
                    // The PSD is read back from this saved copy below, so the save must come
                    // first.
                    fupGiveMeAPsd.SaveAs(Server.MapPath("~/psdUploads/") + FileName);
                    // Set before parsing; if any later step throws, the catch block replaces this
                    // text with the error message.
                    StatusLabel.Text = "Upload status: File uploaded!";

                    // Three separate documents are built in memory and saved only after every
                    // layer is processed, so an exception midway leaves no XML even though some
                    // PNGs may already be written.
                    XDocument xmlDoc = new XDocument();
                    XElement rootTexts = new XElement("texts");
                    xmlDoc.Add(rootTexts);

                    //Struktura XML per Shapes
                    XDocument xmlDocShapes = new XDocument();
                    XElement rootShapes = new XElement("shapes");
                    xmlDocShapes.Add(rootShapes);

                    //Struktura XML per Images
                    XDocument xmlDocImages = new XDocument();
                    XElement rootImages = new XElement("images");
                    xmlDocImages.Add(rootImages);

                    // The layers are parsed from the file on disk rather than from the posted
                    // stream.
                    PsdFile psd = new PsdFile(Server.MapPath("~/psdUploads/") + FileName, Encoding.BigEndianUnicode);
                    List<Layer> FolderOutput = new List<Layer>();
                    // Shared PNG counter for shapes and images, appended to each file name so
                    // layers whose cleaned names collide still get distinct files.
                    int tempCount = 0;

                    foreach (Layer lr in psd.Layers)
                    {
                        // Layers carrying LayerSectionInfo are group markers and are skipped,
                        // which flattens groups into the list below. SingleOrDefault throws if a
                        // layer holds two such entries, and the catch block reports that as an
                        // upload error.
                        var section = lr.AdditionalInfo.SingleOrDefault(x => x is LayerSectionInfo);
                        if(section == null)
                            FolderOutput.Add(lr);
                    }

                    foreach (Layer lr in FolderOutput)
                    {
                        //Variablat te cilat ju referohen objekteve te cilat delen ne 3 aspekte: Text, Shape, Image dhe perfaqesojne layerat perkates
                        LayerInfo TySh = lr.AdditionalInfo.SingleOrDefault(x => x.Key == "TySh");
                        // Each key is looked up with SingleOrDefault, so a duplicated key throws
                        // and aborts the whole upload. A layer with TySh is treated as text even
                        // if it also has vector keys.
                        LayerInfo vogk = lr.AdditionalInfo.SingleOrDefault(x => x.Key == "vogk");
                        LayerInfo vstk = lr.AdditionalInfo.SingleOrDefault(x => x.Key == "vstk");
                        LayerInfo vscg = lr.AdditionalInfo.SingleOrDefault(x => x.Key == "vscg");
                        LayerInfo vmsk = lr.AdditionalInfo.SingleOrDefault(x => x.Key == "vmsk");

                        //Nese eshte layer i Text
                        if (TySh != null)
                        {
                            //Kapen shumica e atributeve ne mungese te KeyAlignment dhe Color, per Color perdoret nje named hexcolor qe sherben per color attribute ne XML
                            //Te dhenat specifike per fontin i shkarkojme nga LayerResources-ja Tyshph
                            PhotoshopFile.LayerResources.TypeToolTyShPH6 TypeToolObject = new PhotoshopFile.LayerResources.TypeToolTyShPH6(CreateStream(TySh));
                            // Only the stylesheet of the longest text run is read, so a layer with
                            // mixed fonts or colors reports just that run's style.
                            var _stylesheetData = TypeToolObject.StylesheetReader.GetStylesheetDataFromLongestRun();
                            // The cast unboxes the query result, so it throws unless the value is
                            // stored as a double.
                            double fSize = (double)PhotoshopFile.LayerResources.TdTaParser.query(_stylesheetData, "FontSize");
                            // The "Font" entry is an index into the document font set; it is
                            // converted to an int, used to pick a list entry, and that entry's
                            // "Name$" string becomes the family.
                            string fam = PhotoshopFile.LayerResources.TdTaParser.getString(((List<object>)TypeToolObject.StylesheetReader.getFontSet())[Convert.ToInt32(PhotoshopFile.LayerResources.TdTaParser.query(_stylesheetData, "Font").ToString())], "Name$");
                            string txt = TypeToolObject.StylesheetReader.Text;
                            double lineHeight = (double)PhotoshopFile.LayerResources.TdTaParser.query(_stylesheetData, "Leading");
                            // Name of a System.Drawing.Color, which for an unnamed color is its
                            // ARGB value in hex, such as "ffff0000".
                            string cl = PhotoshopFile.LayerResources.TdTaParser.getColor(_stylesheetData, "FillColor").Name;
                            rootTexts.Add(new XElement("Text",
                                        new XAttribute("Txt", txt),
                                        new XAttribute("X", lr.Rect.X),
                                        new XAttribute("Y", lr.Rect.Y),
                                        new XAttribute("Width", lr.Rect.Width),
                                        new XAttribute("Height", lr.Rect.Height),
                                        new XAttribute("Visible", lr.Visible),
                                        new XAttribute("Opacity", lr.Opacity),
                                        new XAttribute("Font_Family", fam),
                                        new XAttribute("Font_Size", fSize),
                                        new XAttribute("Line_Height", lineHeight),
                                        new XAttribute("Color", cl))
                                        );
                        }
                        //Per layerat shape dhe image mungesa e te dhenave ne ndonje prej objekteve perfaqeson layera te tjer
                        else if (vogk != null || vstk != null || vscg != null || vmsk != null)
                        {
                            // Defaults written to the XML when no block supplies the value: radius
                            // 0, empty color strings and thickness 0.
                            int radius = 0;
                            string BorderColor = "";
                            string Color = "";
                            string LineThickness = "";
                            double linethick = 0;
                            
                            if (vogk != null)
                            {
                                // The vogk reader is positioned past its header by CreateStream,
                                // so the descriptor parse starts at the descriptor itself.
                                PsdDescriptor descr2 = new PsdDescriptor(CreateStream(vogk));
                                radius = GetRadius(descr2);
                            }
                            if (vstk != null)
                            {
                                // Cleared first because GetObject only writes on a match; a stale
                                // value from an earlier layer would otherwise be read as this
                                // one's stroke width.
                                this.ReturnedObject = null;
                                PsdDescriptor descr = new PsdDescriptor(CreateStream(vstk));
                                Dictionary<string, PsdObject> t = descr.getObjects();

                                GetObject(t, "strokeStyleLineWidth");
                                // Throws InvalidCastException if the match is not a PsdUnitFloat,
                                // which ends in the catch block.
                                PsdUnitFloat LineThicknessObj = (PsdUnitFloat)(this.ReturnedObject);
                                if(LineThicknessObj != null)
                                {
                                    linethick = ReadPSDDouble(GetByteStreamFromDouble(LineThicknessObj.getValue()));
                                }

                                // GetPSDColor clears ReturnedObject and runs its own search for
                                // "Clr " inside the vstk descriptor.
                                BorderColor = GetPSDColor(descr);
                            }
                            if(vscg != null)
                            {
                                this.ReturnedObject = null;
                                PsdDescriptor descr = new PsdDescriptor(CreateStream(vscg));
                                Color = GetPSDColor(descr);
                            }
                            //p.sh nje shape mund te ket edhe style-et e tjera sikurse te nepermen brenda layerit lfx2
                            if (vmsk != null)
                            {
                                //captures additional layer infos zbukuruese: neper te cilat jane defual vmsk-etm vstk-et, vscg-te e tjera
                                LayerInfo lfx2 = lr.AdditionalInfo.SingleOrDefault(x => x.Key == "lfx2");
                                LayerInfo SoCo = lr.AdditionalInfo.SingleOrDefault(x => x.Key == "SoCo");

                                // This block runs after vstk and vscg, so values found in lfx2 and
                                // SoCo overwrite the stroke thickness, border color and fill color
                                // read above.
                                if (lfx2 != null)
                                {
                                    this.ReturnedObject = null;
                                    PsdDescriptor descr = new PsdDescriptor(CreateStream(lfx2));
                                    Dictionary<string, PsdObject> t = descr.getObjects();

                                    GetObject(t, "FrFX");

                                    if (ReturnedObject != null)
                                    {
                                        PsdDescriptor FrFXObj = (PsdDescriptor)this.ReturnedObject;
                                        Dictionary<string, PsdObject> d2 = FrFXObj.getObjects();
                                        // The indexer throws KeyNotFoundException if the FrFX
                                        // descriptor has no "Sz  " entry; keys are four characters
                                        // padded with spaces.
                                        PsdUnitFloat LineThicknessObj = (PsdUnitFloat)d2["Sz  "];
                                        linethick = ReadPSDDouble(GetByteStreamFromDouble(LineThicknessObj.getValue()));
                                        BorderColor = GetPSDColor(FrFXObj);
                                    }
                                }
                                if (SoCo != null)
                                {
                                    this.ReturnedObject = null;
                                    PsdDescriptor descr = new PsdDescriptor(CreateStream(SoCo));
                                    Color = GetPSDColor(descr);
                                }
                            }

                            // DecodeImage may return null; the layer is still listed, with an
                            // empty Source and no PNG.
                            System.Drawing.Image img = ImageDecoder.DecodeImage(lr);
                            //Krijon nje XML file plotesues per secilin layer nen-tekst qe na leh te gjenerojme nje gjuhe designi
                            rootShapes.Add(new XElement("Shapes",
                                       new XAttribute("Name", (LayerName(lr.Name))),
                                        new XAttribute("X", lr.Rect.X),
                                        new XAttribute("Y", lr.Rect.Y),
                                        new XAttribute("Width", lr.Rect.Width),
                                       new XAttribute("Height", lr.Rect.Height),
                                        new XAttribute("Visible", lr.Visible),
                                           new XAttribute("Opacity", lr.Opacity),
                                        new XAttribute("Source", img != null ? Server.MapPath("~/psdLayersOutput/") + LayerName(lr.Name) + "_" + tempCount + ".png" : ""),
                                        new XAttribute("Color", Color),
                                        new XAttribute("BorderColor", BorderColor),
                                        new XAttribute("radius", radius),
                                        new XAttribute("linethickness", linethick)));

                            if (img != null)
                            {
                                img.Save(Server.MapPath("~/psdLayersOutput/") + LayerName(lr.Name) + "_" + tempCount + ".png");
                                img.Dispose();
                            }
                            // Incremented for every shape, saved or not, so each written PNG keeps
                            // a unique counter.
                            tempCount++;
                        }
                        else
                        {
                            //Images dhe Shapes duken tek layerat ri nen-nivael, pra te gjithe objektet e pallogaritur ne listen FolderOutput eshte true.

                            System.Drawing.Image img = ImageDecoder.DecodeImage(lr);
                            rootImages.Add(new XElement("Images",
                                       new XAttribute("Name", (LayerName(lr.Name))),
                                        new XAttribute("X", lr.Rect.X),
                                        new XAttribute("Y", lr.Rect.Y),
                                        new XAttribute("Width", lr.Rect.Width),
                                       new XAttribute("Height", lr.Rect.Height),
                                       new XAttribute("Visible", lr.Visible),
                                       new XAttribute("Opacity", lr.Opacity),
                                        new XAttribute("Source", img != null ? Server.MapPath("~/psdLayersOutput/") + LayerName(lr.Name) + "_" + tempCount + ".png" : "")));
                            // Here the counter advances only when a PNG is written.
                            if(img != null)
                            {
                                img.Save(Server.MapPath("~/psdLayersOutput/") + LayerName(lr.Name) + "_" + tempCount + ".png");
                                img.Dispose();
                                tempCount++;
                            }
                            
                        }
                    }
                    // File names are prefixed by kind, so texts.name.xml, shapes.name.xml and
                    // images.name.xml sit beside the uploaded name.psd.
                    xmlDoc.Save(Server.MapPath("~/psdUploads/") + "texts." + FileNameWithoutExtension + ".xml");
                    xmlDocShapes.Save(Server.MapPath("~/psdUploads/") + "shapes." + FileNameWithoutExtension + ".xml");
                    xmlDocImages.Save(Server.MapPath("~/psdUploads/") + "images." + FileNameWithoutExtension + ".xml");
                }
                catch (Exception ex)
                {
                    // Every failure in parsing, casting, lookup or saving ends here; files written
                    // before the failure stay on disk.
                    StatusLabel.Text = "Upload status: The file could not be uploaded. The following error occured: " + ex.Message;
                }
            }
        }
        /// <summary>
        /// Searches the whole descriptor for "keyOriginRRectRadii" and returns only its topLeft
        /// corner, so all corners are reported as that one value. Convert.ToInt32 rounds to the
        /// nearest integer with halves to even, so 12.5 gives 12 and 13.5 gives 14. Returns 0 when
        /// the key is absent; a missing topLeft entry throws.
        /// </summary>
        private int GetRadius(PsdDescriptor descr)
        {
            this.ReturnedObject = null;
            Dictionary<string, PsdObject> d = descr.getObjects();
            GetObject(d, "keyOriginRRectRadii");


            PsdDescriptor subDescr = (PsdDescriptor)this.ReturnedObject;
            if (subDescr != null)
            {
                PsdUnitFloat topLeft = (PsdUnitFloat)subDescr.getObjects()
                                  .FirstOrDefault(em => em.Key == "topLeft").Value;
                double BorderRadius = ReadPSDDouble(GetByteStreamFromDouble(topLeft.getValue()));
                return Convert.ToInt32(BorderRadius);
            }
            else
                return 0;
        }

        /// <summary>
        /// Finds the first or last descriptor stored under key, as GetObject decides, and reads its
        /// "Clr " color through GetPSDColor; returns "No Color" when key is absent.
        /// </summary>
        private string GetColor(PsdDescriptor descr, string key)
        {
            this.ReturnedObject = null;
            Dictionary<string, PsdObject> d = descr.getObjects();
            GetObject(d, key);

            if (this.ReturnedObject != null)
            {
                return (GetPSDColor((PsdDescriptor)this.ReturnedObject));
            }
            else
                return "No Color";
        }

        /// <summary>
        /// Searches for "Clr " anywhere under descr and reads its "Rd  ", "Grn " and "Bl  "
        /// doubles. Each is truncated to int, so 255, 128.7 and 0 give "ffff8000" with full alpha.
        /// A component outside 0 to 255 makes Color.FromArgb throw, and a missing channel key
        /// throws KeyNotFoundException.
        /// </summary>
        private string GetPSDColor(PsdDescriptor descr)
        {
            // Cleared so a match left by an earlier search cannot be mistaken for this
            // descriptor's color.
            this.ReturnedObject = null;
            Dictionary<string, PsdObject> t = descr.getObjects();
            GetObject(t, "Clr ");
            PsdDescriptor subDescr = (PsdDescriptor)this.ReturnedObject;
            if (subDescr != null)
            {
                Dictionary<string, PsdObject> d2 = subDescr.getObjects();
                PsdDouble R = (PsdDouble)d2["Rd  "];
                PsdDouble G = (PsdDouble)d2["Grn "];
                PsdDouble B = (PsdDouble)d2["Bl  "];

                return Color.FromArgb(
                (int)ReadPSDDouble(GetByteStreamFromDouble(R.getValue())),
                (int)ReadPSDDouble(GetByteStreamFromDouble(G.getValue())),
                (int)ReadPSDDouble(GetByteStreamFromDouble(B.getValue()))
                ).Name;
            }
            else
                return "No Color";
        }

        /// <summary>
        /// Wraps the double's BitConverter bytes in a BinaryReverseReader so ReadPSDDouble can read
        /// them back with that reader's byte order.
        /// </summary>
        public BinaryReverseReader GetByteStreamFromDouble(double val)
        {
            byte[] arr = ConvertDoubleToByteArray(val);
            Stream stream = new MemoryStream(arr);
            return new BinaryReverseReader(stream);
        }

        /// <summary>
        /// Reads eight bytes with BinaryReverseReader.ReadDouble and then swaps them in place; the
        /// value returned is what those two byte-order steps together leave. Needs the project to
        /// allow unsafe code for the pointer.
        /// </summary>
        public unsafe double ReadPSDDouble(BinaryReverseReader br)
        {
            double vald = br.ReadDouble();
            BinaryReverseReader.SwapBytes((byte*)(&vald), 8);
            return vald;
        }

        /// <summary>
        /// Bytes come out in the machine's byte order, as reported by BitConverter.IsLittleEndian.
        /// </summary>
        public static byte[] ConvertDoubleToByteArray(double d)
        {
            return BitConverter.GetBytes(d);
        }

        private string LayerName(string name)
        {
            // Strips every character that is not a Unicode letter or digit, so "Button 1-copy"
            // becomes "Button1copy". A name with none yields "" and a file such as "_3.png".
            return Regex.Replace(name, @"[^\p{L}\p{N}]+", "");
        }

        /// <summary>
        /// Result slot for GetObject; it is not reset by the search itself, so each caller sets it
        /// to null first.
        /// </summary>
        public object ReturnedObject
        {
            get
            {
                return _returnedObject;
            }
            set
            {
                _returnedObject = value;
            }
        }

        /// <summary>
        /// Depth-first search through the PSD object graph, stepping into both dictionary kinds,
        /// PsdList, PsdDescriptor and PsdTextData. Types are matched exactly, so subclasses and
        /// leaf values such as PsdDouble are ignored. A match stops only the loop at its own level;
        /// outer loops keep going, so a later match overwrites an earlier one and the last found in
        /// traversal order wins. The value under a matching key is not searched further.
        /// </summary>
        private void GetObject(Object obj, string val)
        {
            //Kjo eshte per te kthy nje object e specifikuar me emrin val, e cila eshte delegate variabel
            // do te brumbullohet derisa te kthehet objekti. Pse Dictionary<string, PsdObject>:
            // se objektet e cilat vijne nga zbardhja e GetTextDescriptor() eshte vetem e ketij tipi
            // te gjithe ostanet duken si: PsdList, PsdDescriptor, PsdTextData, Dictionary<string, object>, List<object>, perfshihen enumerations ne obj pra foreach statement
            if (obj.GetType() == typeof(Dictionary<string, PsdObject>))
            {
                Dictionary<string, PsdObject> d = (Dictionary<string, PsdObject>)obj;
                foreach (string key in d.Keys)
                {
                    if (key == val)
                    {
                        this.ReturnedObject = d[key];
                        break;
                    }
                    GetObject(d[key], val);
                }
            }
            else if (obj.GetType() == typeof(PsdList))
            {
                PsdList pl = (PsdList)obj;
                foreach (PsdObject e in pl.getObjects())
                {
                    GetObject(e, val);
                }
            }
            else if (obj.GetType() == typeof(PsdDescriptor))
            {
                PsdDescriptor subDescr = (PsdDescriptor)obj;
                GetObject(subDescr.getObjects(), val);
            }
            else if (obj.GetType() == typeof(PsdTextData))
            {
                PsdTextData textData = (PsdTextData)obj;
                GetObject(textData.getProperties(), val);
            }
            else if (obj.GetType() == typeof(Dictionary<string, Object>))
            {
                Dictionary<string, object> d = (Dictionary<string, object>)obj;
                foreach (string key in d.Keys)
                {
                    if (key == val)
                    {
                        this.ReturnedObject = d[key];
                        break;
                    }
                    GetObject(d[key], val);
                }
            }
            else if (obj.GetType() == typeof(List<object>))
            {
                List<object> d = (List<object>)obj;
                foreach (object e in d)
                {
                    GetObject(e, val);
                }
            }
        }
        /// <summary>
        /// The cast throws InvalidCastException unless the LayerInfo is a RawLayerInfo. The reader
        /// is advanced past the leading integers that precede the descriptor for each known key,
        /// and any other key, TySh included, starts at offset 0. The values read are discarded;
        /// only the stream position matters.
        /// </summary>
        private BinaryReverseReader CreateStream(LayerInfo info)
        {

            RawLayerInfo layerInfo = (RawLayerInfo)info;
            //Create a stream from the bytes for the reader
            Stream stream = new MemoryStream(layerInfo.Data);
            BinaryReverseReader _reader = new BinaryReverseReader(stream);

            if (layerInfo.Key == "vogk")
            {
                // vogk, vscg and lfx2 each skip two 32-bit integers, while vstk and SoCo skip one.
                int Version = _reader.ReadInt32();
                int Count = _reader.ReadInt32();
            }
            else if (layerInfo.Key == "vstk")
            {
                int Version = _reader.ReadInt32();
            }
            else if (layerInfo.Key == "vscg")
            {
                int Version = _reader.ReadInt32();
                int Count = _reader.ReadInt32();
            }
            else
            {
                if (layerInfo.Key == "lfx2")
                {
                    int Version = _reader.ReadInt32();
                    int Count = _reader.ReadInt32();
                }
                else
                {
                    if (layerInfo.Key == "SoCo")
                    {
                        int Version = _reader.ReadInt32();
                    }
                }
            }
            return _reader;
        }
    }
}
