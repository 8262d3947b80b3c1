using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using FenreRix.Engine.Shell;

namespace FenreRix.Engine.Shared
{
    /// <summary>
    /// Gets a help topic from a session, as the help window shows it.
    /// </summary>
    public static class HelpData
    {
        /// <summary>
        /// Returns a CmdLetHelpInformer for a command, an AboutHelpInfo for an about_ topic, or null
        /// when the session has no help for the topic. The runspace must be open and not busy.
        /// </summary>
        public static object Get(Runspace runspace, string topic)
        {
            string help = "(Get-Help -Name '" + topic.Replace("'", "''") + "' -Full | Select-Object -First 1)";
            PSObject top = Invoke(runspace, help).FirstOrDefault();
            if (top == null)
                return null;
            if (top.BaseObject is string)
                return new AboutHelpInfo((string)top.BaseObject);
            return new CmdLetHelpInformer(runspace, help, top);
        }

        /// <summary>
        /// Runs a script (nested while the session is stopped at a breakpoint) and returns its
        /// output without nulls; errors give no output.
        /// </summary>
        internal static IEnumerable<PSObject> Invoke(Runspace runspace, string script)
        {
            return runspace.ExecuteCommand(script).Where(o => o != null).ToList();
        }

        /// <summary>
        /// A Select-Object property that turns a list of paragraphs into their texts.
        /// </summary>
        internal static string Paragraphs(string name)
        {
            return "@{n='" + name + "'; e={@($_." + name + ".Text)}}";
        }

        internal static object Prop(object obj, string name)
        {
            PSObject pso = obj as PSObject;
            PSPropertyInfo property = pso == null ? null : pso.Properties[name];
            return property == null ? null : property.Value;
        }

        internal static string Text(object value)
        {
            return value == null ? null : value.ToString().Trim();
        }

        /// <summary>
        /// The texts of a value that is a text, a paragraph (with Text) or a list of either.
        /// </summary>
        internal static IList<string> Texts(object value)
        {
            object baseObject = value is PSObject ? ((PSObject)value).BaseObject : value;
            if (baseObject == null)
                return new List<string>();
            if (baseObject is string)
                return new List<string> { Text(baseObject) };
            if (baseObject is IEnumerable)
                return ((IEnumerable)baseObject).Cast<object>().SelectMany(Texts).ToList();
            return new List<string> { Text(Prop(value, "Text") ?? value) };
        }
    }

    /// <summary>
    /// The help of a command: what Get-Help -Full gives. The session hands objects back only two
    /// levels deep, so each section is asked for on its own, with paragraphs turned into text.
    /// </summary>
    public class CmdLetHelpInformer
    {
        internal CmdLetHelpInformer(Runspace runspace, string help, PSObject top)
        {
            string name = HelpData.Text(HelpData.Prop(top, "Name"));
            Details = new DetailsInfo(name, HelpData.Texts(HelpData.Prop(top, "Synopsis")));
            Description = HelpData.Invoke(runspace, help + ".description.Text").Select(HelpData.Text).ToList();
            Syntax = HelpData.Invoke(runspace, help + ".syntax.syntaxItem | ForEach-Object { ,@($_.parameter) }")
                .Select(p => new SyntaxItemInfo(name, p)).ToList();
            Parameters = HelpData.Invoke(runspace, help + ".parameters.parameter | Select-Object *, "
                + HelpData.Paragraphs("description") + " -ExcludeProperty description")
                .Select(p => new ParametersInfo(p)).ToList();
            InputTypes = Types(runspace, help + ".inputTypes.inputType");
            ReturnValues = Types(runspace, help + ".returnValues.returnValue");
            AlertSet = new AlertSetInfo(HelpData.Invoke(runspace, help + ".alertSet.alert.Text").Select(HelpData.Text).ToList());
            Examples = HelpData.Invoke(runspace, help + ".examples.example | Select-Object title, code, " + HelpData.Paragraphs("remarks"))
                .Select(e => new ExampleInfo(e)).ToList();
            RelatedLinks = HelpData.Invoke(runspace, help + ".relatedLinks.navigationLink")
                .Select(l => new NavigationLinkInfo(HelpData.Text(HelpData.Prop(l, "linkText")), HelpData.Text(HelpData.Prop(l, "uri")), null))
                .ToList();
        }

        private static IList<InputReturnedTypeInfo> Types(Runspace runspace, string section)
        {
            return HelpData.Invoke(runspace, section + " | Select-Object type, " + HelpData.Paragraphs("description"))
                .Select(t => new InputReturnedTypeInfo(t)).ToList();
        }

        public DetailsInfo Details { get; private set; }
        public IList<SyntaxItemInfo> Syntax { get; private set; }
        public IList<string> Description { get; private set; }
        public IList<ParametersInfo> Parameters { get; private set; }
        public IList<InputReturnedTypeInfo> InputTypes { get; private set; }
        public IList<InputReturnedTypeInfo> ReturnValues { get; private set; }
        public AlertSetInfo AlertSet { get; private set; }
        public IList<ExampleInfo> Examples { get; private set; }
        public IList<NavigationLinkInfo> RelatedLinks { get; private set; }
    }

