/*
 * Checks IniFile's parsing rules on small temporary files: names match without regard to case, ';'
 * and '#' lines are comments, a repeated section merges with later values winning, and typed
 * getters return their default when a value does not parse.
 */
using System.IO;
using QuavaRix.Services;
using Xunit;

namespace QuavaRix.Tests
{
    public class IniFileTests
    {
        private static string _Write(string text)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void Read_IgnoresCaseAndComments_AndMergesRepeatedSections()
        {
            string path = _Write("top=1\n; Theme=light\n# Theme=light\n[General]\nTheme=dark\nNMinutes=10\n" +
                                 "[abc\nnoequals\n=empty\n[general]\nNMinutes=20\n");
            var ini = IniFile.Read(path);

            // A key before any section is filed under the empty section name.
            Assert.Equal("1", IniFile.Get(ini, "", "top"));
            Assert.Equal("dark", IniFile.Get(ini, "GENERAL", "theme"));
            // 20, not 10: the second [general] block overrides the first despite its different
            // case.
            Assert.Equal(20, IniFile.GetInt(ini, "General", "NMinutes", 30));
            // "[abc" has no closing bracket, so it is a key line without '=' and is skipped.
            Assert.False(ini.ContainsKey("abc"));
            Assert.Equal("def", IniFile.Get(ini, "General", "Missing", "def"));
            // A missing file reads as an empty dictionary.
            Assert.Empty(IniFile.Read(path + ".none"));
        }

        [Fact]
        public void TypedGetters_AcceptCommaDecimals_AndOnlyTrueFalseBooleans()
        {
            var ini = IniFile.Read(_Write("[G]\nComma=1,5\nDot=2.25\nThousands=1,234.5\nYes=yes\nOne=1\nT=TRUE\nF=false\nN=x\n"));

            // A lone comma counts as decimal separator, but 1,234.5 mixes both marks and falls
            // back to the default -1.
            Assert.Equal(1.5, IniFile.GetDouble(ini, "G", "Comma", 0));
            Assert.Equal(2.25, IniFile.GetDouble(ini, "G", "Dot", 0));
            Assert.Equal(-1, IniFile.GetDouble(ini, "G", "Thousands", -1));
            // Only true and false in any case are read; yes and 1 leave the given default in
            // place.
            Assert.True(IniFile.GetBool(ini, "G", "Yes", true));
            Assert.False(IniFile.GetBool(ini, "G", "One", false));
            Assert.True(IniFile.GetBool(ini, "G", "T", false));
            Assert.False(IniFile.GetBool(ini, "G", "F", true));
            Assert.Equal(7, IniFile.GetInt(ini, "G", "N", 7));
        }
    }
}
