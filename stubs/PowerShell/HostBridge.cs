// Stand-in for Windows PowerShell's System.Management.Automation: serves the helper program's calls
// to the host ("host", "ui", "raw") on the PSHost the caller gave to RunspaceFactory.CreateRunspace.
// Without a host, output is dropped and prompts fail, as with PowerShell's default host.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation.Host;
using System.Runtime.InteropServices;
using System.Security;

namespace System.Management.Automation
{
    internal static class HostBridge
    {
        static List<object> L(params object[] items) => items.ToList();
        static int I(object o) => (int)(long)o;
        static Coordinates C(object o) { var l = (List<object>)o; return new Coordinates(I(l[0]), I(l[1])); }
        static Size S(object o) { var l = (List<object>)o; return new Size(I(l[0]), I(l[1])); }
        static Rectangle R(object o) { var l = (List<object>)o; return new Rectangle(I(l[0]), I(l[1]), I(l[2]), I(l[3])); }
        static BufferCell Cell(object o)
        {
            var l = (List<object>)o;
            return new BufferCell(((string)l[0])[0], (ConsoleColor)I(l[1]), (ConsoleColor)I(l[2]), (BufferCellType)I(l[3]));
        }
        static List<object> Cell(BufferCell c) => L(c.Character.ToString(), (int)c.ForegroundColor, (int)c.BackgroundColor, (int)c.BufferCellType);

        internal static object Serve(PSHost host, Dictionary<string, object> m)
        {
            string call = (string)m["call"], name = (string)m["m"];
            if (call == "host") return Host(host, name, m);
            var ui = host?.UI;
            if (call == "ui") return ui == null ? NoHost(name) : Ui(ui, name, (List<object>)m["a"]);
            var raw = ui?.RawUI;
            return raw == null ? NoRawUI(name, m) : Raw(raw, name, m);
        }

        static object NoHost(string name)
        {
            if (name.StartsWith("Write")) return null;
            throw new PromptingException("The host does not support user interaction.");
        }

        static object NoRawUI(string name, Dictionary<string, object> m)
        {
            if (name != "get") return null;
            switch ((string)m["p"])
            {
                case "ForegroundColor": return (int)ConsoleColor.Gray;
                case "BackgroundColor": return (int)ConsoleColor.Black;
                case "KeyAvailable": return false;
                case "WindowTitle": return "";
                case "CursorSize": return 25;
                case "CursorPosition":
                case "WindowPosition": return L(0, 0);
                default: return L(120, 50);
            }
        }

        static object Host(PSHost host, string name, Dictionary<string, object> m)
        {
            if (host == null) return null;
            switch (name)
            {
                case "EnterNestedPrompt": host.EnterNestedPrompt(); break;
                case "ExitNestedPrompt": host.ExitNestedPrompt(); break;
                case "NotifyBeginApplication": host.NotifyBeginApplication(); break;
                case "NotifyEndApplication": host.NotifyEndApplication(); break;
                case "SetShouldExit": host.SetShouldExit(I(m["a"])); break;
            }
            return null;
        }

        static object Ui(PSHostUserInterface ui, string name, List<object> a)
        {
            switch (name)
            {
                case "Write": ui.Write((string)a[0]); break;
                case "WriteColor": ui.Write((ConsoleColor)I(a[0]), (ConsoleColor)I(a[1]), (string)a[2]); break;
                case "WriteLine0": ui.WriteLine(); break;
                case "WriteLine": ui.WriteLine((string)a[0]); break;
                case "WriteLineColor": ui.WriteLine((ConsoleColor)I(a[0]), (ConsoleColor)I(a[1]), (string)a[2]); break;
                case "WriteErrorLine": ui.WriteErrorLine((string)a[0]); break;
                case "WriteDebugLine": ui.WriteDebugLine((string)a[0]); break;
                case "WriteVerboseLine": ui.WriteVerboseLine((string)a[0]); break;
                case "WriteWarningLine": ui.WriteWarningLine((string)a[0]); break;
                case "WriteProgress":
                    var r = (Dictionary<string, object>)a[1];
                    ui.WriteProgress((long)a[0], new ProgressRecord(I(r["id"]), (string)r["activity"], (string)r["status"])
                    {
                        ParentActivityId = I(r["parent"]), CurrentOperation = (string)r["op"], PercentComplete = I(r["pct"]),
                        SecondsRemaining = I(r["secs"]), RecordType = (ProgressRecordType)I(r["type"])
                    });
                    break;
                case "ReadLine": return ui.ReadLine();
                case "ReadLineAsSecureString": return Plain(ui.ReadLineAsSecureString());
                case "Prompt":
                    var fields = new Collection<FieldDescription>();
                    foreach (Dictionary<string, object> f in (List<object>)a[2])
                    {
                        var d = new FieldDescription((string)f["name"])
                        {
                            Label = (string)f["label"], HelpMessage = (string)f["help"], IsMandatory = (bool)f["mandatory"],
                            DefaultValue = Wire.ToPSObject(f["default"])
                        };
                        d.SetParameterTypeName((string)f["type"]);
                        fields.Add(d);
                    }
                    var answers = ui.Prompt((string)a[0], (string)a[1], fields);
                    if (answers == null) return null;
                    var result = new Dictionary<string, object>();
                    foreach (var kv in answers) result[kv.Key] = kv.Value == null ? null : Wire.FromValue(kv.Value.BaseObject);
                    return result;
                case "PromptForChoice":
                    var choices = new Collection<ChoiceDescription>();
                    foreach (List<object> c in (List<object>)a[2]) choices.Add(new ChoiceDescription((string)c[0], (string)c[1]));
                    return ui.PromptForChoice((string)a[0], (string)a[1], choices, I(a[3]));
                case "PromptForCredential":
                    var cred = ui.PromptForCredential((string)a[0], (string)a[1], (string)a[2], (string)a[3], (PSCredentialTypes)I(a[4]), (PSCredentialUIOptions)I(a[5]));
                    return cred == null ? null : L(cred.UserName, Plain(cred.Password));
            }
            return null;
        }

