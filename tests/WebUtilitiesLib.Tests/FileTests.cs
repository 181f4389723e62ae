/*
 * Checks the output of DelimitedFile and CSVFile character for character against a temporary file.
 * xUnit makes a new instance for each test, so each test writes its own file.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;
using ZenveMex.Files;

namespace WebUtilitiesLib.Tests
{
    public class Person
    {
        public string Name { get; set; }
        public int? Age { get; set; }

        /// <summary>
        /// Puts Age before Name, the reverse of the order in which the properties are declared.
        /// </summary>
        public static IEnumerable<string> GetColumnOrder()
        {
            return new[] { "Age", "Name" };
        }
    }

    public class FileTests
    {
        private readonly string path = Path.GetTempFileName();

        [Fact]
        public void WritesHeaderThenAppendsRows()
        {
            var file = new DelimitedFile();
            file.WriteHeader<Person>(path);
            file.AppendRow(path, new Person { Name = "Ann", Age = 30 });
            // The header comes out in property order, Name|Age, and the appended row follows after
            // a newline, with no trailing newline.
            Assert.Equal("Name|Age\nAnn|30", File.ReadAllText(path));
        }

        [Fact]
        public void KeepsColumnsWhenFirstValueIsEmpty()
        {
            var file = new DelimitedFile();
            file.WriteToFile(path, new List<Person> { new Person { Name = "Ann" } });
            file.AppendRow(path, new Person { Age = 4 });
            // The list write ends with a newline and AppendRow adds another before its row, which
            // leaves a blank line; missing values become empty fields.
            Assert.Equal("Age|Name\n|Ann\n\n|4", File.ReadAllText(path));
        }

        [Fact]
        public void WritesListInColumnOrderWithCsvQuoting()
        {
            new CSVFile().WriteToFile(path, new List<Person> { new Person { Name = "Ann \"A\"", Age = 30 } });
            Assert.Equal("\"Age\",\"Name\"\n\"30\",\"Ann \"\"A\"\"\"\n", File.ReadAllText(path));
        }
    }
}
