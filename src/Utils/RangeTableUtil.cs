using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;

namespace Autodesk.Map.IM.Exchange.AddData.Utils
{
    public class DataPair
    {
        public object Source { get; set; }

        public object Target { get; set; }
    }

    public class RangeTableUtil
    {
        private const string ToDoubleFunction = "ToDouble";

        private const string NullValue = "NULL";

        private string _propertyName;

        /// <summary>
        /// Rows are kept in insertion order. ValueMapping exposes this same live collection, so
        /// callers see exactly what WriteExpression reads.
        /// </summary>
        private ObservableCollection<DataPair> _valueMapping;

        public string PropertyName
        {
            get
            {
                return _propertyName;
            }

            set
            {
                _propertyName = value;
            }
        }

        public object DefaultTargetValue { get; set; }

        public bool SourceIsDigital { get; set; }

        public bool TargetIsDigital { get; set; }

        public RangeTableUtil()
        {
            PropertyName = string.Empty;
            DefaultTargetValue = null;
            SourceIsDigital = true;
            TargetIsDigital = true;
            _valueMapping = new ObservableCollection<DataPair>();
        }

        /// <summary>
        /// SetSourceList.
        /// </summary>
        /// <param name="sources">The source listin.</param>
        public void SetSourceList(IEnumerable sources)
        {
            // Replaces every existing row. Null sources are dropped, and each kept source starts
            // with a null target.
            _valueMapping.Clear();
            foreach (object value in sources)
            {
                if (value == null)
                { 
                    continue;
                }

                DataPair pair = new DataPair()
                {
                    Source = value,
                    Target = null
                };
                _valueMapping.Add(pair);
            }
        }

        public ObservableCollection<DataPair> ValueMapping 
        { 
            get
            { 
                return _valueMapping; 
            } 
        }

        /// <summary>
        /// Write expression.
        /// </summary>
        /// <returns>expression string.</returns>
        public string WriteExpression()
        {
            int count = _valueMapping.Count;
            if (count == 0)
            {
                return string.Empty;
            }

            StringBuilder exp = new StringBuilder();
            exp.Append("RangeTable(");
            exp.Append(SourceIsDigital ? string.Format("{0}({1})", ToDoubleFunction, _propertyName) : _propertyName);
            bool bAllSame = true;
            for (int i = 0; i < count; ++i)
            {
                if (!CheckEquality(_valueMapping[i].Target, DefaultTargetValue))
                {
                    bAllSame = false;
                    exp.Append(",").Append(WriteString(_valueMapping[i].Source, SourceIsDigital));
                    exp.Append(",").Append(WriteString(_valueMapping[i].Target, TargetIsDigital));
                }
            }

            // Every row matched the default, so the table would change nothing and an empty string
            // is returned instead.
            if (bAllSame)
            {
                return string.Empty;
            }

            exp.Append(",").Append(WriteString(DefaultTargetValue, TargetIsDigital)).Append(")");
            return exp.ToString();
        }
        
