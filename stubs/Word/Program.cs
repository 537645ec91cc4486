// The example that does Word's part for the DorteTo add-in, on the Word object-model stand-in (not
// Word). It opens the .docx given on its command line (or a new document), loads the add-in as Word
// does, runs a WinForms message loop as Word's UI thread and takes lines on standard input:
//   select START [END]  place the cursor (or a selection) in the main text
//   press CONTROL_ID    press a ribbon control: calls the onAction the ribbon XML names
//   json REQUEST        call ExecuteJson on the add-in's object as an automation client, print the
//                       answer; $SessionId, $NewCitationId and $EditingId stand for the last view's
//   text                print the active document's text with its fields and notes
//   save PATH           save the active document as .docx
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using DorteTo.Word.Host;
using Forms = System.Windows.Forms;

namespace WordStandIn
{
    public static class Program
    {
        static Application word;
        static AddIn addIn;
        static COMAddIn instance;
        static XDocument ribbon;
        static readonly Dictionary<string, string> view = new Dictionary<string, string>();

        [STAThread]
        static void Main(string[] args)
        {
            word = new Application();
            if (args.Length > 0) word.Documents.Open(args[0]); else word.Documents.Add();
            addIn = new AddIn();
            instance = new COMAddIn();
            Array custom = new object[0];
            addIn.OnConnection(word, 1, instance, ref custom); // ext_cm_Startup
            ribbon = XDocument.Parse(addIn.GetCustomUI("Microsoft.Word.Document"));
            Call((string)ribbon.Root.Attribute("onLoad"), new RibbonUI());
            var ui = new Forms.Control();
            IntPtr handle = ui.Handle;
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) ui.Invoke((Action)(() => Run(line.Trim())));
                ui.BeginInvoke((Action)Forms.Application.ExitThread);
            }) { IsBackground = true }.Start();
            Forms.Application.Run();
            addIn.OnBeginShutdown(ref custom);
            addIn.OnDisconnection(0, ref custom); // ext_dm_HostShutdown
        }

        static void Run(string line)
        {
            string command = line.Split(' ')[0], rest = line.Substring(command.Length).Trim();
            try
            {
                if (command == "select")
                {
                    int[] at = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
                    word.ActiveDocument.Range(at[0], at.Length > 1 ? at[1] : at[0]).Select();
                }
                else if (command == "press") Press(rest);
                else if (command == "json")
                {
                    string request = view.Aggregate(rest, (text, value) => text.Replace("$" + value.Key, value.Value));
                    string answer = ((dynamic)instance.Object).ExecuteJson(request);
                    Console.WriteLine(answer);
                    if (Value(answer, "SessionId").Length > 0)
                        foreach (string name in new[] { "SessionId", "NewCitationId", "EditingId" }) view[name] = Value(answer, name);
                }
                else if (command == "text") Console.Write(word.ActiveDocument.Describe());
                else if (command == "save") { word.ActiveDocument.SaveAs2(rest, 12); Console.WriteLine("saved " + word.ActiveDocument.FullName); }
                else if (command.Length > 0) Console.WriteLine("commands: select START [END] | press CONTROL_ID | json REQUEST | text | save PATH");
            }
            catch (Exception error)
            {
                Console.WriteLine("error: " + (error is TargetInvocationException ? error.InnerException : error).Message);
            }
        }

        static string Value(string json, string name) => Regex.Match(json, "\"" + name + "\":\"([^\"]*)\"").Groups[1].Value;

        static object Call(string callback, object argument) => typeof(AddIn).GetMethod(callback).Invoke(addIn, new[] { argument });

        /// <summary>
        /// The add-in's message boxes are modal: the example prints what one says and closes it,
        /// as a user pressing OK would (Mono's message box keeps its text in msgbox_text).
        /// </summary>
        static void Press(string id)
        {
            XElement control = ribbon.Descendants().FirstOrDefault(item => (string)item.Attribute("id") == id && item.Attribute("onAction") != null)
                ?? throw new ArgumentException("The ribbon has no control " + id + ".");
            using (var watch = new Forms.Timer { Interval = 100 })
            {
                watch.Tick += delegate
                {
                    foreach (Forms.Form box in Forms.Application.OpenForms.Cast<Forms.Form>().Where(form => form.GetType().Name == "MessageBoxForm").ToList())
                    {
                        Console.WriteLine("message: " + (box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box) ?? box.Text));
                        box.Close();
                    }
                };
                watch.Start();
                Call((string)control.Attribute("onAction"), new RibbonControl { Id = id });
            }
        }

        /// <summary>Office's IRibbonUI: InvalidateControl makes Word ask the control's getVisible again.</summary>
        public sealed class RibbonUI
        {
            readonly Dictionary<string, bool> visible = new Dictionary<string, bool>();

            public void InvalidateControl(string ControlID)
            {
                string callback = (string)ribbon.Descendants().First(item => (string)item.Attribute("id") == ControlID).Attribute("getVisible");
                if (callback == null) return;
                bool now = (bool)Call(callback, new RibbonControl { Id = ControlID });
                if (visible.TryGetValue(ControlID, out bool before) && before != now) Console.WriteLine("ribbon: " + ControlID + (now ? " shown" : " hidden"));
                visible[ControlID] = now;
            }
        }

        /// <summary>Office's IRibbonControl, passed to the callbacks.</summary>
        public sealed class RibbonControl
        {
            public string Id { get; set; }
        }
    }
}
