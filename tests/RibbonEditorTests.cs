using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip;
using LANTEBEX.RibbonEditor.CRMService;
using LANTEBEX.RibbonEditor.Examples;
using LANTEBEX.RibbonEditor.Stubs;
using Xunit;

namespace LANTEBEX.RibbonEditor.Tests
{
    /// <summary>
    /// Runs the jobs through RibbonEditor, as the example joins it, against the CRM stand-in on loopback.
    /// </summary>
    public class RibbonEditorTests : IDisposable
    {
        readonly CrmStandIn crm = new CrmStandIn();
        readonly ServiceHost host;
        readonly Uri url;
        readonly XElement ribbon = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ribbon.xml"));

        public RibbonEditorTests()
        {
            // Port 0 makes the OS pick a free port. The listener is stopped so that the
            // ServiceHost can bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            url = new Uri("http://localhost:" + ((IPEndPoint)free.LocalEndpoint).Port + "/contoso");
            free.Stop();
            host = CrmStandIn.Start(url.ToString(), crm);
        }

        public void Dispose()
        {
            host.Close();
        }

        // Imports the sample ribbon and returns solution.xml and customizations.xml of the SolutionZip that Response got.
        XDocument[] Import(string[] entityNames, string[] logicalNames, bool[] mainGrid, bool[] subGrid, bool newCRM)
        {
            // This stays null if RibbonEditor never raises a completion, and then the Result read
            // below throws.
            ExecuteCompletedEventArgs response = null;
            new UiThread().Run(() => new RibbonEditor().Import("Ribbons", entityNames, logicalNames,
                ribbon.Elements("CustomAction").ToArray(), ribbon.Elements("CommandDefinition").ToArray(),
                ribbon.Elements("EnableRule").ToArray(), ribbon.Elements("DisplayRule").ToArray(),
                mainGrid, subGrid, (sender, e) => response = e, url, newCRM));
            // Result rethrows a failed import's error, so a failure surfaces here as an exception
            // and not as a missing package.
            byte[] package = (byte[])response.Result.Results.Single(r => r.Key == "SolutionZip").Value;
            using (ZipFile zip = new ZipFile(new MemoryStream(package)))
                return new[] { "solution.xml", "customizations.xml" }.Select(name => XDocument.Load(zip.GetInputStream(zip.GetEntry(name)))).ToArray();
        }

        static string RibbonOf(XDocument customizations, string entityName)
        {
            // Single throws unless exactly one Entity has this name, so every call also asserts
            // that an entity is not split across two elements.
            XElement diff = customizations.Descendants("Entity").Single(e => (string)e.Element("Name") == entityName).Element("RibbonDiffXml");
            XElement rules = diff.Element("RuleDefinitions");
            // This gives, for example, "contact.Lantebex.Hello.CustomAction commands:1 display:1
            // enable:1": the ids of the CustomActions, then the counts of command definitions,
            // display rules and enable rules.
            return string.Join(" ", diff.Descendants("CustomAction").Select(a => (string)a.Attribute("Id")))
                + " commands:" + diff.Element("CommandDefinitions").Elements().Count()
                + " display:" + rules.Element("DisplayRules").Elements().Count()
                + " enable:" + rules.Element("EnableRules").Elements().Count();
        }

        [Fact]
        public void Import_PacksEachEntityAndCheckedGrid_SkippingNullNames()
        {
            // The null display name goes with "lead", which must then be left out. Account has
            // both grids checked and so gets two actions, while contact has only the main grid and
            // gets one.
            XDocument[] package = Import(new[] { "account", null, "contact" }, new[] { "account", "lead", "contact" },
                new[] { true, true, true }, new[] { true, true, false }, false);

            XElement manifest = package[0].Root.Element("SolutionManifest");
            Assert.Equal("Ribbons", (string)manifest.Element("UniqueName"));
            // The root components are expected in reverse input order, contact before account.
            Assert.Equal(new[] { "contact", "account" }, manifest.Descendants("RootComponent").Select(c => (string)c.Attribute("schemaName")));
            Assert.NotNull(package[0].Root.Attribute("minimumversion"));
            Assert.Equal(2, package[1].Descendants("Entity").Count());
            Assert.Equal("account.Lantebex.Hello.CustomAction account.Lantebex.Hello.CustomAction commands:2 display:2 enable:2", RibbonOf(package[1], "account"));
            Assert.Equal("contact.Lantebex.Hello.CustomAction commands:1 display:1 enable:1", RibbonOf(package[1], "contact"));
            // Only the imported solution is held afterward.
            Assert.Equal(new[] { "Ribbons" }, crm.Solutions.Keys);
        }

