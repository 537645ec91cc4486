/*
 * Parses the ribbon XML that a Host's add-in returns for the Word document ribbon and collects
 * each distinct onLoad, onAction and getVisible callback name. Reflection then checks that AddIn
 * exposes a matching public instance method that takes a single object parameter and returns bool
 * for getVisible, void otherwise. The ribbon must also name GetCitationContextVisible as the
 * visibility callback of exactly four elements.
 */
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using DorteTo.Word.Host;
using Xunit;

namespace DorteTo.Word.Host.Tests
{
    public class RibbonTests
    {
        [Fact]
        public void EveryCallbackTheRibbonNamesIsAPublicMethodWithWordsParameters()
        {
            XDocument ribbon;
            // The using statement covers only this assignment, so the host is disposed once the
            // XML has been parsed.
            using (var host = new Host()) ribbon = XDocument.Parse(host.AddIn.GetCustomUI("Microsoft.Word.Document"));
            var callbacks = ribbon.Descendants().SelectMany(element => element.Attributes())
                .Where(attribute => attribute.Name.LocalName == "onLoad" || attribute.Name.LocalName == "onAction" || attribute.Name.LocalName == "getVisible")
                .Select(attribute => new { Kind = attribute.Name.LocalName, Name = attribute.Value }).Distinct().ToList();
            Assert.Contains(callbacks, callback => callback.Kind == "getVisible" && callback.Name == "GetCitationContextVisible");
            Assert.Equal(4, ribbon.Descendants().Count(element => (string)element.Attribute("getVisible") == "GetCitationContextVisible"));
            foreach (var callback in callbacks)
            {
                MethodInfo method = typeof(AddIn).GetMethod(callback.Name, BindingFlags.Public | BindingFlags.Instance);
                Assert.True(method != null, callback.Name);
                Assert.Equal(new[] { typeof(object) }, method.GetParameters().Select(parameter => parameter.ParameterType));
                Assert.Equal(callback.Kind == "getVisible" ? typeof(bool) : typeof(void), method.ReturnType);
            }
        }
    }
}