        static string Plain(SecureString s)
        {
            if (s == null) return null;
            IntPtr p = Marshal.SecureStringToGlobalAllocUnicode(s);
            try { return Marshal.PtrToStringUni(p); }
            finally { Marshal.ZeroFreeGlobalAllocUnicode(p); }
        }

        static object Raw(PSHostRawUserInterface raw, string name, Dictionary<string, object> m)
        {
            switch (name)
            {
                case "get":
                    switch ((string)m["p"])
                    {
                        case "ForegroundColor": return (int)raw.ForegroundColor;
                        case "BackgroundColor": return (int)raw.BackgroundColor;
                        case "CursorPosition": return L(raw.CursorPosition.X, raw.CursorPosition.Y);
                        case "WindowPosition": return L(raw.WindowPosition.X, raw.WindowPosition.Y);
                        case "CursorSize": return raw.CursorSize;
                        case "BufferSize": return L(raw.BufferSize.Width, raw.BufferSize.Height);
                        case "WindowSize": return L(raw.WindowSize.Width, raw.WindowSize.Height);
                        case "MaxWindowSize": return L(raw.MaxWindowSize.Width, raw.MaxWindowSize.Height);
                        case "MaxPhysicalWindowSize": return L(raw.MaxPhysicalWindowSize.Width, raw.MaxPhysicalWindowSize.Height);
                        case "KeyAvailable": return raw.KeyAvailable;
                        case "WindowTitle": return raw.WindowTitle;
                    }
                    return null;
                case "set":
                    object v = m["v"];
                    switch ((string)m["p"])
                    {
                        case "ForegroundColor": raw.ForegroundColor = (ConsoleColor)I(v); break;
                        case "BackgroundColor": raw.BackgroundColor = (ConsoleColor)I(v); break;
                        case "CursorPosition": raw.CursorPosition = C(v); break;
                        case "WindowPosition": raw.WindowPosition = C(v); break;
                        case "CursorSize": raw.CursorSize = I(v); break;
                        case "BufferSize": raw.BufferSize = S(v); break;
                        case "WindowSize": raw.WindowSize = S(v); break;
                        case "WindowTitle": raw.WindowTitle = (string)v; break;
                    }
                    return null;
                case "ReadKey":
                    var k = raw.ReadKey((ReadKeyOptions)I(m["v"]));
                    return L(k.VirtualKeyCode, k.Character.ToString(), (int)k.ControlKeyState, k.KeyDown);
                case "FlushInputBuffer": raw.FlushInputBuffer(); return null;
                case "Fill": raw.SetBufferContents(R(m["r"]), Cell(m["c"])); return null;
                case "SetCells":
                    var rows = (List<object>)m["c"];
                    int w = rows.Count == 0 ? 0 : ((List<object>)rows[0]).Count;
                    var cells = new BufferCell[rows.Count, w];
                    for (int y = 0; y < rows.Count; y++)
                        for (int x = 0; x < w; x++) cells[y, x] = Cell(((List<object>)rows[y])[x]);
                    raw.SetBufferContents(C(m["o"]), cells);
                    return null;
                case "GetCells":
                    var got = raw.GetBufferContents(R(m["r"]));
                    var list = new List<object>();
                    for (int y = 0; y < got.GetLength(0); y++)
                    {
                        var row = new List<object>();
                        for (int x = 0; x < got.GetLength(1); x++) row.Add(Cell(got[y, x]));
                        list.Add(row);
                    }
                    return list;
                case "Scroll": raw.ScrollBufferContents(R(m["r"]), C(m["o"]), R(m["clip"]), Cell(m["c"])); return null;
            }
            return null;
        }
    }
}