        [Fact]
        public void Import_OfAnEntityNamedAgain_AddsToItsOwnRibbon()
        {
            // Account is named twice with only main grids checked. Both actions must merge into
            // one account Entity, or RibbonOf's Single would throw.
            XDocument[] package = Import(new[] { "account", "contact", "account" }, new[] { "account", "contact", "account" },
                new[] { true, true, true }, new[] { false, false, false }, false);

            Assert.Equal("account.Lantebex.Hello.CustomAction account.Lantebex.Hello.CustomAction commands:2 display:2 enable:2", RibbonOf(package[1], "account"));
            Assert.Equal("contact.Lantebex.Hello.CustomAction commands:1 display:1 enable:1", RibbonOf(package[1], "contact"));
        }

        [Fact]
        public void Import_OverAnExistingSolution_DeletesItFirst()
        {
            Guid existing = Guid.NewGuid();
            crm.Solutions["Ribbons"] = existing;

            Import(new[] { "account" }, new[] { "account" }, new[] { true }, new[] { false }, false);

            Assert.Equal(new[] { "Ribbons" }, crm.Solutions.Keys);
            Assert.NotEqual(existing, crm.Solutions["Ribbons"]);
        }

        [Fact]
        public void Import_ForNewCrm_MarksThePackageVersion()
        {
            XElement root = Import(new[] { "account" }, new[] { "account" }, new[] { true }, new[] { false }, true)[0].Root;

            Assert.Equal("6.1.0001.1847", (string)root.Attribute("version"));
            Assert.Equal("6.1", (string)root.Attribute("SolutionPackageVersion"));
            Assert.Null(root.Attribute("minimumversion"));
        }

        [Fact]
        public void Delete_RemovesTheNamedSolution_AndAnswersAlsoWhenNoneHasTheName()
        {
            crm.Solutions["Ribbons"] = Guid.NewGuid();
            crm.Solutions["Other"] = Guid.NewGuid();
            int answers = 0;

            // A name that matches no solution still gets exactly one answer with no error, which
            // is counted here.
            new UiThread().Run(() => new RibbonEditor().getExistingSolutionToDelete("Ribbons", url, (sender, e) => { Assert.Null(e.Error); answers++; }));
            new UiThread().Run(() => new RibbonEditor().getExistingSolutionToDelete("Missing", url, (sender, e) => { Assert.Null(e.Error); answers++; }));

            Assert.Equal(2, answers);
            Assert.Equal(new[] { "Other" }, crm.Solutions.Keys);
        }

        [Fact]
        public void ImportAndDelete_WhenTheLookupFails_AnswerWithTheError()
        {
            // A rooted path replaces /contoso, so the request goes to the same port but at a path
            // where no endpoint is registered, and the lookup call fails.
            Uri otherOrganization = new Uri(url, "/fabrikam");
            Exception importError = null, deleteError = null;

            new UiThread().Run(() => new RibbonEditor().Import("Ribbons", new[] { "account" }, new[] { "account" }, new XElement[0], new XElement[0],
                new XElement[0], new XElement[0], new[] { true }, new[] { false }, (sender, e) => importError = e.Error, otherOrganization, false));
            new UiThread().Run(() => new RibbonEditor().getExistingSolutionToDelete("Ribbons", otherOrganization, (sender, e) => deleteError = e.Error));

            Assert.NotNull(importError);
            Assert.NotNull(deleteError);
        }
    }
}
