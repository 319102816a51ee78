/*
 * Gives SharpZipLib a stream to read entry data from. The constructor parses the XML file at Path,
 * writes it back out as UTF-8 bytes into a memory stream, and passes that stream to SetStream.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip;


namespace LANTEBEX.RibbonEditor
{
    /// <summary>
    /// Lets SharpZipLib read entry data from a stream: the file's XML, until SetStream gives another.
    /// </summary>
    public class CustomStaticDataSource : IStaticDataSource 
    {
        private Stream _stream;

        public CustomStaticDataSource(String  Path) 
        {
            byte[] arr = Encoding.UTF8.GetBytes(XDocument.Load(Path).ToString());
            Stream w = new MemoryStream();
            w.Write(arr, 0, arr.Length);
            SetStream(w);
        }       
        
        public Stream GetSource() 
        {
            return _stream;
        }

        public void SetStream(Stream inputStream) 
        {
            _stream = inputStream;
            // Writing leaves the position at the end, so rewinding here lets readers of GetSource
            // start at byte zero.
            _stream.Position = 0;
        }
    }
}
