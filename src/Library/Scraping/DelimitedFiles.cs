/*
 * Writes objects as delimited text: one row per object and one column per public property, read by
 * reflection. Subclasses change the output only through Delimiter, Format and ProcessValue. In
 * Format, {0} receives the delimiter or an empty string and {1} the value. WriteHeader followed by
 * AppendRow builds a file step by step, while WriteToFile writes the header and all rows in one
 * pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.IO;

namespace ZenveMex.Files
{
    public class DelimitedFile
    {
        public virtual string Delimiter { get { return "|"; } }

        public virtual string Format { get { return "{0}{1}"; } }

        public virtual string ProcessValue(string value) { return value; }

        /// <summary>
        /// Overwrites the file and ends without a newline. AppendRow starts each row with \n, so
        /// together they give one line per record and no trailing newline.
        /// </summary>
        public void WriteHeader<T>(string fileName)
        {
            var props = typeof(T).GetProperties();

            var result = new StringBuilder();
            foreach (var prop in props)
            {
                result.AppendFormat(Format, result.Length > 0 ? Delimiter : "", prop.Name);
            }
            File.WriteAllText(fileName, result.ToString());
        }

        public void AppendRow<T>(string fileName, T item)
        {
            var props = typeof(T).GetProperties();
            var result = new StringBuilder("\n");
            foreach (var prop in props)
            {
                var value = prop.GetValue(item, null);
                // The first property is detected by reference comparison and gets no leading
                // delimiter. Null values become empty text and skip ProcessValue.
                result.AppendFormat(Format, prop == props[0] ? "" : Delimiter, value == null ? "" : ProcessValue(value.ToString()));
            }
            File.AppendAllText(fileName, result.ToString());
        }

        public void WriteToFile<T>(string fileName, List<T> list)
        {
            IEnumerable<string> props = null;
            // If T has a public GetColumnOrder method, it is invoked with no target and no
            // arguments, so it must be static and return property names. Names with no matching
            // property are dropped, and properties it leaves out are not written.
            var mi = typeof(T).GetMethod("GetColumnOrder");
            if (mi != null)
            {
                props = (IEnumerable<string>)mi.Invoke(null, null);
            }

            using (var fs = File.Create(fileName))
            using (var sw = new StreamWriter(fs))
            {
                var properties = typeof(T).GetProperties();
                if (props != null)
                {
                    var properties2 = new List<PropertyInfo>();
                    foreach (var propName in props)
                    {
                        if (properties.Any(pi => pi.Name == propName))
                            properties2.Add(properties.First(pi => pi.Name == propName));
                    }
                    properties = properties2.ToArray();
                }
                var header = new StringBuilder();
                foreach (var prop in properties)
                {
                    header.AppendFormat(Format, header.Length > 0 ? Delimiter : "", prop.Name);
                }
                sw.WriteLine(header.ToString());

                foreach (var item in list)
                {
                    var row = new StringBuilder();
                    foreach (var prop in properties)
                    {
                        var value = prop.GetValue(item, null);
                        row.AppendFormat(Format, prop == properties[0] ? "" : Delimiter, value == null ? "" : ProcessValue(value.ToString()));
                    }

                    sw.WriteLine(row.ToString());
                }
            }
        }
    }

    public class CSVFile : DelimitedFile
    {
        public override string Delimiter
        {
            get
            {
                return ",";
            }
        }

        public override string Format
        {
            get
            {
                return "{0}\"{1}\"";
            }
        }

        /// <summary>
        /// Doubles each quote so the quotes added by Format stay balanced: say "hi" is written as
        /// "say ""hi""".
        /// </summary>
        public override string ProcessValue(string value)
        {
            return value.Replace("\"", "\"\"");
        }
    }
}
