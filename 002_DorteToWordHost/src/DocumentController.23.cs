using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.XPath;

namespace DorteTo.Word.Host
{
    internal sealed partial class DocumentController
    {
    }
}
