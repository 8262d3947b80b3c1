// Stand-in helper for Windows PowerShell's System.Management.Automation: the PSHost that PowerShell
// calls here; each call goes to the caller's own PSHost on the net48 side and waits for its answer.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Security;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PowerShellHost
{
    /// <summary>
    /// Every member except the name, version, id, UI and the two cultures goes to the caller's side
    /// through Program.Call and blocks until it answers; the cultures are read from this process
    /// instead.
    /// </summary>
    class ProxyHost : PSHost
    {
        readonly string _name;
        readonly Version _version;
        readonly ProxyUI _ui = new ProxyUI();
        readonly Guid _id = Guid.NewGuid();
        public ProxyHost(string name, Version version) { _name = name; _version = version; }
        public override string Name => _name;
        public override Version Version => _version;
        public override Guid InstanceId => _id;
        public override PSHostUserInterface UI => _ui;
        public override CultureInfo CurrentCulture => CultureInfo.CurrentCulture;
        public override CultureInfo CurrentUICulture => CultureInfo.CurrentUICulture;
        public override void EnterNestedPrompt() => Program.Call("host", new JsonObject { ["m"] = "EnterNestedPrompt" });
        public override void ExitNestedPrompt() => Program.Call("host", new JsonObject { ["m"] = "ExitNestedPrompt" });
        public override void NotifyBeginApplication() => Program.Call("host", new JsonObject { ["m"] = "NotifyBeginApplication" });
        public override void NotifyEndApplication() => Program.Call("host", new JsonObject { ["m"] = "NotifyEndApplication" });
        public override void SetShouldExit(int exitCode) => Program.Call("host", new JsonObject { ["m"] = "SetShouldExit", ["a"] = exitCode });
    }

    class ProxyUI : PSHostUserInterface
    {
        readonly ProxyRawUI _raw = new ProxyRawUI();
        public override PSHostRawUserInterface RawUI => _raw;
        public override bool SupportsVirtualTerminal => false;   // text for the caller's window, without terminal escapes

        static JsonNode Ui(string m, params JsonNode[] args) => Program.Call("ui", new JsonObject { ["m"] = m, ["a"] = new JsonArray(args) });
        // Formatting decorates text with terminal escapes, which a console host strips; so does this one.
        static readonly Regex Escapes = new Regex(@"\x1b\[[0-9;?]*[A-Za-z]", RegexOptions.Compiled);
        static string T(string s) => s == null ? null : Escapes.Replace(s, "");

        public override void Write(string value) => Ui("Write", T(value));
        public override void Write(ConsoleColor fg, ConsoleColor bg, string value) => Ui("WriteColor", (int)fg, (int)bg, T(value));
        public override void WriteLine() => Ui("WriteLine0");
        public override void WriteLine(string value) => Ui("WriteLine", T(value));
        public override void WriteLine(ConsoleColor fg, ConsoleColor bg, string value) => Ui("WriteLineColor", (int)fg, (int)bg, T(value));
        public override void WriteErrorLine(string value) => Ui("WriteErrorLine", T(value));
        public override void WriteDebugLine(string message) => Ui("WriteDebugLine", T(message));
        public override void WriteVerboseLine(string message) => Ui("WriteVerboseLine", T(message));
        public override void WriteWarningLine(string message) => Ui("WriteWarningLine", T(message));
        public override void WriteProgress(long sourceId, ProgressRecord r) => Ui("WriteProgress", sourceId, new JsonObject
        {
            ["id"] = r.ActivityId, ["parent"] = r.ParentActivityId, ["activity"] = r.Activity, ["status"] = r.StatusDescription,
            ["op"] = r.CurrentOperation, ["pct"] = r.PercentComplete, ["secs"] = r.SecondsRemaining, ["type"] = (int)r.RecordType
        });
        public override string ReadLine() => (string)Ui("ReadLine");
        public override SecureString ReadLineAsSecureString()
        {
            var s = new SecureString();
            // The answer crosses the wire as a plain string and is copied into the SecureString
            // one char at a time; a null answer gives an empty SecureString, not null.
            foreach (char c in (string)Ui("ReadLineAsSecureString") ?? "") s.AppendChar(c);
            return s;
        }

        public override Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions)
        {
            var fields = new JsonArray();
            foreach (var d in descriptions)
                fields.Add(new JsonObject
                {
                    ["name"] = d.Name, ["label"] = d.Label, ["help"] = d.HelpMessage, ["mandatory"] = d.IsMandatory,
                    ["type"] = d.ParameterTypeFullName, ["default"] = d.DefaultValue == null ? null : Wire.Object(d.DefaultValue, 1)
                });
            var r = Ui("Prompt", caption, message, fields) as JsonObject;
            if (r == null) return null;
            var result = new Dictionary<string, PSObject>();
            foreach (var kv in r) result[kv.Key] = kv.Value == null ? null : PSObject.AsPSObject(Wire.Value(kv.Value));
            return result;
        }

        public override int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice)
        {
            var list = new JsonArray();
            foreach (var c in choices) list.Add(new JsonArray(c.Label, c.HelpMessage));
            return (int)Ui("PromptForChoice", caption, message, list, defaultChoice);
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName)
            => PromptForCredential(caption, message, userName, targetName, PSCredentialTypes.Default, PSCredentialUIOptions.Default);

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName,
            PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options)
        {
            var r = Ui("PromptForCredential", caption, message, userName, targetName, (int)allowedCredentialTypes, (int)options) as JsonArray;
            if (r == null) return null;
            var pw = new SecureString();
            // The answer is [user name, password]; a null password gives an empty SecureString.
            foreach (char c in (string)r[1] ?? "") pw.AppendChar(c);
            return new PSCredential((string)r[0], pw);
        }
    }

    class ProxyRawUI : PSHostRawUserInterface
    {
        static JsonNode Get(string p) => Program.Call("raw", new JsonObject { ["m"] = "get", ["p"] = p });
        static void Set(string p, JsonNode v) => Program.Call("raw", new JsonObject { ["m"] = "set", ["p"] = p, ["v"] = v });
        static JsonArray Pair(int a, int b) => new JsonArray(a, b);
        static Coordinates C(JsonNode n) => new Coordinates((int)n[0], (int)n[1]);
        static Size S(JsonNode n) => new Size((int)n[0], (int)n[1]);
        static JsonArray R(Rectangle r) => new JsonArray(r.Left, r.Top, r.Right, r.Bottom);
        static JsonArray Cell(BufferCell c) => new JsonArray(c.Character.ToString(), (int)c.ForegroundColor, (int)c.BackgroundColor, (int)c.BufferCellType);

        public override ConsoleColor ForegroundColor { get => (ConsoleColor)(int)Get("ForegroundColor"); set => Set("ForegroundColor", (int)value); }
        public override ConsoleColor BackgroundColor { get => (ConsoleColor)(int)Get("BackgroundColor"); set => Set("BackgroundColor", (int)value); }
        public override Coordinates CursorPosition { get => C(Get("CursorPosition")); set => Set("CursorPosition", Pair(value.X, value.Y)); }
        public override Coordinates WindowPosition { get => C(Get("WindowPosition")); set => Set("WindowPosition", Pair(value.X, value.Y)); }
        public override int CursorSize { get => (int)Get("CursorSize"); set => Set("CursorSize", value); }
        public override Size BufferSize { get => S(Get("BufferSize")); set => Set("BufferSize", Pair(value.Width, value.Height)); }
        public override Size WindowSize { get => S(Get("WindowSize")); set => Set("WindowSize", Pair(value.Width, value.Height)); }
        public override Size MaxWindowSize => S(Get("MaxWindowSize"));
        public override Size MaxPhysicalWindowSize => S(Get("MaxPhysicalWindowSize"));
        public override bool KeyAvailable => (bool)Get("KeyAvailable");
        public override string WindowTitle { get => (string)Get("WindowTitle"); set => Set("WindowTitle", value); }

        public override KeyInfo ReadKey(ReadKeyOptions options)
        {
            var k = Program.Call("raw", new JsonObject { ["m"] = "ReadKey", ["v"] = (int)options });
            // The answer is [virtual key code, character as a one-char string, control-key state,
            // key down]; only the first char of that string is used.
            return new KeyInfo((int)k[0], ((string)k[1])[0], (ControlKeyStates)(int)k[2], (bool)k[3]);
        }
        public override void FlushInputBuffer() => Program.Call("raw", new JsonObject { ["m"] = "FlushInputBuffer" });
        public override void SetBufferContents(Rectangle rectangle, BufferCell fill)
            => Program.Call("raw", new JsonObject { ["m"] = "Fill", ["r"] = R(rectangle), ["c"] = Cell(fill) });
        public override void SetBufferContents(Coordinates origin, BufferCell[,] contents)
        {
            var rows = new JsonArray();
            for (int y = 0; y < contents.GetLength(0); y++)
            {
                var row = new JsonArray();
                for (int x = 0; x < contents.GetLength(1); x++) row.Add(Cell(contents[y, x]));
                rows.Add(row);
            }
            Program.Call("raw", new JsonObject { ["m"] = "SetCells", ["o"] = Pair(origin.X, origin.Y), ["c"] = rows });
        }
        public override BufferCell[,] GetBufferContents(Rectangle rectangle)
        {
            var rows = Program.Call("raw", new JsonObject { ["m"] = "GetCells", ["r"] = R(rectangle) }).AsArray();
            // The width comes from the first row, so an empty answer gives a 0 by 0 array.
            int w = rows.Count == 0 ? 0 : rows[0].AsArray().Count;
            var cells = new BufferCell[rows.Count, w];
            for (int y = 0; y < rows.Count; y++)
                for (int x = 0; x < w; x++)
                {
                    var c = rows[y][x];
                    cells[y, x] = new BufferCell(((string)c[0])[0], (ConsoleColor)(int)c[1], (ConsoleColor)(int)c[2], (BufferCellType)(int)c[3]);
                }
            return cells;
        }
        public override void ScrollBufferContents(Rectangle source, Coordinates destination, Rectangle clip, BufferCell fill)
            => Program.Call("raw", new JsonObject { ["m"] = "Scroll", ["r"] = R(source), ["o"] = Pair(destination.X, destination.Y), ["clip"] = R(clip), ["c"] = Cell(fill) });
    }
}
