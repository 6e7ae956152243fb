/*
 * Holds one instrument scan as plain lists: measurement settings in a struct, the ink list, a
 * paper reference patch and the measured patches, and lets callers enumerate the patches directly.
 * NewScan is the entry point: it parses a JSON character array through dynamic access and fills
 * measureParam, Colors and Paper. It then passes the Patches array to SetJsonPatches, which builds
 * each Patch with GetJsonPatch and the GetJsonList helpers; these turn JSON arrays, or named
 * L/a/b, C/M/Y/K, X/Y/Z and L/C/h members, into lists. GetPatch is a second parser for a
 * '#'-separated text record; it uses the space-separated GetListInt and GetListDouble helpers, and
 * SmoothRemision to derive smoothed spectra. State lives in instance fields that each NewScan call
 * overwrites, and most helpers swallow exceptions and return whatever they built so far.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using Newtonsoft.Json;

namespace InstrumentProtocols
{
    /// <summary>
    /// Esta clase es el contenedor de los escaneos recibidos por los dispositivos Scan.
    /// Ya que los escaneos estan en formato JSON, algunos datos no estan correctamente tipificados,
    /// por ejemplo, los parches mandan los valores concatenados en vez de mandar una lista.
    /// ScanData se encarga de convertir estos datos, para que pasen a ser de tipo List, el dato final almacenado
    /// en el json no debera ser de tipo string, en su lugar uno de tipo json-list.
    /// Los datos en el json son de tipo string porque las librerias del fabricante utilizadas para serializarlos en json
    /// no soportan los json-list para List
    /// </summary>
    class ScanData : IEnumerable<Patch>
    {
        /// <summary>
        /// One ink of the scan; NewScan sets ID to the ink's position in the Inks array, Name from
        /// that entry and Front from the scan side.
        /// </summary>
        public struct typeColor
        {
            public Int32 ID;
            public string Name;
            public string Alias;
            public string Density;
            public bool CMYK;
            public bool Front;

            /// <summary>
            /// Sets every field explicitly: CMYK and Front true, strings empty, ID 0. Creating it
            /// with new typeColor() instead, as NewScan does, leaves the strings null and both
            /// flags false.
            /// </summary>
            public typeColor(bool isNew)
            {
                ID = 0;
                Name = string.Empty;
                Alias = string.Empty;
                Density = string.Empty;
                CMYK = true;
                Front = true;
            }
        }

        /// <summary>
        /// Measurement settings for the current scan; NewScan overwrites only the members it reads
        /// from the JSON plus PatchSize and Zones, and the rest keep their earlier values.
        /// </summary>
        public struct typeMeasureParam
        {
            public string PartIDKeys;
            public string Status;
            public double ColorStripSize;
            public string SpectralRange;
            public string WhiteBase;
            public string Backing;
            public string UV_Cut;
            public string ColorimetricWhiteRef;
            public string DensityWhiteRef;
            public string ColorimetricPolarizationFilter;
            public string DensityPolarizationFilter;
            public string DensityFilter;
            public string Observer;
            public string Illumination;
            public string InstrumentName;
            public double ZoneWidth;
            public double PatchSize;
            public Int32 Zones;
            public string PressName;
            public string ProjectName;
            public double SheetSize;
            public string PaperName;
            public Int32 SheetNumber;
            public string Mode;
            public Int32 FirstPatch;

            /// <summary>
            /// Gives the defaults ZoneWidth 40, PatchSize 10, Zones 23 and SheetNumber 1 with empty
            /// strings; new typeMeasureParam() would leave all numbers 0 and all strings null.
            /// </summary>
            public typeMeasureParam(bool _val)
            {
                PartIDKeys = string.Empty;
                Status = string.Empty;
                ColorStripSize = 0;
                SpectralRange = string.Empty;
                WhiteBase = string.Empty;
                Backing = string.Empty;
                UV_Cut = string.Empty;
                ColorimetricWhiteRef = string.Empty;
                DensityWhiteRef = string.Empty;
                ColorimetricPolarizationFilter = string.Empty;
                DensityPolarizationFilter = string.Empty;
                DensityFilter = string.Empty;
                Observer = string.Empty;
                Illumination = string.Empty;
                InstrumentName = string.Empty;
                ZoneWidth = 40;
                PatchSize = 10;
                Zones = 23;
                PressName = string.Empty;
                ProjectName = string.Empty;
                SheetSize = 0;
                PaperName = string.Empty;
                SheetNumber = 1;
                Mode = string.Empty;
                FirstPatch = 0;
            }
        }

        /// <summary>
        /// A field rather than a property, so statements such as measureParam.Observer = ... change
        /// the stored struct in place; through a property they would target a copy and fail to
        /// compile.
        /// </summary>
        public typeMeasureParam measureParam;
        /// <summary>
        /// Structs are stored by value, so changing a colour means replacing the whole element, as
        /// in Colors[i] = c.
        /// </summary>
        public List<typeColor> Colors = new List<typeColor>();
        /// <summary>
        /// Filled only by SetJsonPatches; enumerating the class and calling GetAllPatches both
        /// expose this same list instance.
        /// </summary>
        public List<Patch> Patches = new List<Patch>();

        /// <summary>
        /// Reused across scans: NewScan refills its Density, LAB and RemissionColorimetric but
        /// leaves any other members as earlier scans set them.
        /// </summary>
        public Patch Paper = new Patch();

        /// <summary>
        /// Starts measureParam zeroed (strings null, Zones 0), not with the defaults that Init
        /// applies.
        /// </summary>
        public ScanData() { measureParam = new typeMeasureParam(); }

        /// <summary>
        /// Yields straight from Patches, so calling NewScan during a foreach changes the list and
        /// makes its enumerator throw InvalidOperationException.
        /// </summary>
        public IEnumerator<Patch> GetEnumerator()
        {
            foreach (Patch data in Patches) { yield return data; }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        /// Resets to an empty scan with the typeMeasureParam(true) defaults; Paper is left as it
        /// was.
        /// </summary>
        private void Init()
        {
            Colors.Clear();
            Patches.Clear();
            measureParam = new typeMeasureParam(true);
        }

        private void SendEventMessage(bool _error, Int32 _code, string _message)
        {
        }

        /// <summary>
        /// Este metodo se encarga de convertir los datos recibidos desde el protocolo Scan en datos unificados.
        /// La clase ScanData no es en exclusiva de un protocolo en concreto, ya que esta pensada para la totalidad de protocolos Scan
        /// </summary>
        /// <param name="_jsonScan">Array de caracteres JSON</param>
        /// <param name="_patchSize">Tamaño del parche</param>
        public bool NewScan(char[] _jsonScan, double _patchSize)
        {
            // Cleared before parsing, so if anything below throws, the previous scan's patches are
            // already gone.
            Colors.Clear();
            Patches.Clear();
            // Members are resolved by name at runtime through dynamic binding, so a misspelt
            // property name still compiles; each assignment below converts the JSON value to the
            // target type and throws out of NewScan if it can't.
            dynamic jObject = JsonConvert.DeserializeObject(new string(_jsonScan));
            string _side                               = jObject.Side;
            string _timestamp                          = jObject.Timestamp;
            string _error                              = jObject.Error;
            string _pressKeys                          = jObject.PressKeys;
            measureParam.ColorimetricPolarizationFilter= jObject.ColorimetricPolarizationFilter;
            measureParam.ColorimetricWhiteRef          = jObject.ColorimetricWhiteReference;
            measureParam.DensityFilter                 = jObject.DensityFilter;
            measureParam.DensityPolarizationFilter     = jObject.DensityPolarizationFilter;
            measureParam.DensityWhiteRef               = jObject.DensityWhiteReference;
            measureParam.FirstPatch                    = jObject.FirstPatch;
            measureParam.Illumination                  = jObject.Illuminant;
            measureParam.Observer                      = jObject.Observer;
            Colors.Clear();
            try
            {
                int colors = 0;
                // Inks.Count is read on each pass; if Inks is missing the exception is swallowed
                // and Colors stays empty.
                while (colors < jObject.Inks.Count)
                {
                    typeColor color = new typeColor();
                    color.ID = colors;
                    color.Name = jObject.Inks[colors];
                    string loc = jObject.Side;
                    // Every colour takes the same Front value from the scan's Side, compared
                    // case-insensitively, so "front" and "FRONT" both give true; a null Side
                    // throws into the catch and ends the loop.
                    color.Front = (loc.ToUpper() == "FRONT");
                    Colors.Add(color);
                    colors ++;
                }
            }
            catch { }

            measureParam.InstrumentName                = jObject.InstrumentName;
            Paper.Density.Clear();
            // Paper.Density ends up holding exactly one value, the paper density, rather than four
            // CMYK values.
            double _paperDensity = jObject.PaperDensity;
            Paper.Density.Add(_paperDensity);
            Paper.LAB            = GetJsonListLAB(jObject.PaperLAB);
            Paper.RemissionColorimetric = GetJsonListDouble(jObject.PaperRemission);

            // PatchSize comes from the caller, not from the JSON.
            measureParam.PatchSize                     = _patchSize;
            // PressKeys is converted to Int32 here, before SetJsonPatches runs, so a non-numeric
            // value leaves Patches empty while colours and paper are already updated.
            measureParam.Zones = jObject.PressKeys;
            SetJsonPatches(jObject.Patches);
            // Returns true whenever no exception escapes, even if every patch was rejected and
            // Patches is empty.
            return true;
        }

        /// <summary>
        /// Este metodo adapta un array de caracteres en un elemento <Patch> con la estructura unificada
        /// </summary>
        /// <param name="_patch">String que hay que deserializar</param>
        private Patch GetPatch(string _patch, out string _error)
        {
            _error = string.Empty;
            // Expects 17 '#'-separated fields in a fixed order, from index 0 (patch number) to 16
            // (colorimetric remission).
            string[] patch = _patch.Split('#');
            if (patch.Length != 17)
            {
                // A wrong field count is the only case that returns null without an exception; for
                // example, 16 fields gives "16 is a wrong number of patch elements".
                _error = patch.Length.ToString();
                _error += " is a wrong number of patch elements";
                return null;
            }
            Patch _return = new Patch();
            try
            {
                // TryParse leaves 0 when the text isn't a number, so bad text silently gives patch
                // 0; passing _return members as out arguments requires them to be fields of Patch.
                Int32.TryParse(patch[0], out _return.PatchNumber);          //  patch number
                Int32.TryParse(patch[1], out _return.Key);                  //  key
                _return.Center          = patch[2];             //  center
                _return.PatchType       = patch[3];             //  type
                // Case-insensitive: "true", "True" and "TRUE" all set DUD, and any other text
                // clears it.
                _return.DUD             = (patch[4].ToUpper() == "TRUE");
                _return.Separation      = patch[5];             //  separation
                _return.TargetFilter    = patch[6];             //  Target filter
                _return.Screen          = GetListInt(patch[7]); //  Screen (Halftone) percentage
                // Count mismatches don't reject the patch: each appends a '#'-terminated message
                // to _error and parsing continues, so a caller must check both the return value
                // and _error.
                if (_return.Screen.Count != 4)
                {
                    _error += "missing 4 elements for Screen#";
                }
                _return.Density         = GetListDouble(patch[8]);//  CMYK Densities in list
                if (_return.Density.Count != 4)
                {
                    _error += "missing 4 elements for Density#";
                }
                double.TryParse(patch[9], out _return.TargetDensity);

                _return.LAB             = GetListDouble(patch[10]);//  LAB in list
                if (_return.LAB.Count != 3)
                {
                    _error += "missing 3 elements for LAB#";
                }
                _return.TargetLab       = GetListInt(patch[11]);//  LAB Target in list
                if (_return.TargetLab.Count != 3)
                {
                    _error += "missing 3 elements for TargetLab#";
                }
                _return.TargetColorLab  = GetListInt(patch[12]);
                if (_return.TargetColorLab.Count != 3)
                {
                    _error += "missing 3 elements for TargetColorLab#";
                }
                _return.XYZ             = GetListDouble(patch[13]);//  XYZ in list
                if (_return.XYZ.Count != 3)
                {
                    _error += "missing 3 elements for XYZ#";
                }
                _return.LCh             = GetListDouble(patch[14]);//  LCh in list
                if (_return.LCh.Count != 3)
                {
                    _error += "missing 3 elements for LCh#";
                }
                _return.RemissionDensitrometic = GetListDouble(patch[15]);//  List Spectral Densitic Measurement
                if (_return.RemissionDensitrometic.Count != 31)
                {
                    _error += "missing 31 elements for RemissionDensitrometic#";
                }
                _return.RemissionColorimetric   = GetListDouble(patch[16]);//  List Spectral Colorimetric Measurement
                if (_return.RemissionColorimetric.Count != 31)
                {
                    _error += "missing 31 elements for RemissionColorimetric#";
                }
                // Both smoothed spectra come from the colorimetric remission, one with the 6/x
                // transform and one without; see SmoothRemision.
                _return.SmoothRemissionCol4Patch = SmoothRemision(_return.RemissionColorimetric, true);
                _return.SmoothRemissionCol4Scan  = SmoothRemision(_return.RemissionColorimetric, false);
            }
            catch (Exception e)
            {
                // Any exception discards the messages collected so far and leaves only the "gp: "
                // prefix and the exception text.
                _error  = "gp: ";
                _error += e.Message;
                return null;
            }
            return _return;
        }

        /// <summary>
        /// Devuelve el atributo de un objeto XML procedente de un escaneo
        /// </summary>
        /// <param name="_xml">Objeto XML</param>
        /// <param name="_attribute">Nombre del atributo a obtener</param>
        /// <returns>Valor del atributo</returns>
        private string GetAttributValue(System.Xml.XmlNode _xml, string _attribute)
        {
            string _return = string.Empty;
            try
            {
                // A missing attribute gives the empty default; a null node throws into the catch
                // and also gives the empty string.
                if (_xml.Attributes[_attribute] != null)
                {
                    _return = _xml.Attributes[_attribute].InnerText;
                }
            }
            catch { }
            return _return;
        }

        /// <summary>
        /// Metodo para "suavizar" la remision de los datos de entrada
        /// </summary>
        /// <param name="_list">Lista a suavizar</param>
        /// <param name="_factor">Si es true el factor es PAPERxREMISSION</param>
        /// <returns>Lista suavizada</returns>
        private List<double> SmoothRemision(List<double> _list, bool _factor)
        {
            // Null or empty input is returned as the same reference, not as a new list.
            if ((_list == null) || (_list.Count <= 0))
            {
                return _list;
            }
            // Works on a copy; each step reads index i-1 already rewritten and index i+1 still
            // original, so the smoothing carries forward along the list.
            List<double> _reflectanceSpec = new List<double>(_list.ToArray());
            if (_factor)
            {
                // The constant 6 is divided by each value; for example, [2, 3, 6] gives [0]=3,
                // [1]=3*0.3+2*0.4+1*0.3=2.0 and last 6/6=1, so [3, 2, 1]. A zero value yields
                // Infinity, not an exception.
                double _paperDensity = 6;
                _reflectanceSpec[0] = (_paperDensity / _reflectanceSpec[0]);
                for (int i = 1; i < (_list.Count - 1); i++)
                {
                    _reflectanceSpec[i] = (_reflectanceSpec[i - 1] * 0.3) + ((_paperDensity / _reflectanceSpec[i]) * 0.4) + ((_paperDensity / _reflectanceSpec[i + 1]) * 0.3);
                }
                // For a one-element list this divides the already-inverted first value again, so
                // the original number is returned.
                _reflectanceSpec[(_list.Count - 1)] = _paperDensity / _reflectanceSpec[(_list.Count - 1)];
            }
            else
            {
                // End points stay as they are; for example, [0, 10, 0] becomes [0, 4, 0], while a
                // straight line such as [10, 20, 30, 40] comes out unchanged.
                for (int i = 1; i < (_list.Count - 1); i++)
                {
                    _reflectanceSpec[i] = (_reflectanceSpec[i - 1] * 0.3) + (_reflectanceSpec[i] * 0.4) + (_reflectanceSpec[i + 1] * 0.3);
                }
            }
            return _reflectanceSpec;
        }

        /// <summary>
        /// Convierte una cadena de entrada en una lista de enteros, el caracter delimitador es " "
        /// </summary>
        /// <param name="_value">String de entrada con los datos divididos por " "</param>
        /// <returns>Lista de enteros</returns>
        private List<int> GetListInt(string _value)
        {
            List<int> _return = new List<int>();
            try
            {
                // Null input throws on Trim and is caught, giving an empty list; blank text also
                // gives an empty list.
                if (_value.Trim() == string.Empty)
                {
                    return _return;
                }
                // Splits on single spaces without trimming, so " 5" and "5  6" produce empty items
                // that parse as 0, giving [0, 5] and [5, 0, 6].
                foreach (string _item in _value.Split(' '))
                {
                    int _d = 0;
                    int.TryParse(_item, out _d);
                    _return.Add(_d);
                }
            }
            catch { }
            return _return;
        }

        /// <summary>
        /// Convierte una cadena de entrada en una lista de decimal, el caracter delimitador es " "
        /// </summary>
        /// <param name="_value">String de entrada con los datos divididos por " "</param>
        /// <returns>Lista de decimales</returns>
        private List<double> GetListDouble(string _value)
        {
            List<double> _return = new List<double>();
            try
            {
                if (_value.Trim() == string.Empty)
                {
                    return _return;
                }
                foreach (string _item in _value.Split(' '))
                {
                    double d = 0;
                    // Parsed with the current culture, so the expected decimal separator depends
                    // on machine settings; a failed item adds 0, as in GetListInt.
                    double.TryParse(_item, out d);
                    _return.Add(d);
                }
            }
            catch { }
            return _return;
        }

        /// <summary>
        /// Copies a JSON array item by item; a value that can't be converted stops the copy, and
        /// the list keeps the items before it.
        /// </summary>
        private List<int> GetJsonListInt(dynamic _value)
        {
            List<int> _return = new List<int>();
            Int32 _d = 0;
            try
            {
                int _i = 0;
                while (_i < _value.Count)
                {
                    _d = _value[_i];
                    _return.Add(_d);
                    _i++;
                }
            }
            catch { }
            return _return;
        }

        /// <summary>
        /// Same as GetJsonListInt but for doubles; a null or missing array gives an empty list.
        /// </summary>
        private List<double> GetJsonListDouble(dynamic _value)
        {
            List<double> _return = new List<double>();
            double _d = 0;
            try
            {
                int _i = 0;
                while (_i < _value.Count)
                {
                    _d = _value[_i];
                    _return.Add(_d);
                    _i++;
                }
            }
            catch { }
            return _return;
        }

        /// <summary>
        /// Reads members named L, a and b in that order; a failed read keeps the earlier items, so
        /// the list can hold fewer than 3 values.
        /// </summary>
        private List<int> GetJsonListLAB_int(dynamic _value)
        {
            List<int> _return = new List<int>();
            Int32 _d = 0;
            try
            {
                _d = _value.L;
                _return.Add(_d);
                _d = _value.a;
                _return.Add(_d);
                _d = _value.b;
                _return.Add(_d);
            }
            catch { }
            return _return;
        }

        /// <summary>
        /// Double version of GetJsonListLAB_int, used for the paper LAB and each patch LAB.
        /// </summary>
        private List<double> GetJsonListLAB(dynamic _value)
        {
            List<double> _return = new List<double>();
            double _d = 0;
            try
            {
                _d = _value.L;
                _return.Add(_d);
                _d = _value.a;
                _return.Add(_d);
                _d = _value.b;
                _return.Add(_d);
            }
            catch { }
            return _return;
        }

        /// <summary>
        /// The order C, M, Y, K fixes indexes 0 to 3, which the TargetFilter switch in GetJsonPatch
        /// depends on.
        /// </summary>
        private List<double> GetJsonListCMYK(dynamic _value)
        {
            List<double> _return = new List<double>();
            double _d = 0;
            try
            {
                _d = _value.C;
                _return.Add(_d);
                _d = _value.M;
                _return.Add(_d);
                _d = _value.Y;
                _return.Add(_d);
                _d = _value.K;
                _return.Add(_d);
            }
            catch { }
            return _return;
        }

        /// <summary>
        /// Reads X, Y and Z in that order and stops at the first failed read.
        /// </summary>
        private List<double> GetJsonListXYZ(dynamic _value)
        {
            List<double> _return = new List<double>();
            double _d = 0;
            try
            {
                _d = _value.X;
                _return.Add(_d);
                _d = _value.Y;
                _return.Add(_d);
                _d = _value.Z;
                _return.Add(_d);
            }
            catch { }
            return _return;
        }

        /// <summary>
        /// Reads L, C and h in that order and stops at the first failed read.
        /// </summary>
        private List<double> GetJsonListLCH(dynamic _value)
        {
            List<double> _return = new List<double>();
            double _d = 0;
            try
            {
                _d = _value.L;
                _return.Add(_d);
                _d = _value.C;
                _return.Add(_d);
                _d = _value.h;
                _return.Add(_d);
            }
            catch { }
            return _return;
        }

        /// <summary>
        /// Adds patches in array order and skips those GetJsonPatch rejects; an exception from the
        /// array itself stops the loop but keeps patches already added.
        /// </summary>
        private void SetJsonPatches(dynamic _patches)
        {
            try
            {
                int _i = 0;
                while (_i < _patches.Count)
                {
                    Patch patch = GetJsonPatch(_patches[_i]);
                    if (patch != null)
                        Patches.Add(patch);
                    _i++;
                }
            }
            catch { }
        }

        private Patch GetJsonPatch(dynamic _value)
        {
            // Any failure anywhere in the mapping drops the whole patch by returning null.
            Patch _return = new Patch();
            try
            {
                _return.PatchNumber = _value.Number;
                _return.PatchType   = _value.PatchType;
                _return.Center      = _value.Position;
                _return.Key         = _value.Key;
                // SeparationCMYK arrives as a space-separated string, so it goes through
                // GetListInt rather than the JSON list helpers.
                string _s           = _value.SeparationCMYK;
                _return.Screen      = GetListInt(_s);
                _return.Separation  = _value.InkName;
                _return.Density     = GetJsonListCMYK(_value.CMYK);
                string _b           = _value.IsValid;
                // DUD is the inverse of IsValid: only a value equal to "FALSE" in any case sets
                // it, and a missing IsValid throws on ToUpper and rejects the patch.
                _return.DUD         = (_b.ToUpper().CompareTo("FALSE") == 0);
                _return.LAB         = GetJsonListLAB(_value.LAB);
                _return.LCh         = GetJsonListLCH(_value.LCH);
                _return.RemissionColorimetric = GetJsonListDouble(_value.Remission);
                _return.RemissionDensitrometic = GetJsonListDouble(_value.RemissionDensi);
                _return.TargetColorLab  = GetJsonListLAB_int(_value.TargetLAB);
                _return.TargetDensity   = _value.TargetDensity;
                // Picks the channel with the highest density, and IndexOf returns the first match,
                // so ties go to the earlier channel; for example, C 0.2, M 1.4, Y 0.1, K 1.4 gives
                // Magenta. An empty Density makes Max throw and rejects the patch.
                switch (_return.Density.IndexOf(_return.Density.Max()))
                {
                    case 0:
                        _return.TargetFilter = "Cyan";
                        break;
                    case 1:
                        _return.TargetFilter = "Magenta";
                        break;
                    case 2:
                        _return.TargetFilter = "Yellow";
                        break;
                    case 3:
                        _return.TargetFilter = "Black";
                        break;
                }
                // A second read of TargetLAB builds a separate list with the same values as
                // TargetColorLab.
                _return.TargetLab   = GetJsonListLAB_int(_value.TargetLAB);
                _return.XYZ         = GetJsonListXYZ(_value.XYZ);
            }
            catch { return null; }
            return _return;
        }

        /// <summary>
        /// Returns the live list, not a copy, so the next NewScan clears and refills what the
        /// caller holds.
        /// </summary>
        public List<Patch> GetAllPatches()
        {
            return Patches;
        }
    }
}
