/*
 * Holds the add-in's host-side plumbing. FlatOpc turns the Flat OPC XML that Word gives into a
 * zipped package on disk, one entry per pkg:part plus a [Content_Types].xml built from the parts'
 * content types. PipeServer serves one client at a time on a background thread over a named pipe
 * whose access list grants only the current Windows user: it reads a 4-byte length and that many
 * UTF-8 bytes, hands the text to the handler, writes the reply framed the same way, then opens a
 * fresh pipe. The two interfaces declare Office's COM contracts for an add-in and its ribbon.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace DorteTo.Word.Host
{
    internal static class FlatOpc
    {
        private const string PackageNamespace = "http://schemas.microsoft.com/office/2006/xmlPackage";
        private const string TypesNamespace = "http://schemas.openxmlformats.org/package/2006/content-types";

        /// <summary>
        /// Each part's name minus its leading slash becomes the entry path, so /word/document.xml
        /// becomes word/document.xml, and its pkg:contentType goes into an Override for that name.
        /// </summary>
        internal static void WritePackage(string flatXml, string filename)
        {
            XmlDocument xml = new XmlDocument { XmlResolver = null };
            xml.LoadXml(flatXml);
            XmlNamespaceManager namespaces = new XmlNamespaceManager(xml.NameTable);
            namespaces.AddNamespace("pkg", PackageNamespace);
            // CreateNew throws when the file already exists, so an existing file is never
            // replaced.
            using (FileStream output = new FileStream(filename, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (ZipArchive archive = new ZipArchive(output, ZipArchiveMode.Create))
            {
                XmlDocument types = new XmlDocument { XmlResolver = null };
                XmlElement root = types.CreateElement("Types", TypesNamespace);
                types.AppendChild(root);
                foreach (XmlElement part in xml.SelectNodes("/pkg:package/pkg:part", namespaces))
                {
                    string name = part.GetAttribute("name", PackageNamespace);
                    // Any other name, such as /../a.xml or /word\a.xml, throws and ends the whole
                    // write.
                    if (!name.StartsWith("/", StringComparison.Ordinal) || name.Contains("..") || name.Contains("\\"))
                    {
                        throw new InvalidOperationException("Word returned an invalid package part.");
                    }
                    ZipArchiveEntry entry = archive.CreateEntry(name.Substring(1), CompressionLevel.Optimal);
                    using (Stream stream = entry.Open())
                    {
                        // Binary parts arrive Base64-encoded in pkg:binaryData; otherwise the
                        // child nodes under pkg:xmlData are copied as they are.
                        XmlNode binary = part.SelectSingleNode("pkg:binaryData", namespaces);
                        if (binary != null)
                        {
                            byte[] bytes = Convert.FromBase64String(binary.InnerText);
                            stream.Write(bytes, 0, bytes.Length);
                        }
                        else
                        {
                            XmlNode content = part.SelectSingleNode("pkg:xmlData", namespaces);
                            // CloseOutput false leaves the entry stream to the enclosing using;
                            // disposing the writer first flushes its buffered output into the
                            // entry.
                            using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings {
                                Encoding = new UTF8Encoding(false), CloseOutput = false
                            })) foreach (XmlNode child in content.ChildNodes) child.WriteTo(writer);
                        }
                    }
                    // Every part, relationship parts included, gets its own Override, so no
                    // Default entries by extension are needed.
                    XmlElement typeOverride = types.CreateElement("Override", TypesNamespace);
                    typeOverride.SetAttribute("PartName", name);
                    typeOverride.SetAttribute("ContentType", part.GetAttribute("contentType", PackageNamespace));
                    root.AppendChild(typeOverride);
                }
                // Written after the loop, once every part has its Override; the content types part
                // does not list itself.
                using (Stream stream = archive.CreateEntry("[Content_Types].xml").Open()) types.Save(stream);
            }
        }
    }

    internal sealed class PipeServer : IDisposable
    {
        private readonly string name;
        /// <summary>
        /// Takes the request text and returns the reply text; it runs on the pipe thread, one
        /// request at a time.
        /// </summary>
        private readonly Func<string, string> handler;
        private volatile bool disposed;
        /// <summary>
        /// The pipe now waiting or serving, kept so Dispose can close it and free a thread blocked
        /// in WaitForConnection or Read.
        /// </summary>
        private NamedPipeServerStream active;

        internal PipeServer(string name, Func<string, string> handler)
        {
            this.name = name; this.handler = handler;
            new Thread(Run) { IsBackground = true, Name = "DorteTo Word IPC" }.Start();
        }

        private void Run()
        {
            while (!disposed)
            {
                try
                {
                    System.IO.Pipes.PipeSecurity security = new System.IO.Pipes.PipeSecurity();
                    // Inherited rules are dropped and none are kept, so the one rule added below
                    // is the whole access list.
                    security.SetAccessRuleProtection(true, false);
                    security.AddAccessRule(new System.IO.Pipes.PipeAccessRule(
                        System.Security.Principal.WindowsIdentity.GetCurrent().User,
                        System.IO.Pipes.PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                    // At most one server instance of this name exists; after each connection the
                    // using disposes the pipe and the loop builds a new one.
                    using (NamedPipeServerStream pipe = new NamedPipeServerStream(
                        name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous, 65536, 65536, security))
                    {
                        active = pipe;
                        pipe.WaitForConnection();
                        // Each connection gets 90 seconds: the timer then disposes the pipe, so a
                        // pending Read, Write or Flush throws, the catch logs it and the loop
                        // opens a new pipe.
                        using (System.Threading.Timer deadline = new System.Threading.Timer(_ => { try { pipe.Dispose(); } catch (ObjectDisposedException) { } }, null,
                            TimeSpan.FromSeconds(90), Timeout.InfiniteTimeSpan))
                        {
                            byte[] lengthBytes = Read(pipe, 4);
                            int length = BitConverter.ToInt32(lengthBytes, 0);
                            // Checked before any buffer is allocated; a prefix of 0, -1 or
                            // 24,000,001 is refused.
                            if (length < 1 || length > 24000000) throw new InvalidDataException("Invalid request size.");
                            string request = Encoding.UTF8.GetString(Read(pipe, length));
                            string response = handler(request);
                            byte[] bytes = Encoding.UTF8.GetBytes(response);
                            byte[] outgoingLength = BitConverter.GetBytes(bytes.Length);
                            pipe.Write(outgoingLength, 0, outgoingLength.Length);
                            pipe.Write(bytes, 0, bytes.Length);
                            pipe.Flush();
                        }
                    }
                }
                catch (Exception error)
                {
                    // After Dispose the failure from the closed pipe ends the loop silently;
                    // otherwise it is logged and the 250 ms pause keeps a repeating failure from
                    // spinning.
                    if (!disposed) { AddIn.Log("IPC", error); Thread.Sleep(250); }
                }
            }
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until length bytes are in;
        /// a read of 0 means the client closed early.
        /// </summary>
        private static byte[] Read(Stream stream, int length)
        {
            byte[] buffer = new byte[length];
            int offset = 0;
            while (offset < length)
            {
                int count = stream.Read(buffer, offset, length - offset);
                if (count == 0) throw new EndOfStreamException();
                offset += count;
            }
            return buffer;
        }

        /// <summary>
        /// The flag is set before the pipe is closed so the loop takes the resulting exception as
        /// shutdown, not as an error.
        /// </summary>
        public void Dispose() { disposed = true; if (active != null) active.Dispose(); }
    }

    /// <summary>
    /// Managed declaration of Office's COM add-in interface; the GUID and DispIds must match the
    /// registered interface for Office's calls to reach these methods.
    /// </summary>
    [ComImport, ComVisible(true), Guid("B65AD801-ABAF-11D0-BB8B-00A0C90F2744"),
     InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDTExtensibility2
    {
        [DispId(1)] void OnConnection([MarshalAs(UnmanagedType.IDispatch)] object application, int connectMode, [MarshalAs(UnmanagedType.IDispatch)] object addInInst, [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);
        [DispId(2)] void OnDisconnection(int removeMode, [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);
        [DispId(3)] void OnAddInsUpdate([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);
        [DispId(4)] void OnStartupComplete([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);
        [DispId(5)] void OnBeginShutdown([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);
    }

    [ComImport, ComVisible(true), Guid("000C0396-0000-0000-C000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IRibbonExtensibility
    {
        /// <summary>
        /// Office calls this with the ribbon's id and takes the returned string as the customUI
        /// XML.
        /// </summary>
        [DispId(1)][return: MarshalAs(UnmanagedType.BStr)] string GetCustomUI([MarshalAs(UnmanagedType.BStr)] string ribbonId);
    }
}
