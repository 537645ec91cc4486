/*
 * Hosts a Word COM add-in that answers JSON commands arriving through a PipeServer and starts a
 * separate companion executable for each ribbon action. OnConnection builds the
 * DocumentController, a hidden dispatcher Control bound to Word's thread, and a pipe whose handler
 * is ExecuteJson. Requests that arrive off that thread are queued back onto it by Dispatch, so
 * DocumentController is only called from there. Launch passes the pipe name and a session id from
 * a "begin" command to the companion. A 500 ms ribbon timer re-queries the context controls when
 * the selection key changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace DorteTo.Word.Host {
  [ComVisible(true), ProgId("DorteTo.Word.AddIn"), Guid("C49921E1-7F57-4A36-A501-291F03A6E823"), ClassInterface(ClassInterfaceType.AutoDispatch)]
  public sealed class AddIn : IDTExtensibility2, IRibbonExtensibility {
    DocumentController documents;
    /// <summary>
    /// The dispatcher decides which thread counts as Word's thread, through InvokeRequired and
    /// BeginInvoke.
    /// </summary>
    Control dispatcher;
    PipeServer pipe;
    string pipeName;
    Process companion;
    object ribbon;
    Timer selectionTimer;
    string selectionKey = "";

    public AddIn() {
      Trace("Constructed");
    }

    public void OnConnection(object application, int connectMode, object addInInst, ref Array custom) {
      Trace("Connecting");
      try {
        documents = new DocumentController(application);
        dispatcher = new Control();
        // Reading Handle forces the window to be created now, on this thread; without a handle,
        // InvokeRequired reports false and calls would not be marshalled.
        IntPtr handle = dispatcher.Handle;
        // The process id plus a 32-digit "N" GUID gives each connection its own pipe name.
        pipeName = "DorteToWord-" + Process.GetCurrentProcess().Id + "-" + Guid.NewGuid().ToString("N");
        pipe = new PipeServer(pipeName, ExecuteJson);
        ((dynamic)addInInst).Object = this;
        Trace("Connected");
      } catch (Exception error) {
        // After a failure here, documents may stay null, and ExecuteJson then answers every
        // request with the "could not start" error.
        Log("Connect", error);
      }
    }
    /// <summary>
    /// Dispose null-checks and clears each field, so calling it from both disconnection and
    /// shutdown is harmless.
    /// </summary>
    public void OnDisconnection(int removeMode, ref Array custom) { Dispose(); }
    public void OnBeginShutdown(ref Array custom) { Dispose(); }
    public void OnAddInsUpdate(ref Array custom) { }
    public void OnStartupComplete(ref Array custom) { }

    void Dispose() {
      if (selectionTimer != null) { selectionTimer.Stop(); selectionTimer.Dispose(); selectionTimer = null; }
      ribbon = null;
      if (pipe != null) { pipe.Dispose(); pipe = null; }
      if (dispatcher != null) { dispatcher.Dispose(); dispatcher = null; }
    }

    public string GetCustomUI(string ribbonId) {
      using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DorteTo.Ribbon.xml"))
      using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd();
    }
    public void OnCompose(object control) { Launch("compose"); }
    /// <summary>
    /// Any exception yields false, so this visibility callback never throws back into Word.
    /// </summary>
    public bool GetCitationContextVisible(object control) { try { return documents != null && documents.IsCitationSelected(); } catch (Exception) { return false; } }
    public void OnRibbonLoad(object ui) {
      ribbon = ui;
      if (selectionTimer != null) selectionTimer.Dispose();
      // A Windows Forms timer raises Tick on the thread that started it, which keeps the selection
      // reads on Word's thread.
      selectionTimer = new Timer { Interval = 500 };
      selectionTimer.Tick += delegate {
        // Only COMExceptions are swallowed here; any other exception from SelectionKey or the
        // ribbon escapes the Tick handler.
        try {
          string key = documents == null ? "" : documents.SelectionKey();
          // The four controls are invalidated only when the key changes, so an unchanged selection
          // costs one SelectionKey call per tick.
          if (key == selectionKey) return;
          selectionKey = key;
          dynamic bridge = ribbon;
          bridge.InvalidateControl("DorteToEditContext");
          bridge.InvalidateControl("DorteToEditFieldContext");
          bridge.InvalidateControl("DorteToEditFieldCodeContext");
          bridge.InvalidateControl("DorteToEditTableContext");
        } catch (COMException) { }
      };
      selectionTimer.Start();
    }
    public void OnSettings(object control) { Launch("settings"); }
    public void OnReferences(object control) { Launch("references"); }
    public void OnRefresh(object control) { Launch("refresh"); }
    public void OnMove(object control) { Launch("move"); }
    public void OnExport(object control) { Launch("export"); }
    public void OnHelp(object control) { Process.Start(Path.Combine(BaseDirectory, "USER-GUIDE.html")); }
    static string BaseDirectory { get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); } }
    public string HostDirectory { get { return BaseDirectory; } }

    void Launch(string mode) {
      // Invoke runs Launch again synchronously on the dispatcher thread, where this check then
      // passes.
      if (dispatcher != null && dispatcher.InvokeRequired) { dispatcher.Invoke((Action)(() => Launch(mode))); return; }
      string sessionId = null;
      try {
        // Only one companion is allowed per add-in instance while its process is still running.
        if (companion != null && !companion.HasExited) throw new InvalidOperationException("A DorteTo window is already open for this Word instance. Finish or close it before opening another.");
        string path = Path.Combine(BaseDirectory, "DorteTo.Citations.exe");
        if (!File.Exists(path)) throw new FileNotFoundException("The DorteTo companion is missing. Run the installer again.");
        // The session begins before the process starts, because its id is part of the command
        // line.
        sessionId = documents.Handle(new HostRequest { Command = "begin" }, null).Document.SessionId;
        companion = Process.Start(new ProcessStartInfo(path, "--pipe " + pipeName + " --mode " + mode + " --session " + sessionId) { UseShellExecute = false });
      } catch (Exception error) {
        // If "begin" succeeded but the start failed, the session is cancelled so it is not left
        // open.
        if (sessionId != null) documents.Handle(new HostRequest { Command = "cancel", SessionId = sessionId }, null);
        MessageBox.Show(error.Message, "DorteTo", MessageBoxButtons.OK, MessageBoxIcon.Information);
        Log("Launch", error);
      }
    }

    /// <summary>
    /// A pipe call first lands here off the UI thread, goes through Dispatch, and re-enters here on
    /// the dispatcher thread to do the work.
    /// </summary>
    public string ExecuteJson(string request) {
      try {
        if (dispatcher != null && dispatcher.InvokeRequired) return Dispatch(request);
        if (documents == null) throw new InvalidOperationException("The Word integration could not start. Repair the add-in installation.");
        // Requests are rejected above 24,000,000 characters.
        if (string.IsNullOrEmpty(request) || request.Length > 24000000) throw new InvalidOperationException("Invalid request size.");
        HostRequest value = FieldCodec.Json().Deserialize<HostRequest>(request);
        string digest;
        // The digest is the Base64 SHA-256 of the exact request text, 44 characters, and it is
        // handed to Handle with the parsed request.
        using (SHA256 hash = SHA256.Create()) digest = Convert.ToBase64String(hash.ComputeHash(Encoding.UTF8.GetBytes(request)));
        return FieldCodec.Json().Serialize(documents.Handle(value, digest));
      } catch (Exception error) {
        Log("Command", error);
        return FieldCodec.Json().Serialize(new HostResponse { Ok = false, Error = error.Message });
      }
    }
    string Dispatch(string request) {
      TaskCompletionSource<string> response = new TaskCompletionSource<string>();
      // state is 0 while queued, 1 once the UI thread starts the work, and 2 once the waiter gives
      // up; whichever CompareExchange moves it off 0 first decides the outcome.
      int state = 0;
      if (dispatcher == null || dispatcher.IsDisposed) throw new InvalidOperationException("Word is closing.");
      dispatcher.BeginInvoke((Action)delegate {
        if (Interlocked.CompareExchange(ref state, 1, 0) != 0) return;
        response.TrySetResult(ExecuteJson(request));
      });
      if (!response.Task.Wait(60000)) {
        // Still 0 after 60000 ms means the work never started; setting 2 makes the queued delegate
        // return without running.
        if (Interlocked.CompareExchange(ref state, 2, 0) == 0) throw new TimeoutException("Word is busy. The queued operation was cancelled. Close any open Word dialog, then retry.");
        // Otherwise the work is already running on the UI thread and may still finish after this
        // timeout.
        throw new TimeoutException("Word is still finishing the operation. Check the document before retrying; a repeated commit uses the same transaction.");
      }
      return response.Task.Result;
    }
    internal static void Log(string operation, Exception error) {
      try {
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorteTo", "Word", "logs");
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, "host.log");
        // When the file is over 1,000,000 bytes it is emptied before the new entry is appended.
        if (File.Exists(path) && new FileInfo(path).Length > 1000000) File.WriteAllText(path, "");
        // Only the operation, exception type, HRESULT as eight hex digits and stack trace are
        // written, not the message.
        File.AppendAllText(path, DateTimeOffset.UtcNow.ToString("O") + " " + operation + " " + error.GetType().Name + " HRESULT=" + error.HResult.ToString("X8") + Environment.NewLine + error.StackTrace + Environment.NewLine);
      } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    internal static void TraceFingerprintParts(IEnumerable<string> names) {
      try {
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorteTo", "Word", "logs");
        Directory.CreateDirectory(directory);
        File.AppendAllText(Path.Combine(directory, "host.log"), DateTimeOffset.UtcNow.ToString("O") + " Fingerprint changed parts: " + string.Join(", ", names) + Environment.NewLine);
      } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    static void Trace(string operation) {
      try {
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorteTo", "Word", "logs");
        Directory.CreateDirectory(directory);
        // Lifecycle events go to a separate file, tagged with the host process name.
        File.AppendAllText(Path.Combine(directory, "lifecycle.log"), DateTimeOffset.UtcNow.ToString("O") + " " + Process.GetCurrentProcess().ProcessName + " " + operation + Environment.NewLine);
      } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
  }

  internal sealed class ManagedField { internal dynamic Field; internal Citation Citation; internal int Position; internal int Story; }
}
