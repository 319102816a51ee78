/*
 * Checks that CustomStaticDataSource, added to a SharpZipLib archive, stores the file as text
 * equal to the XML re-serialized by XDocument. It then reads the archive back from the same memory
 * stream.
 */
using System;
using System.IO;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace LANTEBEX.RibbonEditor.Tests
{
    public class CustomStaticDataSourceTests
    {
        [Fact]
        public void ZipFileAdd_StoresTheFilesXml()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ribbon.xml");
            MemoryStream mem = new MemoryStream();
            using (ZipFile zip = ZipFile.Create(mem))
            {
                // This keeps mem open after the first ZipFile is disposed, so the second one can
                // read the committed archive.
                zip.IsStreamOwner = false;
                zip.BeginUpdate();
                zip.Add(new CustomStaticDataSource(path), "ribbon.xml");
                zip.CommitUpdate();
            }
            using (ZipFile zip = new ZipFile(mem))
                Assert.Equal(XDocument.Load(path).ToString(), new StreamReader(zip.GetInputStream(zip.GetEntry("ribbon.xml"))).ReadToEnd());
        }
    }
}