        public bool ReadExpression(string str)
        {
            // The prefix check ignores case. Any other text leaves the object untouched and
            // returns false.
            if (!str.StartsWith("RangeTable(", StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }

            int count = str.Length;
            // Removes the 11-character RangeTable( prefix and the final character, then splits on
            // every comma, including commas inside quoted values.
            string[] inputs = str.Substring(11, count - 12).Split(new string[] { "," }, StringSplitOptions.None);
            List<string> args = new List<string>();
            for (int i = 0; i < inputs.Length; ++i)
            {
                string trimString = inputs[i].Trim(new char[] { ' ' });
                if (!trimString.StartsWith("'"))
                {
                    args.Add(trimString);
                    continue;
                }

                // A piece that opens and closes its own quote is complete. A lone quote character
                // has length 1 and is treated as unclosed.
                if (trimString.Length > 1 && trimString.EndsWith("'"))
                {
                    args.Add(trimString);
                    continue;
                }

                // Rejoins split pieces until one ends with a quote. For example, 'a,b' arrives as
                // the pieces 'a and b' and is rebuilt as 'a,b'. If no closing piece is found,
                // parsing fails.
                StringBuilder tempStr = new StringBuilder(trimString);
                string closingPiece;
                while (true)
                {
                    i++;
                    if (i >= inputs.Length)
                    {
                        return false;
                    }

                    closingPiece = inputs[i].TrimEnd(new char[] { ' ' });
                    if (closingPiece.EndsWith("'"))
                    {
                        break;
                    }

                    tempStr.Append(",").Append(inputs[i]);
                }

                tempStr.Append(",").Append(closingPiece);
                args.Add(tempStr.ToString());
            }

            // A valid list holds the property, then source/target pairs, then a default, so its
            // length is even and at least 2.
            if (args.Count < 2 || args.Count % 2 != 0)
            {
                return false;
            }

            // Check the data type.
            int SourceDigitalCount = 0;
            int SourceStringCount = 0;
            int SourceNullCount = 0;
            int TargetDigitalCount = 0;
            int TargetStringCount = 0;
            int TargetNullCount = 0;

            // to avoid last one.
            for (int i = 1; i < args.Count - 1; i += 2)
            {
                if (string.Compare(args[i], NullValue, true) == 0)
                {
                    SourceNullCount++;
                }
                else if (args[i].StartsWith("'"))
                {
                    SourceStringCount++;
                }
                else
                { 
                    SourceDigitalCount++;
                }

                if (string.Compare(args[i + 1], NullValue, true) == 0)
                {
                    TargetNullCount++;
                }
                else if (args[i + 1].StartsWith("'"))
                {
                    TargetStringCount++;
                }
                else
                {
                    TargetDigitalCount++;
                }
            }
            
            if (string.Compare(args[args.Count - 1], NullValue, true) == 0)
            {
                TargetNullCount++;
            }
            else if (args[args.Count - 1].StartsWith("'"))
            {
                TargetStringCount++;
            }
            else
            {
                TargetDigitalCount++;
            }

            // To improve, we only check Data Type in a simply way .
            if (SourceStringCount > 0 && SourceDigitalCount == 0)
            {
                SourceIsDigital = false;
            }
            else if (SourceStringCount == 0 && SourceDigitalCount > 0)
            {
                SourceIsDigital = true;
            }

            if (TargetStringCount > 0 && TargetDigitalCount == 0)
            {
                TargetIsDigital = false;
            }
            else if (TargetStringCount == 0 && TargetDigitalCount > 0)
            {
                TargetIsDigital = true;
            }

            string propName = args[0];
            if (propName.StartsWith(ToDoubleFunction, true, CultureInfo.InvariantCulture))
            {
                propName = propName.Substring(ToDoubleFunction.Length + 1, propName.Length - ToDoubleFunction.Length - 2);
            }

            PropertyName = propName;
            
            // Merges into the existing rows. A source already present gets its target replaced and
            // any other source is appended, so rows seeded by SetSourceList keep their order.
            for (int i = 1; i < args.Count - 1; i += 2)
            {
                bool exists = false;
                object src = ReadString(args[i], SourceIsDigital);
                for (int j = 0; j < _valueMapping.Count; ++j)
                {
                    if (CheckEquality(src, _valueMapping[j].Source))
                    { 
                        _valueMapping[j].Target = ReadString(args[i + 1], TargetIsDigital);
                        ++j;
                        exists = true;
                        break;
                    }
                }

                if (!exists)
                {
                    DataPair pair = new DataPair();
                    pair.Source = src;
                    pair.Target = ReadString(args[i + 1], TargetIsDigital);
                    _valueMapping.Add(pair);
                }
            }

            DefaultTargetValue = ReadString(args[args.Count - 1], TargetIsDigital);
            return true;
        }

        /// <summary>
        /// Doubles are equal within an absolute 1e-16 and floats within 1e-7. Everything else uses
        /// object.Equals, so a boxed long 5 and a boxed double 5.0 are not equal.
        /// </summary>
        private bool CheckEquality(object objA, object objB)
        {
            if (objA is double && objB is double)
            {
                return Math.Abs((double)objA - (double)objB) < 1e-16;
            }

            if (objA is float && objB is float)
            {
                return Math.Abs((float)objA - (float)objB) < 1e-7;
            }

            return object.Equals(objA, objB);
        }

        private string WriteString(object value, bool isDigital)
        {
            if (value == null)
            {
                return NullValue;
            }

            // Non-numeric values are wrapped in single quotes as they are, so abc becomes 'abc'.
            if (!isDigital)
            {
                return string.Format("'{0}'", value);
            }

            string strValue;
            if (value is int)
            {
                strValue = ((int)value).ToString(CultureInfo.InvariantCulture);
            }
            else if (value is long)
            {
                strValue = ((long)value).ToString(CultureInfo.InvariantCulture);
            }
            else if (value is float)
            {
                // The R format round-trips the value, so reading it back yields the same number.
                strValue = ((float)value).ToString("R", CultureInfo.InvariantCulture);
            }
            else if (value is double)
            {
                strValue = ((double)value).ToString("R", CultureInfo.InvariantCulture);
            }
            else if (value is string)
            {
                // On the numeric side a string is accepted only if it parses as a long or a
                // double. Otherwise NotImplementedException is thrown, as it is for any other
                // type.
                long lTemp = long.MaxValue;
                bool isNumber = long.TryParse((string)value, out lTemp);
                if (isNumber)
                {
                    strValue = (string)value;
                }
                else
                {
                    double dbTemp = double.NaN;
                    isNumber = double.TryParse((string)value, out dbTemp);
                    if (isNumber)
                    {
                        strValue = (string)value;
                    }
                    else
                    {
                        throw (new NotImplementedException(Exchange.AddData.Properties.Resources.TypeNotSupported));
                    }
                }
            }
            else
            {
                throw (new NotImplementedException(Exchange.AddData.Properties.Resources.TypeNotSupported));
            }

            return string.Format("{0}('{1}')", ToDoubleFunction, strValue);
        }

        private object ReadString(string str, bool isDigital)
        {
            if (string.Equals(str, NullValue, StringComparison.InvariantCultureIgnoreCase))
            {
                return null;
            }

            if (!isDigital)
            {
                string result = null;
                if (str.StartsWith(ToDoubleFunction, true, CultureInfo.InvariantCulture) && str.Length >= ToDoubleFunction.Length + 4)
                {
                    result = str.Substring(ToDoubleFunction.Length + 2, str.Length - ToDoubleFunction.Length - 4);
                }
                else if (str.Length >= 2)
                {
                    // Otherwise the first and last characters are dropped, so 'abc' becomes abc.
                    // Input shorter than two characters yields null.
                    result = str.Substring(1, str.Length - 2);
                }

                return result;
            }

            if (str.StartsWith(ToDoubleFunction, true, CultureInfo.InvariantCulture))
            {
                str = str.Substring(ToDoubleFunction.Length + 2, str.Length - ToDoubleFunction.Length - 4);
            }

            long lTemp;
            // Whole numbers come back as long and other numbers as double, so 5 reads as long 5
            // and 2.5 as double 2.5. Text that is neither becomes null.
            if (long.TryParse(str, out lTemp))
            {
                return lTemp;
            }

            double dbTemp;
            if (double.TryParse(str, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out dbTemp))
            {
                return dbTemp;
            }

            return null;
        }
    }
}
