/*
 * Checks that the command table copied beside the test assembly agrees with the code. The
 * StartScreen and autoload GuidSymbols must equal PackageGuids. The IDSymbols under StartScreen
 * must equal the PackageIds constants one for one. Every class carrying a CommandAttribute must
 * handle an id that a Button or Menu element declares.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Community.VisualStudio.Toolkit;
using Xunit;

namespace StartScreen.Tests
{
    public class CommandTableTests
    {
        [Fact]
        public void Symbols_EqualPackageIdsAndGuidsAndCoverEveryCommandClass()
        {
            XNamespace ns = "http://schemas.microsoft.com/VisualStudio/2005-10-18/CommandTable";
            var table = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StartScreen.vsct"));
            // ToDictionary throws on two GuidSymbols with the same name, so a duplicate symbol
            // fails the test here.
            var guids = table.Descendants(ns + "GuidSymbol").ToDictionary(symbol => (string)symbol.Attribute("name"));
            Assert.Equal(PackageGuids.StartScreen, Guid.Parse((string)guids["StartScreen"].Attribute("value")));
            Assert.Equal(PackageGuids.autoload, Guid.Parse((string)guids["autoload"].Attribute("value")));

            // IDSymbol values are hex text; Convert.ToInt32 with base 16 accepts a 0x prefix, so
            // "0x0100" becomes 256.
            var symbols = guids["StartScreen"].Elements(ns + "IDSymbol")
                .ToDictionary(symbol => (string)symbol.Attribute("name"), symbol => Convert.ToInt32((string)symbol.Attribute("value"), 16));
            var constants = typeof(PackageIds).GetFields(BindingFlags.Public | BindingFlags.Static)
                .ToDictionary(field => field.Name, field => (int)field.GetRawConstantValue());
            // Both sides are sorted by name, so order in the file does not matter, but an extra or
            // differing name or value on either side fails.
            Assert.Equal(constants.OrderBy(pair => pair.Key), symbols.OrderBy(pair => pair.Key));

            // A Button or Menu id that is not an IDSymbol of the StartScreen GUID throws
            // KeyNotFoundException from the lookup.
            var declared = table.Descendants().Where(element => element.Name.LocalName == "Button" || element.Name.LocalName == "Menu")
                .Select(element => symbols[(string)element.Attribute("id")]).ToList();
            Type[] types;
            // Types that fail to load are dropped instead of failing the scan; only the loaded
            // ones are searched for CommandAttribute.
            try { types = typeof(PackageIds).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(type => type != null).ToArray(); }
            var handled = types.Select(type => type.GetCustomAttribute<CommandAttribute>()).Where(attribute => attribute != null).Select(attribute => attribute.Id).ToList();
            Assert.Contains(PackageIds.ShowStartScreenCommand, handled);
            Assert.All(handled, id => Assert.Contains(id, declared));
        }
    }
}