    public class DetailsInfo
    {
        public DetailsInfo(string name, IList<string> description)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; private set; }
        public IList<string> Description { get; private set; }
    }

    /// <summary>
    /// One way to call a command; reads as the command's syntax line.
    /// </summary>
    public class SyntaxItemInfo
    {
        private readonly string m_Name;
        private readonly IList<ParametersInfo> m_Parameters;

        /// <param name="parameters">The syntax item's list of parameters.</param>
        public SyntaxItemInfo(string name, PSObject parameters)
        {
            m_Name = name;
            m_Parameters = ((IEnumerable)parameters.BaseObject).Cast<object>().Where(p => p != null).Select(p => new ParametersInfo(PSObject.AsPSObject(p))).ToList();
        }

        /// <summary>
        /// As PowerShell writes it: "Get-Item [-Path] &lt;String[]&gt; [-Force]".
        /// </summary>
        public override string ToString()
        {
            string line = m_Name;
            foreach (ParametersInfo p in m_Parameters)
            {
                string text = "-" + p.Name;
                if (!string.Equals(p.Position, "named", StringComparison.OrdinalIgnoreCase))
                    text = "[" + text + "]";
                string value = string.Concat(p.ParameterValue.Select(v => v.Value));
                if (value.Length > 0 && value != "SwitchParameter")
                    text += " <" + value + ">";
                if (!string.Equals(p.Required, "true", StringComparison.OrdinalIgnoreCase))
                    text = "[" + text + "]";
                line += " " + text;
            }
            return line;
        }
    }

    public class ParametersInfo
    {
        public ParametersInfo(PSObject parameter)
        {
            Name = HelpData.Text(HelpData.Prop(parameter, "name"));
            Description = HelpData.Texts(HelpData.Prop(parameter, "description"));
            string value = HelpData.Text(HelpData.Prop(parameter, "parameterValue"));
            ParameterValue = string.IsNullOrEmpty(value) ? new List<ParameterValueInfo>() : new List<ParameterValueInfo> { new ParameterValueInfo(value) };
            Required = HelpData.Text(HelpData.Prop(parameter, "required"));
            Position = HelpData.Text(HelpData.Prop(parameter, "position"));
            DefaultValue = HelpData.Text(HelpData.Prop(parameter, "defaultValue"));
            PipelineInput = HelpData.Text(HelpData.Prop(parameter, "pipelineInput"));
            Globbing = HelpData.Text(HelpData.Prop(parameter, "globbing"));
        }

        public string Name { get; private set; }
        public IList<string> Description { get; private set; }
        public IList<ParameterValueInfo> ParameterValue { get; private set; }
        public string Required { get; private set; }
        public string Position { get; private set; }
        public string DefaultValue { get; private set; }
        public string PipelineInput { get; private set; }
        public string Globbing { get; private set; }
    }

    public class ParameterValueInfo
    {
        public ParameterValueInfo(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }

    /// <summary>
    /// An input type or a return value: its type and what it is.
    /// </summary>
    public class InputReturnedTypeInfo
    {
        public InputReturnedTypeInfo(PSObject info)
        {
            Type = new HelpTypeInfo(HelpData.Text(HelpData.Prop(HelpData.Prop(info, "type"), "name")));
            Description = HelpData.Texts(HelpData.Prop(info, "description"));
        }

        public HelpTypeInfo Type { get; private set; }
        public IList<string> Description { get; private set; }
    }

    public class HelpTypeInfo
    {
        public HelpTypeInfo(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>
    /// The notes.
    /// </summary>
    public class AlertSetInfo
    {
        public AlertSetInfo(IList<string> alert)
        {
            Alert = alert;
        }

        public IList<string> Alert { get; private set; }
    }

    public class ExampleInfo
    {
        public ExampleInfo(PSObject example)
        {
            Title = HelpData.Text(HelpData.Prop(example, "title"));
            Code = HelpData.Texts(HelpData.Prop(example, "code"));
            Remarks = HelpData.Texts(HelpData.Prop(example, "remarks")).Where(r => r.Length > 0).ToList();
        }

        public string Title { get; private set; }
        public IList<string> Code { get; private set; }
        public IList<string> Remarks { get; private set; }
    }

    /// <summary>
    /// A related topic: its name (LinkText), and its address when it is a web page.
    /// </summary>
    public class NavigationLinkInfo
    {
        public NavigationLinkInfo(string linkText, string linkUrl, string linkDescription)
        {
            LinkText = linkText;
            LinkUrl = linkUrl;
            LinkDescription = linkDescription;
        }

        public string LinkText { get; private set; }
        public string LinkUrl { get; private set; }
        public string LinkDescription { get; private set; }
    }

    /// <summary>
    /// An about_ topic: its text, with CRLF line ends, and the topics its SEE ALSO section names.
    /// </summary>
    public class AboutHelpInfo
    {
        public AboutHelpInfo(string text)
        {
            Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
            string[] lines = Text.Split(new[] { "\r\n" }, StringSplitOptions.None);
            Links = lines.SkipWhile(l => l.Trim() != "SEE ALSO").Skip(1)
                .Select(l => l.Trim()).Where(l => l.Length > 0 && !l.Contains(" "))
                .Select(l => new NavigationLinkInfo(l, null, string.Empty)).ToList();
        }

        public string Text { get; private set; }
        public IList<NavigationLinkInfo> Links { get; private set; }
    }
}
