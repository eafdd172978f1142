using System.Runtime.CompilerServices;
using System.Text;

namespace QuavaRix.Tests
{
    internal static class ModuleInit
    {
        // net48 decodes Windows-1251 (CalibrationService's TabDescr.ini) by itself; .NET 10 only
        // once the code-page provider is registered.
        [ModuleInitializer]
        internal static void RegisterCodePages() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }
}
