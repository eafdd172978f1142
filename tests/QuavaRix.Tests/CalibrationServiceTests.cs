/*
 * Checks that CalibrationService.Load maps checksums to descriptions from the [TableDescription]
 * section in both Windows-1251 and UTF-8 files, and that GetDescription falls back to a numbered
 * label.
 */
using System.IO;
using System.Text;
using QuavaRix.Services;
using Xunit;

namespace QuavaRix.Tests
{
    public class CalibrationServiceTests
    {
        /// <summary>
        /// Only two entries are valid here: 5 sits in another section, the ';' line is a comment, x
        /// is not a number, and spaces around '=' are trimmed.
        /// </summary>
        private const string Text =
            "[Other]\n5=Не та секция\n[TableDescription]\n; 7=комментарий\n1111=Пшеница\nx=не число\n\n2222 = Ячмень\n";

        [Theory]
        [InlineData(1251)]
        [InlineData(65001)]
        public void Load_ReadsDescriptions_In1251AndUtf8(int codePage)
        {
            string path = Path.GetTempFileName();
            // UTF8Encoding(false): no byte order mark, as most editors save it.
            Encoding encoding = codePage == 65001 ? new UTF8Encoding(false) : Encoding.GetEncoding(codePage);
            File.WriteAllText(path, Text, encoding);

            var dict = CalibrationService.Load(path);

            Assert.Equal(2, dict.Count);
            Assert.Equal("Пшеница", dict[1111]);
            Assert.Equal("Ячмень", dict[2222]);
            Assert.Equal("Пшеница", CalibrationService.GetDescription(dict, 1111, 1));
            // 4444 is not in the dictionary, so the label is built from table 3 and the checksum.
            Assert.Equal("Таблица 3  (КС:4444)", CalibrationService.GetDescription(dict, 4444, 3));
        }

        [Fact]
        public void Load_MissingFile_GivesEmpty()
        {
            Assert.Empty(CalibrationService.Load(Path.Combine(Path.GetTempPath(), "no-such-TabDescr.ini")));
        }
    }
}
